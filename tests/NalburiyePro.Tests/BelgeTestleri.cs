/*
 * Renders PDFs from demo data and checks them as Latin-1 text: the shelf-label sheet for products
 * waiting for labels, and one record each of offer, sale, account statement and delivery note. It
 * also exports a file, clears the label queue, and shows that a cancelled shipment gets no
 * delivery note.
 */
using System.Text;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using Xunit;

namespace NalburiyePro.Tests;

// Jobs 18 and 20: the shelf-label sheet and the four printed documents, on demo data.
public class BelgeTestleri
{
    static Uygulama Demo() => Baslat.TestUygulamasi(new NalburiyeProSektoru());

    // PDF text is left uncompressed, so ASCII numbers can be found in the bytes.
    static string Metin(byte[] pdf) => Encoding.Latin1.GetString(pdf);

    [Fact]
    public void RafEtiketleri_PdfVeKuyrukBosalir()
    {
        var app = Demo();
        var kuyruk = new Kosul { ["aktif"] = 1, ["etiket_bekliyor"] = 1 };
        // The queue is active products flagged as waiting, read in shelf-then-name order, up to
        // 600 rows.
        var urunler = app.Listele("urun", kuyruk, "raf_yeri ASC, ad ASC", 600);
        Assert.NotEmpty(urunler);
        var belge = RafEtiketiSayfasi.EtiketBelgesi(app, urunler);
        var pdf = belge.PdfBaytlari();
        Assert.True(pdf.Length > 1000);
        Assert.StartsWith("%PDF-", Metin(pdf));
        // The first product's retail price must appear in the bytes, formatted as the sheet prints
        // it.
        Assert.Contains(TextFormat.ParaBicim(urunler[0]["perakende_fiyat"]), Metin(pdf));
        var yol = DisaAktar.Pdf(app, belge, "raf-etiketleri-test");
        Assert.True(File.Exists(yol));
        File.Delete(yol);
        // As the page does after printing.
        foreach (var u in urunler)
            app.Kaydet("urun", new Kayit { ["etiket_bekliyor"] = 0 }, u.Id, null, new KaydetSecenek { Sessiz = true, Denetim = false });
        // The saves are silent and skip the audit. Once every queued product is cleared, the same
        // filter counts zero.
        Assert.Equal(0, app.Say("urun", kuyruk));
    }

    [Fact]
    public void Belgeler_KaydinPdfiVeIrsaliyeKosulu()
    {
        var app = Demo();
        // Prints the oldest matching record of the table and checks that its number field, and its
        // total when one is named, appear in the PDF. It returns the record so the shipment can be
        // cancelled afterwards.
        Kayit Bas(string tablo, string belge, string no, string? toplam, Kosul? k = null)
        {
            var kayit = app.Listele(tablo, k, "id ASC", 1).Single();
            var pdf = Metin(BelgeServisi.Yazdir(app, tablo, kayit.Id, belge).PdfBaytlari());
            Assert.StartsWith("%PDF-", pdf);
            Assert.Contains(kayit.Metin(no), pdf);
            if (toplam != null) Assert.Contains(TextFormat.ParaBicim(kayit[toplam]), pdf);
            return kayit;
        }
        Bas("teklif", "teklif-formu", "teklif_no", "genel_toplam");
        Bas("satis", "satis-belgesi", "belge_no", "genel_toplam", new Kosul { ["genel_toplam >"] = 0 });
        Bas("cari", "cari-ekstre", "kod", "bakiye", new Kosul { ["bakiye >"] = 0 });
        var sevk = Bas("sevkiyat", "sevk-irsaliyesi", "irsaliye_no", null, new Kosul { ["durum !="] = "iptal" });

        // The status is changed with a raw SQL update instead of a save, so only the print call is
        // left to refuse it.
        app.Db.Sorgu("UPDATE sevkiyat SET durum = 'iptal' WHERE id = ?", sevk.Id);
        Assert.Throws<Hata>(() => BelgeServisi.Yazdir(app, "sevkiyat", sevk.Id, "sevk-irsaliyesi"));
    }
}
