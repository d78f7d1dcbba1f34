/*
 * Builds a shelf-label page listing active products, either only those flagged etiket_bekliyor or
 * all of them, optionally narrowed to one category, with a checkbox per row, and prints the
 * checked ones as a PDF. Filter state lives only in b.Parametreler: the Listele button rewrites it
 * and calls b.Yenile to rebuild the page. Printing re-reads each checked product, builds the label
 * document in EtiketBelgesi, exports it through Yazdir, and can then clear the waiting flag and
 * refresh the list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace NalburiyePro;

/// <summary>
/// Raf etiketleri: fiyatı değişip etiketi basılmamış ürünlerin kuyruğu veya tüm aktif ürünler. Seçilenler A4'e 3 sütunlu
/// PDF olarak basılır.
/// </summary>
public static class RafEtiketiSayfasi
{
    public static object RenderLabelPage(Uygulama app, SayfaBaglami b)
    {
        // Any value other than "tumu", including a missing one, falls back to "kuyruk", so the
        // queue view is the default.
        var mod = BusinessRules.Metin(b.Al("mod")) == "tumu" ? "tumu" : "kuyruk";
        // An unknown category becomes null, which means no category condition is added below.
        var kat = BusinessRules.KategoriVar(BusinessRules.Metin(b.Al("kategori"))) ? BusinessRules.Metin(b.Al("kategori")) : null;
        var kosul = new Kosul { ["aktif"] = 1 };
        if (mod == "kuyruk") kosul["etiket_bekliyor"] = 1;
        if (kat != null) kosul["kategori"] = kat;
        var modSecim = UiBuilder.Secim(null, new[] { KeyValuePair.Create("kuyruk", "Etiket kuyruğu (fiyatı değişenler)"), KeyValuePair.Create("tumu", "Tüm aktif ürünler") }, mod); modSecim.Width = 280;
        var katSecim = UiBuilder.Secim(null, BusinessRules.Kategoriler, kat, "Tüm kategoriler"); katSecim.Width = 220;
        // Clearing the parameters first means any other parameter is dropped when the page is
        // rebuilt.
        var listele = UiBuilder.Buton("Listele", "ikincil", "filtre", () => { b.Parametreler.Clear(); b.Parametreler["mod"] = modSecim.SeciliDeger; b.Parametreler["kategori"] = katSecim.SeciliDeger; b.Yenile(); });
        var cubuk = new System.Windows.Controls.WrapPanel();
        foreach (var oge in new System.Windows.FrameworkElement[] { modSecim, katSecim, listele }) { oge.Margin = new Thickness(0, 4, 10, 4); cubuk.Children.Add(oge); }
        // Rows are ordered by shelf location, then name, and capped at 600, so products beyond
        // that never appear.
        var kayitlar = app.Listele("urun", kosul, "raf_yeri ASC, ad ASC", 600);
        var kok = UiBuilder.Dikey(16, UiBuilder.Kart(cubuk));
        // An empty result returns only the filter card with a mode-specific message and no table
        // or print button.
        if (kayitlar.Count == 0) { kok.Children.Add(UiBuilder.Kart(UiBuilder.Bos(mod == "kuyruk" ? "Etiket kuyruğu boş: fiyatı değişip etiketi basılmamış ürün yok." : "Ürün bulunamadı.", "etiket"))); return kok; }
        // Each row's checkbox is paired with its product id here. The list is filled as a side
        // effect inside the Select and is complete once ToList runs.
        var secimler = new List<(System.Windows.Controls.CheckBox Kutu, long Id)>();
        var satirlar = kayitlar.Select(u =>
        {
            var kutu = new System.Windows.Controls.CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Seç" };
            secimler.Add((kutu, u.Id));
            // Unit price shows "—" when EtiketBirimFiyat returns null. The status cell gets a
            // yellow badge only when etiket_bekliyor is non-empty.
            return new object?[] { kutu, u.Metin("raf_yeri"), u.Metin("kod") + " " + u.Metin("ad"), NpArayuz.Kalin(TextFormat.ParaBicim(u["perakende_fiyat"], "₺")), BusinessRules.EtiketBirimFiyat(u) ?? "—", TextFormat.TarihBicim(u["son_fiyat_degisim"]), !u.Bos("etiket_bekliyor") ? UiBuilder.Rozet("Bekliyor", "sari", true) : null };
        }).ToList();
        var tablo = UiBuilder.Tablo(new[] { new TabloSutunu("", oran: "34"), new TabloSutunu("Raf"), new TabloSutunu("Ürün", oran: "3*"), new TabloSutunu("Fiyat", true), new TabloSutunu("Birim fiyat"), new TabloSutunu("Fiyat tarihi"), new TabloSutunu("Durum") }, satirlar);
        var dus = UiBuilder.OnayKutusu("Yazdırılanları kuyruktan düş", true);
        var yazdir = UiBuilder.Buton("Seçilileri yazdır (A4, 3 sütun)", "ana", "yazdir", () =>
        {
            // Products are fetched again by id so labels use current data. Ids for which Bul
            // returns null are skipped.
            var secili = secimler.Where(s => s.Kutu.IsChecked == true).Select(s => app.Bul("urun", s.Id)).Where(u => u != null).Select(u => u!).ToList();
            if (secili.Count == 0) { app.Bildir("uyari", "Yazdırılacak ürün seçin."); return; }
            Yazdir(app, secili);
            // Only products that still carried the flag are saved. After that, the refresh drops
            // the printed items from the queue view.
            if (dus.Deger == true)
            {
                foreach (var u in secili.Where(u => !u.Bos("etiket_bekliyor")))
                    app.Kaydet("urun", new Kayit { ["etiket_bekliyor"] = 0 }, u.Id, null, new KaydetSecenek { Sessiz = true, Denetim = false });
                KayitIslemleri.Duyur("urun");
                b.Yenile();
            }
        });
        dus.VerticalAlignment = VerticalAlignment.Center;
        var iskele = UiBuilder.Yatay(12, dus, yazdir); iskele.Margin = new Thickness(14, 10, 14, 12);
        kok.Children.Add(UiBuilder.Kart(UiBuilder.Dikey(0, tablo, iskele), kayitlar.Count + " ürün"));
        return new SayfaIcerigi(kok) { Aksiyonlar = { UiBuilder.Buton("Toplu fiyat güncelleme", "hayalet", "yuzde", () => Gezgin.Sayfa("fiyat-guncelle")) } };
    }

    /// <summary>3 sütunlu raf etiketi belgesi.</summary>
    public static BelgeYazici EtiketBelgesi(Uygulama app, IReadOnlyList<Kayit> urunler)
    {
        var belge = BelgeServisi.Yazici(app, "Raf etiketleri", urunler.Count + " etiket", null, Saat.Bugun);
        var kutular = urunler.Select(u =>
        {
            // Each item line becomes text like "unit name (multiplier with up to 4 digits):
            // price", with the price taken from BirimFiyat for that unit.
            var birimler = app.Kalemler("urun", u.Id).Select(x => BusinessRules.BirimAdi(x.Metin("birim")) + " (" + TextFormat.SayiKisa(x["carpan"], 4) + "): " + TextFormat.ParaBicim(BusinessRules.BirimFiyat(app, u, x.MetinVeyaNull("birim")), "₺")).ToList();
            var eBirim = BusinessRules.EtiketBirimFiyat(u);
            var satirlar = new List<string>();
            if (!u.Bos("marka")) satirlar.Add(BelgeBicim.Kacis(u.Metin("marka")));
            satirlar.Add("**" + TextFormat.ParaBicim(u["perakende_fiyat"], "₺") + "** / " + BusinessRules.BirimAdi(u.Metin("ana_birim")));
            if (eBirim != null) satirlar.Add("**Birim fiyat: " + eBirim + "**");
            if (birimler.Count > 0) satirlar.Add(BelgeBicim.Kacis(string.Join(" · ", birimler)));
            // The footer uses the barcode, or the product code when there is none. It uses the
            // last price-change date, or today. The shelf location is appended only when set.
            satirlar.Add(BelgeBicim.Kacis(!u.Bos("barkod") ? u.Metin("barkod") : u.Metin("kod")) + " · " + TextFormat.TarihBicim(!u.Bos("son_fiyat_degisim") ? u["son_fiyat_degisim"] : TextFormat.Bugun()) + (!u.Bos("raf_yeri") ? " · " + BelgeBicim.Kacis(u.Metin("raf_yeri")) : string.Empty));
            return new KutuIcerigi(u.Metin("ad"), satirlar.ToArray());
        }).ToList();
        // Boxes are passed three per call, for i = 0, 3, 6 and so on. For example, 7 products give
        // groups of 3, 3 and 1.
        for (var i = 0; i < kutular.Count; i += 3) belge.Kutular(kutular.Skip(i).Take(3).ToArray());
        return belge;
    }

    /// <summary>
    /// The exported file name carries today's date from TextFormat.Bugun.
    /// </summary>
    private static void Yazdir(Uygulama app, IReadOnlyList<Kayit> urunler) => DisaAktar.Pdf(app, EtiketBelgesi(app, urunler), "raf-etiketleri-" + TextFormat.Bugun());
}
