/*
 * Works through accounts, sites, purchases, collections and payments, cheques and notes, registers
 * and ageing on an empty database, checking stored balances after each step. Small helpers save a
 * customer or supplier, a register with an opening balance, a product selling at 250, a one-line
 * credit sale and a collection; CekId follows a collection to the cheque it created. Demo-data
 * checks confirm that statements add up to stored balances and that the plasiyer login narrows the
 * account list.
 */
using CY.Arayuz;
using CY.Veri;
using Xunit;

namespace NalburiyePro.Tests;

public class CariTestleri
{
    static Uygulama Bos() => Baslat.TestUygulamasi(new NalburiyeProSektoru(), demo: false);
    static decimal B(Uygulama app, string tablo, long id) => app.Bul(tablo, id)!.Ondalik("bakiye");
    /// <summary>
    /// Date n days from today; the tests compare it directly with stored date fields.
    /// </summary>
    static string G(int n) => TextFormat.TarihEkle(TextFormat.Bugun(), n, "day");
    static long Cari(Uygulama app, string tur = "usta", int vade = 0) => app.Kaydet("cari", new Kayit { ["unvan"] = "C" + tur, ["tur"] = tur, ["vade_gun"] = vade });
    static long Kasa(Uygulama app, string tur = "kasa", decimal acilis = 0) => app.Kaydet("kasa_banka", new Kayit { ["ad"] = "K" + tur, ["tur"] = tur, ["acilis_bakiyesi"] = acilis });
    static long Urun(Uygulama app, List<Kayit>? birimler = null) => app.Kaydet("urun", new Kayit
        { ["ad"] = "Ürün", ["ana_birim"] = "adet", ["kdv_orani"] = 20, ["perakende_fiyat"] = 250, ["alis_liste_fiyati"] = 100 }, null, birimler ?? new());
    /// <summary>
    /// One-item credit sale saved as a wholesale invoice at 10:00 on the given day. risk_onayi is
    /// set so limits and overdue debt do not block it, and ek replaces or adds header fields, as
    /// the cash sale in Is13 shows.
    /// </summary>
    static long Satis(Uygulama app, long cari, long urun, decimal fiyat, string tarih, Kayit? ek = null) => app.Kaydet("satis",
        new Kayit { ["cari_id"] = cari, ["tur"] = "toptan_fatura", ["odeme_tipi"] = "veresiye", ["tarih"] = tarih + " 10:00:00", ["risk_onayi"] = 1 }.Birlestir(ek),
        null, new() { new Kayit { ["urun_id"] = urun, ["miktar"] = 1, ["birim_fiyat"] = fiyat } });
    /// <summary>
    /// Cheques and notes get a maturity date 30 days out; other payment methods get none.
    /// </summary>
    static long Tahsilat(Uygulama app, long cari, string sekil, decimal tutar, long? kasa = null, string yon = "tahsilat") => app.Kaydet("tahsilat", new Kayit
        { ["cari_id"] = cari, ["yon"] = yon, ["odeme_sekli"] = sekil, ["tutar"] = tutar, ["kasa_banka_id"] = kasa, ["cs_vade"] = sekil is "cek" or "senet" ? G(30) : null });
    static long CekId(Uygulama app, long tahsilat) => app.Bul("tahsilat", tahsilat)!.Tam("cek_senet_id");

    [Fact]
    public void Is06_CariVeSantiye()
    {
        var app = Bos();
        long c = Cari(app), s = app.Kaydet("santiye", new Kayit { ["cari_id"] = c, ["ad"] = "Site" });
        Satis(app, c, Urun(app), 1200, G(0), new Kayit { ["santiye_id"] = s });
        // The 1200 sale debits both the account and the chosen site.
        Assert.Equal(1200m, B(app, "cari", c));
        Assert.Equal(1200m, B(app, "santiye", s));
        // With a sale recorded, neither the account nor its site can be deleted.
        Assert.Throws<Hata>(() => app.Sil("cari", c));
        Assert.Throws<Hata>(() => app.Sil("santiye", s));

        var demo = Baslat.TestUygulamasi(new NalburiyeProSektoru());
        // The statement's running balance is the stored balance, for every account and site.
        foreach (var k in demo.Listele("cari"))
        {
            var h = BusinessRules.CariHareketleri(demo, k.Id);
            // Debit minus credit over all movements must equal the stored balance. The site check
            // repeats this over the movements tagged with that site.
            Assert.Equal(k.Ondalik("bakiye"), h.Sum(x => x.Borc - x.Alacak));
            foreach (var st in demo.Listele("santiye", new Kosul { ["cari_id"] = k.Id }))
                Assert.Equal(st.Ondalik("bakiye"), h.Where(x => x.SantiyeId == st.Id).Sum(x => x.Borc - x.Alacak));
        }
        // Before anyone logs in, the account list has no condition. After the plasiyer login it
        // returns one that leaves 4 of the demo's accounts.
        Assert.Null(demo.Davranis.ListeKosullari["cari"](demo));
        demo.GirisYap("plasiyer@demo.local", "Demo1234");
        var kosul = demo.Davranis.ListeKosullari["cari"](demo);
        Assert.Equal(4, demo.Listele("cari", kosul).Count);
    }

    [Fact]
    public void Is11_Alis()
    {
        var app = Bos();
        long t = Cari(app, "tedarikci", 30), u = Urun(app, new() { new Kayit { ["birim"] = "koli", ["carpan"] = 10 } });
        // Opening stock: 10 units at a cost of 100.
        app.Kaydet("stok_hareket", new Kayit { ["urun_id"] = u, ["tur"] = "acilis", ["miktar"] = 10, ["birim_maliyet"] = 100 });
        long a = app.Kaydet("alis", new Kayit { ["tedarikci_id"] = t, ["fatura_no"] = "F1", ["fatura_tarihi"] = G(-5), ["fiyatlari_guncelle"] = 1 }, null,
            new() { new Kayit { ["urun_id"] = u, ["birim"] = "koli", ["miktar"] = 1, ["liste_fiyati"] = 2500, ["iskonto1"] = 20, ["iskonto2"] = 10 } });
        var ur = app.Bul("urun", u)!;
        // One koli of 10 at 2500, less 20 % and then 10 %, nets 1800, which is 180 per unit. Stock
        // becomes 20 and the average cost (10 × 100 + 10 × 180) / 20 = 140. The supplier balance
        // is −1800 × 1.2 VAT = −2160.
        Assert.Equal(20m, ur.Ondalik("mevcut_stok"));
        Assert.Equal(140m, ur.Ondalik("ortalama_maliyet"));
        Assert.Equal(-2160m, B(app, "cari", t));
        // The due date is the invoice date, five days back, plus the supplier's 30 payment days.
        Assert.Equal(G(25), app.Bul("alis", a)!.Metin("vade_tarihi"));
        // Price update per base unit: list 250, net 180; sale 250 × 180 / 100.
        Assert.Equal((250m, 180m, 450m, 1L), (ur.Ondalik("alis_liste_fiyati"), ur.Ondalik("net_alis_maliyeti"), ur.Ondalik("perakende_fiyat"), ur.Tam("etiket_bekliyor")));
        Assert.Equal(1, app.Say("fiyat_degisim", new Kosul { ["urun_id"] = u, ["kaynak"] = "alis" }));

        // Foreign currency, goods not yet received: debt in TL, no stock.
        long a2 = app.Kaydet("alis", new Kayit { ["tedarikci_id"] = t, ["doviz"] = "USD", ["kur"] = 40, ["mal_kabul_durumu"] = "bekliyor" }, null,
            new() { new Kayit { ["urun_id"] = u, ["miktar"] = 5, ["liste_fiyati"] = 10 } });
        Assert.Equal(20m, app.Bul("urun", u)!.Ondalik("mevcut_stok"));
        Assert.Equal(-4560m, B(app, "cari", t));
        // Marking the goods received adds the 5 units. Deleting the first purchase then removes
        // its 10 units and its 2160 of debt.
        app.Kaydet("alis", new Kayit { ["mal_kabul_durumu"] = "tamam" }, a2);
        Assert.Equal(25m, app.Bul("urun", u)!.Ondalik("mevcut_stok"));
        app.Sil("alis", a);
        Assert.Equal(15m, app.Bul("urun", u)!.Ondalik("mevcut_stok"));
        Assert.Equal(-2400m, B(app, "cari", t));
        // A purchase without a supplier is refused.
        Assert.Throws<Hata>(() => app.Kaydet("alis", new Kayit { ["fatura_no"] = "X" }));
    }

    [Fact]
    public void Is13_TahsilatVeOdeme()
    {
        var app = Bos();
        long k = Kasa(app, "kasa", 1000), c = Cari(app);
        Tahsilat(app, c, "nakit", 500, k);
        Tahsilat(app, c, "havale_eft", 200, k, "odeme");
        long tc = Tahsilat(app, c, "cek", 1500);
        // Register: 1000 + 500 cash in − 200 transfer out = 1300. Account: −500 + 200 − 1500 =
        // −1800; the cheque goes to the portfolio, not the register.
        Assert.Equal((1300m, -1800m), (B(app, "kasa_banka", k), B(app, "cari", c)));
        var cek = app.Bul("cek_senet", CekId(app, tc))!;
        Assert.Equal(("portfoyde", "alinan", 1500m, G(30), tc), (cek.Metin("durum"), cek.Metin("yon"), cek.Ondalik("tutar"), cek.Metin("vade_tarihi"), cek.Tam("tahsilat_id")));
        Assert.StartsWith("CS-", cek.Metin("portfoy_no"));
        // Raising the collection amount carries through to the cheque.
        app.Kaydet("tahsilat", new Kayit { ["tutar"] = 1600 }, tc);
        Assert.Equal(1600m, app.Bul("cek_senet", cek.Id)!.Ondalik("tutar"));
        app.Kaydet("tahsilat", new Kayit { ["yon"] = "odeme" }, tc); // corrected to a payment: a cheque we gave
        Assert.Equal(("verilen", "verildi"), (app.Bul("cek_senet", cek.Id)!.Metin("yon"), app.Bul("cek_senet", cek.Id)!.Metin("durum")));
        // Deleting the collection removes its cheque, and the account falls back to −300 from the
        // cash and the transfer alone.
        app.Sil("tahsilat", tc);
        Assert.Null(app.Bul("cek_senet", cek.Id));
        Assert.Equal(-300m, B(app, "cari", c));

        // Refused: a zero amount, a transfer with no register, and a senet saved directly without
        // the cs_vade the helper would fill in.
        Assert.Throws<Hata>(() => Tahsilat(app, c, "nakit", 0, k));
        Assert.Throws<Hata>(() => Tahsilat(app, c, "havale_eft", 10));
        Assert.Throws<Hata>(() => app.Kaydet("tahsilat", new Kayit { ["cari_id"] = c, ["yon"] = "tahsilat", ["odeme_sekli"] = "senet", ["tutar"] = 5 }));
        // A cash sale's automatic collection can be neither changed nor deleted by hand.
        long sid = Satis(app, c, Urun(app), 300, G(0), new Kayit { ["odeme_tipi"] = "nakit" });
        var oto = app.Listele("tahsilat", new Kosul { ["satis_id"] = sid, ["otomatik"] = 1 }).Single();
        Assert.Contains("otomatik", Assert.Throws<Hata>(() => app.Sil("tahsilat", oto.Id)).Message);
        Assert.Contains("otomatik", Assert.Throws<Hata>(() => app.Kaydet("tahsilat", new Kayit { ["tutar"] = 1 }, oto.Id)).Message);
        // The cash sale adds 300 to the register, and its automatic collection cancels the 300
        // debt, so the account stays at −300.
        Assert.Equal((1600m, -300m), (B(app, "kasa_banka", k), B(app, "cari", c)));
    }

    [Fact]
    public void Is14_Cekler()
    {
        var app = Bos();
        long banka = Kasa(app, "banka"), c = Cari(app), t = Cari(app, "tedarikci");
        long ta = Tahsilat(app, c, "cek", 1000), tb = Tahsilat(app, c, "cek", 700), tcc = Tahsilat(app, c, "senet", 300);
        long a = CekId(app, ta), b = CekId(app, tb), s = CekId(app, tcc);
        // Collecting a cheque needs a bank or register, and odendi is refused for a received
        // cheque.
        Assert.Throws<Hata>(() => app.Kaydet("cek_senet", new Kayit { ["durum"] = "tahsil_edildi" }, a));
        Assert.Throws<Hata>(() => app.Kaydet("cek_senet", new Kayit { ["durum"] = "odendi", ["kasa_banka_id"] = banka }, a));
        app.Kaydet("cek_senet", new Kayit { ["durum"] = "tahsil_edildi", ["kasa_banka_id"] = banka }, a);
        // Collection moves 1000 into the bank. The account does not change, because it already
        // fell when the cheque was taken.
        Assert.Equal((1000m, -2000m), (B(app, "kasa_banka", banka), B(app, "cari", c)));
        Assert.Throws<Hata>(() => app.Kaydet("cek_senet", new Kayit { ["durum"] = "ciro_edildi" }, b));
        // Endorsing needs the account the cheque goes to. Endorsing 700 to the supplier raises
        // that supplier's balance from 0 to 700.
        app.Kaydet("cek_senet", new Kayit { ["durum"] = "ciro_edildi", ["ciro_cari_id"] = t }, b);
        // The bounced 300 note goes back onto the customer: −2000 + 300 = −1700.
        app.Kaydet("cek_senet", new Kayit { ["durum"] = "karsiliksiz" }, s);
        Assert.Equal((700m, -1700m), (B(app, "cari", t), B(app, "cari", c)));
        // Each of the three instruments has left the portfolio, so the endorsed cheque and all
        // three collections are locked against deletion, and the collected cheque's amount cannot
        // change.
        Assert.Throws<Hata>(() => app.Sil("cek_senet", b));
        foreach (var id in new[] { ta, tb, tcc }) Assert.Throws<Hata>(() => app.Sil("tahsilat", id));
        Assert.Throws<Hata>(() => app.Kaydet("tahsilat", new Kayit { ["tutar"] = 1100 }, ta)); // its cheque is in the bank

        // A cheque we give a supplier: verildi, then paid from the bank.
        long v = CekId(app, Tahsilat(app, t, "cek", 500, null, "odeme"));
        // Paying the supplier 500 with our own cheque takes its balance from 700 to 1200.
        Assert.Equal(("verilen", "verildi", 1200m), (app.Bul("cek_senet", v)!.Metin("yon"), app.Bul("cek_senet", v)!.Metin("durum"), B(app, "cari", t)));
        app.Kaydet("cek_senet", new Kayit { ["durum"] = "odendi", ["kasa_banka_id"] = banka }, v);
        // Paying that cheque from the bank leaves 1000 − 500 = 500.
        Assert.Equal(500m, B(app, "kasa_banka", banka));
        // A cheque entered by hand can be deleted while in the portfolio, and its effects go with it.
        long el = app.Kaydet("cek_senet", new Kayit { ["cari_id"] = c, ["tutar"] = 50, ["vade_tarihi"] = G(9) });
        Assert.Equal("portfoyde", app.Bul("cek_senet", el)!.Metin("durum"));
        app.Sil("cek_senet", el);
    }

    [Fact]
    public void Is15_KasaBanka()
    {
        var app = Bos();
        long k = Kasa(app, "kasa", 1000), c = Cari(app);
        Assert.Equal(1000m, B(app, "kasa_banka", k));
        long bek = app.Kaydet("tahsilat", new Kayit { ["cari_id"] = c, ["yon"] = "tahsilat", ["odeme_sekli"] = "nakit", ["tutar"] = 250, ["kasa_banka_id"] = k, ["onay_durumu"] = "kasa_onayi_bekliyor" });
        // A collection waiting for register approval leaves the balance untouched until it is
        // approved.
        Assert.Equal(1000m, B(app, "kasa_banka", k));
        app.Kaydet("tahsilat", new Kayit { ["onay_durumu"] = "onaylandi" }, bek);
        Assert.Equal(1250m, B(app, "kasa_banka", k));
        // A register with movements cannot be deleted; a new POS with none can.
        Assert.Throws<Hata>(() => app.Sil("kasa_banka", k));
        app.Sil("kasa_banka", Kasa(app, "pos"));

        var demo = Baslat.TestUygulamasi(new NalburiyeProSektoru());
        // Ziraat: opening 185.000 + 30.000 + 150.000 − 60.000 − 12.000 + collected cheque 25.000.
        var ziraat = demo.Listele("kasa_banka", new Kosul { ["ad ara"] = "Ziraat Bankası ticari" }).Single();
        Assert.Equal(318000m, ziraat.Ondalik("bakiye"));
    }

    [Fact]
    public void Is19_YaslandirmaVeOrtalamaVade()
    {
        var app = Bos();
        long c = Cari(app, "usta", 30), u = Urun(app);
        // With no movements the balance is zero.
        Assert.Equal(0m, BusinessRules.Yaslandir(app, c).Bakiye);
        // With 30 payment days, the three sales fall due 70 and 15 days ago and 20 days ahead.
        Satis(app, c, u, 1000, G(-100));
        Satis(app, c, u, 500, G(-45));
        Satis(app, c, u, 200, G(-10));
        Tahsilat(app, c, "nakit", 1100, Kasa(app));
        // FIFO: 600 left sits on the newest debts: 200 not due, 400 fifteen days overdue.
        var y = BusinessRules.Yaslandir(app, c);
        Assert.Equal((600m, 200m, 400m, 400m, 15), (y.Bakiye, y.Gelmemis, y.D1_30, y.Gecen, y.EnEski));
        // Seen from the first sale's date nothing was due yet.
        Assert.Equal(0m, BusinessRules.Yaslandir(app, c, G(-100)).Gecen);
        Tahsilat(app, c, "havale_eft", 700, Kasa(app, "banka"));
        // A further 700 leaves the account 100 in credit, with nothing still to come due and
        // nothing overdue.
        Assert.Equal((-100m, 0m, 0m), (BusinessRules.Yaslandir(app, c).Bakiye, BusinessRules.Yaslandir(app, c).Gelmemis, BusinessRules.Yaslandir(app, c).Gecen));

        Assert.Null(BusinessRules.OrtalamaVade(new List<Kayit>()));
        // Weighted by amount: (1000 × 10 + 3000 × 30) / 4000 = 25 days.
        Assert.Equal(25m, BusinessRules.OrtalamaVade(new[] { new Kayit { ["tutar"] = 1000m, ["vade_tarihi"] = G(10) }, new Kayit { ["tutar"] = 3000m, ["vade_tarihi"] = G(30) } }));
        // Each of the three wholesale invoices made by the helper is expected to be marked hazir.
        Assert.Equal(3, app.Say("satis", new Kosul { ["e_belge_durumu"] = "hazir" }));
    }
}
