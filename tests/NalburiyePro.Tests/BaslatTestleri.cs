/*
 * Tests start-up of the NalburiyeProSektoru application in three ways: the entry point's --test
 * mode, the balances and delivery states the demo data leaves behind, and the screen scenarios the
 * sector registers. Each fact builds its own app through Baslat.TestUygulamasi, so no state passes
 * between them.
 */
using CY.Arayuz;
using CY.Veri;
using Xunit;

namespace NalburiyePro.Tests;

public class BaslatTestleri
{
    [Fact]
    public void TestKipi_DemoyuYukler_UygulamaIciTestlerGecer()
    {
        var cikti = new StringWriter();
        var eski = Console.Out;
        // Console output is redirected so the in-app test summary can be read. The finally
        // restores the old writer even when Main throws; without it, later tests would keep
        // writing into this buffer.
        Console.SetOut(cikti);
        int sonuc;
        try { sonuc = Giris.Main(["--test"]); }
        finally { Console.SetOut(eski); }
        // The captured output is the failure message, so a non-zero exit shows which in-app test
        // failed.
        Assert.True(sonuc == 0, cikti.ToString());
        Assert.Contains("9 passed, 0 failed", cikti.ToString());
    }

    [Fact]
    public void Demo_YeniVeritabanindaTarihceyiKurar()
    {
        var app = Baslat.TestUygulamasi(new NalburiyeProSektoru());
        var cimento = app.Listele("urun", new Kosul { ["tedarikci_kodu"] = "BC-4250" }).Single();
        // 320 opening + 200 + 3 palet × 64 bought − 100 − 200 − 192 sold − 3 waste; undelivered: S0 40, S3 64.
        Assert.Equal(217m, cimento.Ondalik("mevcut_stok"));
        Assert.Equal(104m, cimento.Ondalik("emanet_stok"));
        var uludag = app.Listele("cari", new Kosul { ["unvan ara"] = "Uludağ" }).Single();
        // Purchases with 20 % VAT (200 × 228 + 100 × 118 + 48 × 182 × 0,9; 3 × 15.104) less a 60.000 payment.
        Assert.Equal(-72689.28m, uludag.Ondalik("bakiye"));
        var ozkan = app.Listele("cari", new Kosul { ["unvan ara"] = "Özkan" }).Single();
        var durumlar = app.Listele("satis", new Kosul { ["cari_id"] = ozkan.Id }, "tarih ASC").Select(s => s.Metin("teslim_durumu"));
        // Sales are read oldest first, so the expected states follow the demo's sale dates.
        Assert.Equal(["kismi", "kismi", "sevk_bekliyor"], durumlar);
    }

    [Fact]
    public void EkranSenaryolari_KayitliSayfalariVarOlanKayitlarlaAcar()
    {
        var sektor = new NalburiyeProSektoru();
        var app = Baslat.TestUygulamasi(sektor);
        var senaryolar = sektor.EkranSenaryolari(app).ToList();
        Assert.Equal(7, senaryolar.Count);
        foreach (var s in senaryolar)
        {
            // Hedef[2..] drops the first two characters of the target before it is looked up in
            // the page table.
            Assert.True(app.Davranis.Sayfalar.ContainsKey(s.Hedef[2..]), s.Ad);
            var b = new SayfaBaglami(SayfaBaglami.Parametre(s.Parametreler));
            // Each parameter that is present must point at something real: a record by table and
            // id, a sale, a known category, or a basket that parses without errors.
            if (b.Al("v") is { } v) Assert.NotNull(app.Bul(v, b.Id!.Value));
            if (b.Al("satis") is { } satis) Assert.NotNull(app.Bul("satis", Cevir.Tam(satis)));
            if (b.Al("kategori") is { } kategori) Assert.True(BusinessRules.KategoriVar(kategori), s.Ad);
            if (b.Al("sepet") is { } sepet) Assert.Empty(BusinessRules.SepetCoz(app, sepet).Hatalar);
            if (b.Al("tedarikci") != null)
            {
                // liste "1": the supplier's own cards as the list, so every row matches by code and keeps its prices.
                var satirlar = FiyatAktarSayfasi.Onizleme(app, b)!;
                Assert.Equal(5, satirlar.Count);
                Assert.All(satirlar, x => Assert.True(x.Onay && x.Eslesme == "kod" && x.YeniSatis == x.EskiSatis));
            }
        }
    }
}
