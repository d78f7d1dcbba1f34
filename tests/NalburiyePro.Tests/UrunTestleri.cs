/*
 * Tests product cards, price groups, manual stock movements, basket parsing and small helpers,
 * each against a fresh application. Records are created through Kaydet, usually via the Urun
 * helper, and derived fields are read back through Bul or BusinessRules. Rejected input is
 * expected as a Hata exception. Some tests insert rows with raw SQL to create document-sourced
 * data that the manual save path refuses.
 */
using CY.Arayuz;
using CY.Veri;
using Xunit;

namespace NalburiyePro.Tests;

// Jobs 4, 5, 12 and the basket half of 9.
public class UrunTestleri
{
    /// <summary>
    /// Built with demo: false, so each test starts empty and counts such as Say("fiyat_degisim")
    /// begin at zero.
    /// </summary>
    static Uygulama Bos() => Baslat.TestUygulamasi(new NalburiyeProSektoru(), demo: false);

    /// <summary>
    /// TryAdd fills only missing keys, so caller values such as ana_birim = metre override the
    /// defaults. A null unit list becomes an empty one.
    /// </summary>
    static long Urun(Uygulama app, Kayit k, List<Kayit>? birimler = null)
    {
        foreach (var (a, d) in new (string, object)[] { ("ad", "Test ürün"), ("kategori", "hirdavat"), ("ana_birim", "adet"), ("kdv_orani", 20), ("perakende_fiyat", 10) })
            k.TryAdd(a, d);
        return app.Kaydet("urun", k, null, birimler ?? []);
    }

    /// <summary>
    /// birim_maliyet stays null unless given, which lets the save take cost from the product.
    /// </summary>
    static Kayit H(long id, string tur, decimal m, object? maliyet = null) => new() { ["urun_id"] = id, ["tur"] = tur, ["miktar"] = m, ["birim_maliyet"] = maliyet };

    [Fact]
    public void UrunKarti_BirimKodEtiketKuyruguVeSilmeEngeli()
    {
        var app = Bos();
        long id = Urun(app, new Kayit { ["ana_birim"] = "metre", ["alis_doviz"] = "USD", ["alis_liste_fiyati"] = 10, ["alis_iskonto1"] = 10, ["kesimli_satis"] = 1, ["top_boyu"] = 100 },
            [new Kayit { ["birim"] = "top", ["carpan"] = 100, ["barkod"] = "TOP-1" }]);
        var u = app.Bul("urun", id)!;
        // The code is the id padded to five digits, so id 7 gives STK-00007.
        Assert.Equal("STK-" + id.ToString("00000"), u.Metin("kod"));
        Assert.Equal(396.9m, u.Ondalik("net_alis_maliyeti")); // 10 × 0,9 × 44,1
        // A unit that repeats the base unit is rejected.
        Assert.Throws<Hata>(() => app.Kaydet("urun", new Kayit(), id, [new Kayit { ["birim"] = "metre", ["carpan"] = 1 }]));
        // A barcode already used by another product's unit is rejected.
        Assert.Throws<Hata>(() => Urun(app, new Kayit(), [new Kayit { ["birim"] = "koli", ["carpan"] = 24, ["barkod"] = "TOP-1" }]));
        // A multiplier of zero is rejected.
        Assert.Throws<Hata>(() => app.Kaydet("urun", new Kayit(), id, [new Kayit { ["birim"] = "koli", ["carpan"] = 0 }]));

        app.Kaydet("urun", new Kayit { ["perakende_fiyat"] = 12 }, id);
        Assert.Single(app.Kalemler("urun", id)); // kalemler null keeps the units
        u = app.Bul("urun", id)!;
        // A price change flags the card for a label, stamps today as the last change and logs the
        // change with source elle.
        Assert.Equal(1, u.Tam("etiket_bekliyor"));
        Assert.Equal(TextFormat.Bugun(), BusinessRules.Gun(u.Metin("son_fiyat_degisim")));
        Assert.Equal("elle", app.Listele("fiyat_degisim", new Kosul { ["urun_id"] = id }).Single().Metin("kaynak"));
        app.AyarYaz("sektor_usd_kur", "50"); // a save that changes no price does not re-cost the card
        // Clearing the label flag with Denetim off adds no price-change row, so the count below
        // stays at 1.
        app.Kaydet("urun", new Kayit { ["etiket_bekliyor"] = 0 }, id, null, new KaydetSecenek { Denetim = false });
        Assert.Equal(0, app.Bul("urun", id)!.Tam("etiket_bekliyor"));
        Assert.Equal(1, app.Say("fiyat_degisim"));

        app.Kaydet("stok_hareket", H(id, "acilis", 450));
        // Stock and average cost are recomputed from movements. The written 0 and 1 are replaced
        // by 450 from the opening and by the card's net purchase cost.
        app.Kaydet("urun", new Kayit { ["mevcut_stok"] = 0, ["ortalama_maliyet"] = 1 }, id);
        u = app.Bul("urun", id)!;
        Assert.Equal(450m, u.Ondalik("mevcut_stok"));
        Assert.Equal(396.9m, u.Ondalik("ortalama_maliyet"));
        // 450 m with 100 m per roll reads as 4 whole rolls plus 50 m.
        Assert.Equal("4 top + 50 m", app.Davranis.Sanallar["urun.top_durumu"](u, app));
        // Cutting 120 m from 100 m rolls takes one full roll plus 20 m.
        Assert.Equal("Kesim: 1 top + 20 m kesilecek", BusinessRules.KesimNotu(u, 120));
        // A product with movements cannot be deleted, but a fresh one can.
        Assert.Throws<Hata>(() => app.Sil("urun", id));
        app.Sil("urun", Urun(app, new Kayit()));
    }

    [Fact]
    public void FiyatGrubu_IstisnaVarsayilanVeGrupFiyatlari()
    {
        var app = Bos();
        // An exception line with a rate but no category or brand is rejected.
        Assert.Throws<Hata>(() => app.Kaydet("fiyat_grubu", new Kayit { ["ad"] = "Boş istisna" }, null, [new Kayit { ["oran"] = 5 }]));
        long g1 = app.Kaydet("fiyat_grubu", new Kayit { ["ad"] = "Perakende", ["hesap_yontemi"] = "liste_iskonto", ["varsayilan"] = 1 });
        long g2 = app.Kaydet("fiyat_grubu", new Kayit { ["ad"] = "Usta", ["hesap_yontemi"] = "liste_iskonto", ["oran"] = 5, ["yuvarlama_adimi"] = 0.25m, ["varsayilan"] = 1 },
            null, [new Kayit { ["kategori"] = "el_aletleri", ["oran"] = 10 }, new Kayit { ["marka"] = "İZELTAŞ", ["oran"] = 20 }]);
        // Only one group stays default: saving g2 as default cleared g1.
        Assert.Equal(0, app.Bul("fiyat_grubu", g1)!.Tam("varsayilan"));
        // With no customer, the default group applies. A customer's own group wins.
        Assert.Equal(g2, BusinessRules.Grup(app, null)!.Id);
        long cari = app.Kaydet("cari", new Kayit { ["unvan"] = "Usta Ali", ["tur"] = "usta", ["fiyat_grubu_id"] = g1 });
        Assert.Equal(g1, BusinessRules.Grup(app, cari)!.Id);

        var usta = app.Bul("fiyat_grubu", g2)!;
        long id = Urun(app, new Kayit { ["marka"] = "izeltaş", ["kategori"] = "el_aletleri", ["perakende_fiyat"] = 9.90m },
            [new Kayit { ["birim"] = "koli", ["carpan"] = 12 }, new Kayit { ["birim"] = "paket", ["carpan"] = 5, ["ozel_satis_fiyati"] = 40 }]);
        var u = app.Bul("urun", id)!;
        Assert.Equal(8m, BusinessRules.GrupFiyati(app, u, usta)); // brand 20 %: 7,92 → 8
        // 12 per koli × 8 = 96.
        Assert.Equal(96m, BusinessRules.BirimFiyat(app, u, "koli", usta));
        // A unit's special price overrides the group price.
        Assert.Equal(40m, BusinessRules.BirimFiyat(app, u, "paket", usta));
        // Without a group, the retail price is used: 9,90 × 12 = 118,8.
        Assert.Equal(118.8m, BusinessRules.BirimFiyat(app, u, "koli"));
        Assert.Throws<Hata>(() => BusinessRules.BirimFiyat(app, u, "ton", usta));
        u["marka"] = "Başka";
        Assert.Equal(9m, BusinessRules.GrupFiyati(app, u, usta)); // category: 8,91 → 9
        u["kategori"] = "boya";
        Assert.Equal(9.5m, BusinessRules.GrupFiyati(app, u, usta)); // group: 9,405 → 9,5
        var mut = new Kayit { ["hesap_yontemi"] = "maliyet_ustu", ["oran"] = 50, ["yuvarlama_adimi"] = 0.5m };
        Assert.Equal(9.90m, BusinessRules.GrupFiyati(app, u, mut)); // no cost: retail
    }

    [Fact]
    public void ElleHareket_IsaretStokMaliyetVeBelgeHareketiKorunur()
    {
        var app = Bos();
        long id = Urun(app, new Kayit { ["alis_liste_fiyati"] = 100 });
        // Opening and loss signs are forced: −10 opening becomes +10, and 3 fire becomes −3.
        // sayim_farki keeps its sign.
        long ac = app.Kaydet("stok_hareket", H(id, "acilis", -10));
        long fire = app.Kaydet("stok_hareket", H(id, "fire", 3));
        app.Kaydet("stok_hareket", H(id, "sayim_farki", -2));
        app.Kaydet("stok_hareket", H(id, "duzeltme", 10, 180));
        var h = app.Bul("stok_hareket", fire)!;
        Assert.Equal(-3m, h.Ondalik("miktar"));
        Assert.Equal("elle", h.Metin("kaynak_tur"));
        Assert.False(h.Bos("tarih"));
        // An opening movement with no cost takes the product's purchase list price.
        Assert.Equal(100m, app.Bul("stok_hareket", ac)!.Ondalik("birim_maliyet"));
        var u = app.Bul("urun", id)!;
        Assert.Equal(15m, u.Ondalik("mevcut_stok")); // 10 − 3 − 2 + 10
        // Incoming cost is weighted: (10 × 100 + 10 × 180) / 20 = 140.
        Assert.Equal(140m, u.Ondalik("ortalama_maliyet"));
        app.Sil("stok_hareket", fire);
        // Deleting the loss movement gives back its 3 units: 15 + 3 = 18.
        Assert.Equal(18m, app.Bul("urun", id)!.Ondalik("mevcut_stok"));

        // A manual movement typed as satis is rejected.
        Assert.Throws<Hata>(() => app.Kaydet("stok_hareket", H(id, "satis", -1)));
        // Raw insert bypasses Kaydet to create a movement sourced from a sale document.
        app.Db.Sorgu("INSERT INTO `stok_hareket` (`urun_id`, `tur`, `miktar`, `kaynak_tur`, `kaynak_id`) VALUES (?, 'satis', -4, 'satis', 1)", id);
        long belge = app.Db.DegerTam("SELECT last_insert_rowid()");
        // Document-sourced movements can be neither deleted nor edited by hand.
        Assert.Throws<Hata>(() => app.Sil("stok_hareket", belge));
        Assert.Throws<Hata>(() => app.Kaydet("stok_hareket", new Kayit { ["miktar"] = -1 }, belge));

        // emanet: undelivered non-return sevk lines
        foreach (var (sekil, tur, miktar, teslim) in new[] { ("sevk", "toptan_fatura", 50, 20), ("sevk", "toptan_fatura", 5, 8), ("sevk", "iade", 10, 0), ("hemen", "perakende_fis", 7, 0) })
        {
            app.Db.Sorgu("INSERT INTO `satis` (`teslim_sekli`, `tur`) VALUES (?, ?)", sekil, tur);
            // last_insert_rowid() links each line to the satis row inserted just before it.
            app.Db.Sorgu("INSERT INTO `satis_kalem` (`satis_id`, `urun_id`, `miktar`, `ana_birim_miktar`, `teslim_edilen`) VALUES (last_insert_rowid(), ?, ?, ?, ?)", id, miktar, miktar, teslim);
        }
        // emanet counts only sevk lines that are not returns: 50 − 20 = 30. The over-delivered
        // line (5 ordered, 8 delivered) adds nothing rather than −3.
        BusinessRules.StokYenile(app, id);
        Assert.Equal(30m, app.Bul("urun", id)!.Ondalik("emanet_stok"));
    }

    [Fact]
    public void Sepet_BicimlerBirlesmeVeHatalar()
    {
        var app = Bos();
        long a = Urun(app, new Kayit { ["barkod"] = "869000" }, [new Kayit { ["birim"] = "koli", ["carpan"] = 24, ["barkod"] = "869024" }]);
        long m = Urun(app, new Kayit { ["ana_birim"] = "kg" }, [new Kayit { ["birim"] = "ton", ["carpan"] = 1000 }]);
        string ka = app.Bul("urun", a)!.Metin("kod"), km = app.Bul("urun", m)!.Metin("kod");
        // Accepted forms: a bare code counts as 1, n*code, a barcode with a comma decimal, @unit
        // in any case, a unit barcode resolving to koli, and #label. A line holding only #label
        // attaches it to the previous item. Blank lines are skipped.
        var s = BusinessRules.SepetCoz(app, $"{ka}\n3*{ka}\r\n\n869000*2,5\n2*{ka}@koli\n869024\n{km}*12,5#ETK-1\n2*{km}@TON\n#ETK-2");
        Assert.Empty(s.Hatalar);
        // Same product and unit merge: 1 + 3 + 2,5 = 6,5 adet, and 2 + 1 = 3 koli.
        Assert.Equal([(a, "adet", 6.5m, ""), (a, "koli", 3m, ""), (m, "kg", 12.5m, "ETK-1"), (m, "ton", 2m, "ETK-2")],
            s.Kalemler.Select(k => (k.Tam("urun_id"), k.Metin("birim"), k.Ondalik("miktar"), k.Metin("idis_etiket_no"))));
        var e = BusinessRules.SepetCoz(app, $"YOK-1\n0*{ka}\n{ka}@palet\n{ka}*x\n#E");
        // One error each for the unknown code, zero quantity, unknown unit, non-numeric quantity
        // and a label with no preceding item.
        Assert.Equal(5, e.Hatalar.Count);
        Assert.Empty(e.Kalemler);
    }

    [Fact]
    public void Yardimcilar_SayiGunFarkiWaLink()
    {
        // Sayi accepts a comma or dot decimal, trims spaces and returns 0 when the text is not a
        // number.
        Assert.Equal(12.5m, BusinessRules.Sayi("12,5"));
        Assert.Equal(-12.5m, BusinessRules.Sayi(" -12.5 "));
        Assert.Equal(0m, BusinessRules.Sayi("abc"));
        // Time of day is ignored, and the result is negative when the second date is earlier.
        Assert.Equal(-3, BusinessRules.GunFarki("2026-03-04 10:00:00", "2026-03-01"));
        // A leading 0 is replaced by country code 90, and the message is URL-encoded.
        Assert.Equal("https://wa.me/905321234567?text=Merhaba%20Ali", BusinessRules.WaLink("0532 123 45 67", "Merhaba Ali"));
        // Differently formatted forms of one number give the same link.
        Assert.Equal(BusinessRules.WaLink("+90 (532) 123-4567", "x"), BusinessRules.WaLink("5321234567", "x"));
        // Too few digits give null.
        Assert.Null(BusinessRules.WaLink("123 45", "x"));
    }
}
