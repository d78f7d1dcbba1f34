/*
 * Tests sales, counter baskets, offers and shipments on an empty database built by Kur. After each
 * save, edit and delete it checks totals, the payment split, stock, undelivered (emanet) stock,
 * and register and account balances. Helpers give an account with 30 payment days, a one-line item
 * list and a payment header; refusals are checked through the Hata that is thrown.
 */
using CY.Arayuz;
using CY.Veri;
using Xunit;

namespace NalburiyePro.Tests;

// Jobs 7, 8, the save half of 9, and 10.
public class SatisTestleri
{
    // Empty database, a register, a POS and a product: 120 per torba, palet = 40 torba, cost 50, stock 500.
    static (Uygulama app, long urun, long kasa, long pos) Kur()
    {
        var app = Baslat.TestUygulamasi(new NalburiyeProSektoru(), demo: false);
        long kasa = app.Kaydet("kasa_banka", new Kayit { ["ad"] = "Kasa", ["tur"] = "kasa" });
        long pos = app.Kaydet("kasa_banka", new Kayit { ["ad"] = "POS", ["tur"] = "pos" });
        long u = app.Kaydet("urun", new Kayit { ["ad"] = "Sıva", ["ana_birim"] = "torba", ["kdv_orani"] = 20, ["perakende_fiyat"] = 120 },
            null, [new Kayit { ["birim"] = "palet", ["carpan"] = 40 }]);
        app.Kaydet("stok_hareket", new Kayit { ["urun_id"] = u, ["tur"] = "acilis", ["miktar"] = 500, ["birim_maliyet"] = 50 });
        return (app, u, kasa, pos);
    }

    static long Cari(Uygulama app, Kayit? ek = null)
        => app.Kaydet("cari", new Kayit { ["unvan"] = "Test cari", ["tur"] = "usta", ["vade_gun"] = 30 }.Birlestir(ek));

    /// <summary>
    /// One product line in the given unit (the base unit when birim is null), with a line discount
    /// percentage.
    /// </summary>
    static List<Kayit> Satir(long u, decimal m, string? birim = null, decimal isk = 0)
        => [new Kayit { ["urun_id"] = u, ["miktar"] = m, ["birim"] = birim, ["iskonto_yuzde"] = isk }];

    static Kayit O(string odeme, long? cari = null) => new() { ["odeme_tipi"] = odeme, ["cari_id"] = cari };
    static decimal D(Uygulama app, string t, long id, string a) => app.Bul(t, id)!.Ondalik(a);
    static string Gun(int g) => TextFormat.TarihEkle(TextFormat.Bugun(), g, "day");

    [Fact]
    public void Satis_ToplamOdemeStokTahsilatVeSilme()
    {
        var (app, u, kasa, pos) = Kur();
        long c = Cari(app);
        long sid = app.Kaydet("satis", O("karma", c).Birlestir(new() { ["nakit_tutar"] = 200, ["kart_tutar"] = 100, ["iskonto_tutari"] = 40 }),
            null, Satir(u, 5, null, 10));
        var s = app.Bul("satis", sid)!;
        // 5 × 120 × 0.9 = 540, −40 = 500; VAT inside 500 at 20% = 83.33; cost 5 × 50
        Assert.Equal((540m, 500m, 83.33m, 250m, 166.67m), (s.Ondalik("ara_toplam"), s.Ondalik("genel_toplam"), s.Ondalik("kdv_toplam"), s.Ondalik("maliyet_toplam"), s.Ondalik("brut_kar")));
        // Karma: the 200 cash and 100 card are taken as given, and the remaining 200 of the 500
        // goes on credit.
        Assert.Equal((200m, 100m, 200m), (s.Ondalik("nakit_tutar"), s.Ondalik("kart_tutar"), s.Ondalik("veresiye_tutar")));
        // The due date is the sale day plus the account's 30 payment days.
        Assert.Equal(TextFormat.TarihEkle(BusinessRules.Gun(s.Metin("tarih")), 30, "day"), s.Metin("vade_tarihi"));
        // With no tur given, the sale is a receipt delivered at once, and at 500 it needs no
        // e-document.
        Assert.Equal(("perakende_fis", "teslim_edildi", "yok"), (s.Metin("tur"), s.Metin("teslim_durumu"), s.Metin("e_belge_tur")));
        Assert.Equal((5m, 495m), (app.Kalemler("satis", sid)[0].Ondalik("teslim_edilen"), D(app, "urun", u, "mevcut_stok")));
        // Cash and card each land in their own register; the credit part sits in the account
        // balance.
        Assert.Equal((200m, 100m, 200m), (D(app, "kasa_banka", kasa, "bakiye"), D(app, "kasa_banka", pos, "bakiye"), D(app, "cari", c, "bakiye")));
        // Two automatic collections, one for each paid part.
        Assert.Equal(2, app.Say("tahsilat", new Kosul { ["satis_id"] = sid, ["otomatik"] = 1 }));

        // A line edit rebuilds the movements and collections instead of adding to them.
        app.Kaydet("satis", new Kayit { ["odeme_tipi"] = "nakit", ["iskonto_tutari"] = 0 }, sid, Satir(u, 2));
        // Now 2 × 120 = 240, all in cash: stock is 498, and the POS and the account are back at
        // zero.
        Assert.Equal((498m, 240m, 0m, 0m), (D(app, "urun", u, "mevcut_stok"), D(app, "kasa_banka", kasa, "bakiye"), D(app, "kasa_banka", pos, "bakiye"), D(app, "cari", c, "bakiye")));
        // After the edit, only one stock movement exists for the sale.
        Assert.Equal(1, app.Say("stok_hareket", new Kosul { ["kaynak_tur"] = "satis", ["kaynak_id"] = sid }));

        app.Sil("satis", sid);
        // Deleting the sale undoes its stock, register and account effects.
        Assert.Equal((500m, 0m, 0m), (D(app, "urun", u, "mevcut_stok"), D(app, "kasa_banka", kasa, "bakiye"), D(app, "cari", c, "bakiye")));

        app.Kaydet("satis", new Kayit { ["tur"] = "iade", ["odeme_tipi"] = "nakit" }, null, Satir(u, 1)); // return: stock back, cash out
        Assert.Equal((501m, -120m), (D(app, "urun", u, "mevcut_stok"), D(app, "kasa_banka", kasa, "bakiye")));
        // The return's automatic entry is a payment out. The earlier entries went with the deleted
        // sale, so it is the only one.
        Assert.Equal("odeme", app.Listele("tahsilat", new Kosul { ["otomatik"] = 1 }).Single().Metin("yon"));
    }

    [Fact]
    public void Satis_RiskVadeVeDogrulamaRetleri()
    {
        var (app, u, _, _) = Kur();
        long c = Cari(app, new Kayit { ["risk_limiti"] = 1000 });
        // 10 × 120 = 1200 on credit exceeds the 1000 limit; risk_onayi lets the same sale through.
        Assert.Contains("Risk limiti", Assert.Throws<Hata>(() => app.Kaydet("satis", O("veresiye", c), null, Satir(u, 10))).Message);
        app.Kaydet("satis", O("veresiye", c).Birlestir(new() { ["risk_onayi"] = 1 }), null, Satir(u, 10));
        Assert.Equal(1200m, D(app, "cari", c, "bakiye"));
        // The account is already over its limit, yet a cash sale passes.
        app.Kaydet("satis", O("nakit", c), null, Satir(u, 1)); // cash adds no risk

        // Overdue debt refuses new credit, judged at the sale's own date.
        long v = Cari(app);
        // With 30 days, these two sales fell due 30 and 15 days ago, so a credit sale today is
        // refused.
        app.Kaydet("satis", O("veresiye", v).Birlestir(new() { ["tarih"] = Gun(-60) + " 10:00:00" }), null, Satir(u, 1));
        app.Kaydet("satis", O("veresiye", v).Birlestir(new() { ["tarih"] = Gun(-45) + " 10:00:00" }), null, Satir(u, 1));
        Assert.Contains("Vadesi", Assert.Throws<Hata>(() => app.Kaydet("satis", O("veresiye", v), null, Satir(u, 1))).Message);

        // Refused: credit with no account, a sale with no lines, and a site that belongs to
        // another account.
        Assert.Throws<Hata>(() => app.Kaydet("satis", O("veresiye"), null, Satir(u, 1)));
        Assert.Throws<Hata>(() => app.Kaydet("satis", O("nakit"), null, []));
        long sant = app.Kaydet("santiye", new Kayit { ["cari_id"] = v, ["ad"] = "Başka şantiye" });
        Assert.Throws<Hata>(() => app.Kaydet("satis", new Kayit { ["cari_id"] = c, ["santiye_id"] = sant, ["odeme_tipi"] = "nakit" }, null, Satir(u, 1)));
    }

    [Fact]
    public void Satis_EBelgeIsaretleri()
    {
        var (app, u, _, _) = Kur();
        long ef = Cari(app, new Kayit { ["e_fatura_mukellefi"] = 1 });
        string Tur(Kayit ust, decimal m) => app.Bul("satis", app.Kaydet("satis", ust, null, Satir(u, m)))!.Metin("e_belge_tur");
        // An account that is an e-invoice taxpayer turns even a cash receipt into e_fatura, and a
        // wholesale invoice with no account gets e_arsiv.
        Assert.Equal("e_fatura", Tur(O("nakit", ef), 1));
        Assert.Equal("e_arsiv", Tur(new Kayit { ["tur"] = "toptan_fatura", ["odeme_tipi"] = "nakit" }, 1));
        Assert.Equal("yok", Tur(O("nakit"), 82)); // 9.840 < 9.900
        long sid = app.Kaydet("satis", O("nakit"), null, Satir(u, 83)); // 9.960 ≥ 9.900
        var s = app.Bul("satis", sid)!;
        // Above the threshold, a receipt becomes e_arsiv and waits as hazir.
        Assert.Equal(("e_arsiv", "hazir"), (s.Metin("e_belge_tur"), s.Metin("e_belge_durumu")));
        // A field-only update keeps the lines and totals.
        app.Kaydet("satis", new Kayit { ["e_belge_no"] = "GIB2026000001" }, sid);
        s = app.Bul("satis", sid)!;
        // Setting e_belge_no moves the state to kesildi.
        Assert.Equal(("kesildi", 9960m), (s.Metin("e_belge_durumu"), s.Ondalik("genel_toplam")));
        Assert.Single(app.Kalemler("satis", sid));
        // The record form sends the unchanged lines back: they keep their cost when the average cost has moved.
        app.Kaydet("stok_hareket", new Kayit { ["urun_id"] = u, ["tur"] = "acilis", ["miktar"] = 500, ["birim_maliyet"] = 70 });
        app.Kaydet("satis", new Kayit { ["notlar"] = "Not" }, sid, app.Kalemler("satis", sid));
        Assert.Equal(4150m, D(app, "satis", sid, "maliyet_toplam")); // 83 × 50
    }

    [Fact]
    public void Tezgah_SepetOnizlemesiKaydedilenSatisaEsit()
    {
        var (app, u, kasa, _) = Kur();
        string kod = app.Bul("urun", u)!.Metin("kod");
        // Two units, one palet of 40 and one more unit: 43 torba.
        var sepet = BusinessRules.SepetCoz(app, "2*" + kod + "\n" + kod + "@palet\n" + kod);
        Assert.Empty(sepet.Hatalar);
        var ust = new Kayit { ["tur"] = "perakende_fis", ["odeme_tipi"] = "karma", ["nakit_tutar"] = 5000m, ["kart_tutar"] = 500m, ["iskonto_tutari"] = 60m, ["teslim_sekli"] = "hemen", ["risk_onayi"] = 0 };
        // With 20 % VAT included, the VAT inside 5160 is 5160 / 6 = 860.
        var h = BusinessRules.BelgeKalemleri(app, "satis", ust, sepet.Kalemler, false);
        Assert.Equal((5160m, 860m), (h.Ara, h.Kdv)); // 3 × 120 + 4.800
        // The preview does not write tutar into the basket lines, and the same list is then saved.
        Assert.False(sepet.Kalemler[0].ContainsKey("tutar"));
        ust["tarih"] = TextFormat.Simdi();
        long sid = app.Kaydet("satis", ust, null, sepet.Kalemler);
        var s = app.Bul("satis", sid)!; // card takes only what cash left
        // 5160 − 60 = 5100. The 5000 cash covers most of it, and the card takes 100 of the 500
        // offered.
        Assert.Equal((5100m, 5000m, 100m, 0m), (s.Ondalik("genel_toplam"), s.Ondalik("nakit_tutar"), s.Ondalik("kart_tutar"), s.Ondalik("veresiye_tutar")));
        // Stock is 500 − 43, and the register holds only the cash.
        Assert.Equal((457m, 5000m), (D(app, "urun", u, "mevcut_stok"), D(app, "kasa_banka", kasa, "bakiye")));
    }

    [Fact]
    public void Teklif_FiyatlarDonusumVeSilmeEngeli()
    {
        var (app, u, _, _) = Kur();
        long c = Cari(app);
        long tid = app.Kaydet("teklif", new Kayit { ["cari_id"] = c, ["durum"] = "kabul", ["gecerlilik_tarihi"] = Gun(-6), ["iskonto_tutari"] = 60 }, null,
            [new Kayit { ["urun_id"] = u, ["miktar"] = 2, ["birim"] = "palet", ["birim_fiyat"] = 4500 }, new Kayit { ["urun_id"] = u, ["miktar"] = 3 }]);
        var t = app.Bul("teklif", tid)!;
        // 2 palet at 4500 = 9000, plus 3 torba at the retail 120 = 360, gives 9360; less 60 that
        // is 9300, with 1550 VAT inside. hazirlayan is the logged-in user.
        Assert.Equal((9360m, 9300m, 1550m, app.Kimlik.Id), (t.Ondalik("ara_toplam"), t.Ondalik("genel_toplam"), t.Ondalik("kdv_toplam"), t.Tam("hazirlayan")));
        var tk = app.Kalemler("teklif", tid);
        // The second line, given no unit, is stored in the base unit.
        Assert.Equal((9000m, "torba", 360m), (tk[0].Ondalik("tutar"), tk[1].Metin("birim"), tk[1].Ondalik("tutar")));
        // The second line's price and amount are cleared with raw SQL.
        app.Db.Sorgu("UPDATE `teklif_kalem` SET `birim_fiyat` = NULL, `tutar` = NULL WHERE `id` = ?", tk[1].Id);
        app.Kaydet("teklif", new Kayit { ["notlar"] = "Fiyatlar yeniden" }, tid); // the after-save hook prices the stored lines
        Assert.Equal(360m, app.Kalemler("teklif", tid)[1].Ondalik("tutar"));

        // The validity date is six days past, yet the accepted offer converts; the label number is
        // trimmed.
        long sid = BusinessRules.TekliftenSatis(app, tid, new Kayit { ["tur"] = "toptan_fatura", ["odeme_tipi"] = "veresiye", ["teslim_sekli"] = "hemen" },
            new Dictionary<long, string?> { [tk[0].Id] = " KRD-1 " });
        var s = app.Bul("satis", sid)!;
        // The whole 9300 goes on credit, and the wholesale invoice gets e_arsiv even below 9900.
        Assert.Equal((9300m, 9300m, "e_arsiv"), (s.Ondalik("genel_toplam"), s.Ondalik("veresiye_tutar"), s.Metin("e_belge_tur")));
        var sk = app.Kalemler("satis", sid);
        // Offer prices carry over: 4500 per palet, and 2 palet is 80 torba in base units.
        Assert.Equal((4500m, "KRD-1", 80m), (sk[0].Ondalik("birim_fiyat"), sk[0].Metin("idis_etiket_no"), sk[0].Ondalik("ana_birim_miktar")));
        Assert.Equal("satisa_donustu", app.Bul("teklif", tid)!.Metin("durum"));
        // A converted offer cannot be deleted, edited or converted again.
        Assert.Throws<Hata>(() => app.Sil("teklif", tid));
        Assert.Throws<Hata>(() => app.Kaydet("teklif", new Kayit { ["notlar"] = "x" }, tid));
        Assert.Throws<Hata>(() => BusinessRules.TekliftenSatis(app, tid, new Kayit()));
    }

    [Fact]
    public void Sevkiyat_KismiTeslimFazlaSevkRetiVeEmanet()
    {
        var (app, u, _, _) = Kur();
        long c = Cari(app);
        long sant = app.Kaydet("santiye", new Kayit { ["cari_id"] = c, ["ad"] = "Şantiye", ["adres"] = "Gül Sok. 3", ["il_ilce"] = "Bursa / Nilüfer" });
        long sid = app.Kaydet("satis", O("veresiye", c).Birlestir(new() { ["santiye_id"] = sant, ["tur"] = "toptan_fatura", ["teslim_sekli"] = "sevk" }),
            null, Satir(u, 2, "palet"));
        long kid = app.Kalemler("satis", sid)[0].Id;
        List<Kayit> S(decimal m) => [new Kayit { ["satis_kalem_id"] = kid, ["miktar"] = m }];
        string Td() => app.Bul("satis", sid)!.Metin("teslim_durumu");
        decimal Em() => D(app, "urun", u, "emanet_stok");
        // A sale to be shipped still takes 2 × 40 = 80 from stock and holds them as undelivered:
        // 420 and 80.
        Assert.Equal((420m, 80m, "sevk_bekliyor"), (D(app, "urun", u, "mevcut_stok"), Em(), Td()));

        long s1 = app.Kaydet("sevkiyat", new Kayit { ["satis_id"] = sid, ["durum"] = "teslim_edildi" }, null, S(30));
        var sv = app.Bul("sevkiyat", s1)!;
        // The shipment copies the account and site, and builds its address from the site's adres
        // and il_ilce.
        Assert.Equal((c, sant, "Gül Sok. 3, Bursa / Nilüfer"), (sv.Tam("cari_id"), sv.Tam("santiye_id"), sv.Metin("teslim_adresi")));
        // 30 delivered: the sale is partial, 50 are still owed, and the line shows 30 delivered.
        Assert.Equal(("kismi", 50m, 30m), (Td(), Em(), app.Kalemler("satis", sid)[0].Ondalik("teslim_edilen")));

        long s2 = app.Kaydet("sevkiyat", new Kayit { ["satis_id"] = sid }, null, S(50)); // planned: reserves only
        // The planned 50 brings the planned total to 80 with the delivered 30, but emanet stays at
        // 50 until they leave. One more unit would exceed the line's 80.
        Assert.Equal((80m, 50m), (BusinessRules.SevkPlanli(app, sid)[kid], Em()));
        Assert.Throws<Hata>(() => app.Kaydet("sevkiyat", new Kayit { ["satis_id"] = sid }, null, S(1)));
        app.Kaydet("sevkiyat", new Kayit { ["durum"] = "yolda" }, s2);
        // Once yolda, the sale counts as fully delivered and nothing is owed. Stock stays at 420,
        // the figure it took at the sale.
        Assert.Equal(("teslim_edildi", 0m, 420m), (Td(), Em(), D(app, "urun", u, "mevcut_stok")));

        // Refused: deleting a delivered shipment, deleting a sale with shipments, and changing
        // that sale's lines.
        Assert.Throws<Hata>(() => app.Sil("sevkiyat", s1));
        Assert.Throws<Hata>(() => app.Sil("satis", sid));
        Assert.Throws<Hata>(() => app.Kaydet("satis", new Kayit(), sid, Satir(u, 1, "palet")));
        // The yolda shipment can still be deleted, which puts its 50 back as owed.
        app.Sil("sevkiyat", s2);
        app.Kaydet("satis", new Kayit { ["e_belge_no"] = "E1" }, sid); // keeps the delivery state
        Assert.Equal(("kismi", 50m), (Td(), Em()));
        // A second shipped sale of 1, saved and then deleted, leaves emanet at 50.
        app.Sil("satis", app.Kaydet("satis", O("veresiye", c).Birlestir(new() { ["teslim_sekli"] = "sevk" }), null, Satir(u, 1)));
        Assert.Equal(50m, Em());

        long hemen = app.Kaydet("satis", O("nakit"), null, Satir(u, 1));
        // A sale delivered at once takes no shipment.
        Assert.Throws<Hata>(() => app.Kaydet("sevkiyat", new Kayit { ["satis_id"] = hemen }, null, S(1)));
    }
}
