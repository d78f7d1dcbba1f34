/*
 * Tests bulk price changes, supplier price-list import and undo of both on demo data. Each applied
 * change returns an operation number; the tests read the fiyat_degisim history under that number
 * and pass it to GeriAl to restore the cards. The Urun helper adds a product of brand FTest in
 * category bahce at 20 % VAT, and the brand filters pick out just that card, as the Single asserts
 * expect.
 */
using CY.Arayuz;
using CY.Veri;
using Xunit;

namespace NalburiyePro.Tests;

public class FiyatTestleri
{
    static long Urun(Uygulama app, Kayit k) => app.Kaydet("urun", new Kayit
    {
        ["ad"] = "Test", ["marka"] = "FTest", ["kategori"] = "bahce", ["ana_birim"] = "adet", ["kdv_orani"] = 20,
    }.Birlestir(k));

    [Fact]
    public void TopluZam_Onizle_Uygula_Gecmis_GeriAl()
    {
        var app = Baslat.TestUygulamasi(new NalburiyeProSektoru());
        long id = Urun(app, new Kayit { ["perakende_fiyat"] = 100, ["alis_liste_fiyati"] = 50 });
        // The brand is given in lower case and still matches FTest. The change is 10 % on both
        // prices, in steps of 1.
        var f = new BusinessRules.TopluFiltre { Marka = "ftest", Yontem = "yuzde", Hedef = "ikisi", Oran = 10, Adim = 1 };
        var s = Assert.Single(BusinessRules.TopluHesapla(app, f));
        Assert.Equal((110m, 55m, 10m), (s.YeniSatis, s.YeniAlis, s.FarkYuzde));
        // Applying writes one history row under the returned number, holding the old and new
        // retail and net purchase prices.
        string no = BusinessRules.TopluUygula(app, [s], "toplu", "+%10");
        var u = app.Bul("urun", id)!;
        Assert.Equal((110m, 55m, 55m, 1L), (u.Ondalik("perakende_fiyat"), u.Ondalik("alis_liste_fiyati"), u.Ondalik("net_alis_maliyeti"), u.Tam("etiket_bekliyor")));
        var g = Assert.Single(app.Listele("fiyat_degisim", new Kosul { ["islem_no"] = no }));
        Assert.Equal(("toplu", 100m, 110m, 50m, 55m), (g.Metin("kaynak"), g.Ondalik("eski_perakende_fiyat"), g.Ondalik("yeni_perakende_fiyat"),
            g.Ondalik("eski_net_alis_maliyeti"), g.Ondalik("yeni_net_alis_maliyeti")));
        // A zero rate changes nothing, so no rows are offered.
        Assert.Empty(BusinessRules.TopluHesapla(app, new BusinessRules.TopluFiltre { Marka = "FTEST", Oran = 0, Adim = 1 }));

        // Undo restores the one card, marks its history row as undone and logs a geri_alma row. A
        // second undo of the same operation is refused.
        Assert.Equal(1, BusinessRules.GeriAl(app, no));
        u = app.Bul("urun", id)!;
        Assert.Equal((100m, 50m, 50m), (u.Ondalik("perakende_fiyat"), u.Ondalik("alis_liste_fiyati"), u.Ondalik("net_alis_maliyeti")));
        Assert.Equal(1, app.Bul("fiyat_degisim", g.Id)!.Tam("geri_alindi"));
        Assert.Equal(1, app.Say("fiyat_degisim", new Kosul { ["urun_id"] = id, ["kaynak"] = "geri_alma" }));
        Assert.Throws<Hata>(() => BusinessRules.GeriAl(app, no));
    }

    [Fact]
    public void TopluYontemleri_KurMarjVeAlisHedefi()
    {
        var app = Baslat.TestUygulamasi(new NalburiyeProSektoru());
        Urun(app, new Kayit { ["perakende_fiyat"] = 600, ["alis_liste_fiyati"] = 10, ["alis_doviz"] = "USD", ["fiyat_kura_bagli"] = 1 });
        // Net cost in TL is 10 USD at the sector's usd_kur rate.
        decimal net = 10 * app.SektorAyarOndalik("usd_kur", 44.1m);
        var f = new BusinessRules.TopluFiltre { Marka = "FTest", SadeceKur = true, Yontem = "kur", Usd = 50, Adim = 1 };
        var s = Assert.Single(BusinessRules.TopluHesapla(app, f));
        // At 50, the purchase becomes 500 TL, and the sale scales by the same ratio as the cost,
        // rounded up to whole units.
        Assert.Equal((500m, BusinessRules.YukariYuvarla(600 * 500 / net, 1)), (s.YeniAlis, s.YeniSatis));
        f.Yontem = "marj"; f.Oran = 20;
        // With margin 20, the factor 1.44 is 1.2 for the margin times 1.2 for the card's 20 % VAT,
        // applied to the TL cost.
        Assert.Equal(BusinessRules.YukariYuvarla(net * 1.44m, 1), BusinessRules.TopluHesapla(app, f)[0].YeniSatis);
        f.Yontem = "yuzde"; f.Hedef = "alis"; f.Oran = -10;
        s = BusinessRules.TopluHesapla(app, f)[0];
        // −10 % on the purchase side only: list 10 becomes 9 and the sale stays at 600.
        Assert.Equal((600m, 9m), (s.YeniSatis, s.YeniListe));
        // The step text parses and formats back unchanged.
        Assert.Equal("0.25", BusinessRules.AdimAnahtar(BusinessRules.AdimCoz("0.25")));
    }

    [Fact]
    public void FiyatListesi_Coz_Eslestir_Uygula_GeriAl()
    {
        var app = Baslat.TestUygulamasi(new NalburiyeProSektoru());
        long t = app.Kaydet("cari", new Kayit { ["unvan"] = "Test toptancı", ["tur"] = "tedarikci" });
        long Yap(string ad, string kod, string barkod, decimal liste, decimal satis) => Urun(app, new Kayit { ["ad"] = ad, ["tedarikci_id"] = t,
            ["tedarikci_kodu"] = kod, ["barkod"] = barkod, ["alis_liste_fiyati"] = liste, ["perakende_fiyat"] = satis });
        long zincir = Yap("Galvaniz zincir 8 mm", "ZN-8", "", 100, 200), kelebek = Yap("Kelebek vida M6", "", "8699990000017", 10, 20),
            dubel = Yap("Plastik dübel 8x80", "", "", 2, 5), sunta = Yap("Sunta vidası 4x40 sarı", "", "", 1, 2);
        // Tab-separated with a header. The blank line is skipped, giving 6 rows, and the trailing
        // empty column is kept, so each row has 5 fields; "2,50" is quoted.
        var csv = BusinessRules.CsvCoz("Kod\tBarkod\tAd\tFiyat\tİsk\r\nZN-8\t\tZINCIR\t110\t\n\nX-2\t8699990000017\tKELEBEK\t12\t10\n" +
            "X-3\t\tPLASTİK DÜBEL 8X80 MM\t\"2,50\"\t\nX-4\t\tSUNTA VIDA 4X40 YHB\t1,2\t\nX-5\t\tPLASTİK DÜBEL 10X80\t3\t");
        Assert.Equal(6, csv.Count);
        Assert.Equal(5, csv[1].Length);
        csv.RemoveAt(0);
        var ayar = new BusinessRules.AktarimAyar(false, "TRY", 1, 0, "ayni_oranda_artir", 0.25m);
        // Column positions are counted from 1.
        var kolon = new Dictionary<string, int> { ["kod"] = 1, ["barkod"] = 2, ["ad"] = 3, ["fiyat"] = 4, ["iskonto"] = 5 };
        var r = BusinessRules.AktarimHazirla(app, t, csv.Select(x => (IReadOnlyList<string>)x).ToList(), kolon, ayar);
        // Rows match by code, barcode, name, name and nothing. The sunta row matches by name but
        // is not approved, and the 10x80 dowel matches no card.
        Assert.Equal(["kod", "barkod", "ad", "ad", ""], r.Select(x => x.Eslesme));
        Assert.Equal([true, true, true, false, false], r.Select(x => x.Onay));
        Assert.Equal((zincir, kelebek, dubel, sunta), (r[0].Urun!.Id, r[1].Urun!.Id, r[2].Urun!.Id, r[3].Urun!.Id));
        // The same-ratio rule keeps sale over cost. For zincir, 200/100 on 110 gives 220. For
        // kelebek, 12 less 10 % is a net of 10.8; × 20/10 gives 21.6, rounded up to the 0.25 step,
        // 21.75.
        Assert.Equal((220m, 10.8m, 21.75m), (r[0].YeniSatis, r[1].YeniNet, r[1].YeniSatis));

        string no = BusinessRules.AktarimUygula(app, t, r.Where(x => x.Onay), ayar);
        var k = app.Bul("urun", kelebek)!;
        // Applying also writes the supplier code, list price and discount onto each matched card.
        Assert.Equal(("X-2", 12m, 10m, 21.75m), (k.Metin("tedarikci_kodu"), k.Ondalik("alis_liste_fiyati"), k.Ondalik("alis_iskonto1"), k.Ondalik("perakende_fiyat")));
        Assert.Equal("X-3", app.Bul("urun", dubel)!.Metin("tedarikci_kodu"));
        // The unapproved sunta row leaves its card at 2.
        Assert.Equal(2m, app.Bul("urun", sunta)!.Ondalik("perakende_fiyat"));
        // Undo covers the three applied rows.
        Assert.Equal(3, BusinessRules.GeriAl(app, no));
        Assert.Equal((20m, 10m), (app.Bul("urun", kelebek)!.Ondalik("perakende_fiyat"), app.Bul("urun", kelebek)!.Ondalik("net_alis_maliyeti")));

        // The page's own card list (packs of 10, a price over 1.000) reads back unchanged.
        app.Kaydet("urun", new Kayit { ["tedarikci_carpan"] = 10, ["alis_doviz"] = "TRY" }, zincir);
        var kart = BusinessRules.CsvCoz(FiyatAktarSayfasi.KartListesi(app, t)).Skip(1).Select(x => (IReadOnlyList<string>)x).ToList();
        Assert.All(BusinessRules.AktarimHazirla(app, t, kart, kolon, ayar), x => Assert.Equal((x.EskiListe, x.EskiSatis), (x.YeniListe, x.YeniSatis)));
        // Undoing an import in USD puts the card back in TL, unlinked from the rate.
        var usd = ayar with { Doviz = "USD", Kur = 40 };
        BusinessRules.GeriAl(app, BusinessRules.AktarimUygula(app, t, BusinessRules.AktarimHazirla(app, t, kart, kolon, usd).Where(x => x.Urun!.Id == zincir), usd));
        var z = app.Bul("urun", zincir)!;
        // 100 is the list price the card was created with.
        Assert.Equal(("TRY", 0L, 100m), (z.Metin("alis_doviz"), z.Tam("fiyat_kura_bagli"), z.Ondalik("alis_liste_fiyati")));
    }

    [Fact]
    public void Demo_AktarimVeCsv()
    {
        var app = Baslat.TestUygulamasi(new NalburiyeProSektoru());
        Assert.Equal(5, app.Say("fiyat_degisim", new Kosul { ["kaynak"] = "aktarim" }));
        Assert.Equal(1, app.Say("urun", new Kosul { ["tedarikci_kodu"] = "NRM-0808", ["ad"] = "Somun M8 galvaniz" }));
        Assert.Equal(["a", "b;\"c\"", ""], BusinessRules.CsvCoz("a,\"b;\"\"c\"\"\",\n")[0]);
    }
}
