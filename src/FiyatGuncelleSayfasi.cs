/*
 * Builds a bulk price-update page with two tabs: a form for choosing products, a pricing method
 * and a preview, and a history tab that lists past batch operations and can undo them. All page
 * state travels through the context's parameter dictionary. Button handlers copy control values
 * into it and call Yenile, and the next Render reads them back through FiltreOku. Preview only
 * computes rows with TopluHesapla. Apply recomputes from the same parameters, asks for
 * confirmation, writes inside KayitIslemleri.Dene, then opens the history tab, where GeriAl
 * reverts an operation by its number.
 */
using System.Windows;
using CY.Arayuz;
using CY.Veri;

namespace NalburiyePro;

/// <summary>Toplu fiyat güncelleme: filtrele, yöntemi seç, önce önizle, onayla; işlem geçmişinden
/// tek geri alınır. Dövize bağlı ürünler için kur değiştirip liste fiyatını yeniden hesapla.</summary>
public static class FiyatGuncelleSayfasi
{
    /// <summary>
    /// Ids and exchange rates written to the setting store are formatted with the invariant
    /// culture, so the decimal separator does not depend on the user's locale.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Keys must match the values accepted by the pattern check for Yontem in FiltreOku; a key
    /// added here without updating that check would silently fall back to "yuzde".
    /// </summary>
    static readonly KeyValuePair<string, string>[] Yontemler =
    [
        new("yuzde", "Yüzde zam / indirim"),
        new("kur", "Yeni kurla yeniden hesapla (dövize bağlı ürünler)"),
        new("marj", "Net maliyet üstüne marj")];

    /// <summary>
    /// As with Yontemler, these keys mirror the Hedef check in FiltreOku, whose fallback is
    /// "satis".
    /// </summary>
    static readonly KeyValuePair<string, string>[] Hedefler =
    [
        new("satis", "Satış fiyatı"),
        new("alis", "Alış fiyatı"),
        new("ikisi", "Alış ve satış")];

    /// <summary>
    /// Normalises raw string parameters into a filter. Unrecognised values are replaced rather than
    /// rejected: tedarikci_id is kept only if it is numeric and positive, kategori only if
    /// KategoriVar accepts it, and method and target fall back to "yuzde" and "satis".
    /// </summary>
    static BusinessRules.TopluFiltre FiltreOku(Uygulama app, SayfaBaglami b)
    {
        // A rate that parses to 0 is treated as not given. For example, usd "0" makes Usd come
        // from SektorAyarOndalik("usd_kur", 44.1m) instead.
        decimal usdKur = BusinessRules.Sayi(b.Al("usd"));
        decimal eurKur = BusinessRules.Sayi(b.Al("eur"));
        return new BusinessRules.TopluFiltre
        {
            TedarikciId = Cevir.SayisalMi(b.Al("tedarikci_id")) && Cevir.Tam(b.Al("tedarikci_id")) > 0
                ? Cevir.Tam(b.Al("tedarikci_id")) : null,
            Kategori = BusinessRules.KategoriVar(BusinessRules.Metin(b.Al("kategori"))) ? BusinessRules.Metin(b.Al("kategori")) : null,
            Marka = BusinessRules.Metin(b.Al("marka")),
            SadeceKur = b.Al("sadece_kur") == "1",
            Yontem = BusinessRules.Metin(b.Al("yontem")) is "yuzde" or "kur" or "marj" ? BusinessRules.Metin(b.Al("yontem")) : "yuzde",
            Hedef = BusinessRules.Metin(b.Al("hedef")) is "satis" or "alis" or "ikisi" ? BusinessRules.Metin(b.Al("hedef")) : "satis",
            Oran = BusinessRules.Sayi(b.Al("oran")),
            Usd = usdKur != 0 ? usdKur : app.SektorAyarOndalik("usd_kur", 44.1m),
            Eur = eurKur != 0 ? eurKur : app.SektorAyarOndalik("eur_kur", 51.4m),
            Adim = BusinessRules.AdimCoz(b.Al("adim")),
        };
    }

    // ─── Sayfa ───────────────────────────────────
    public static object Render(Uygulama app, SayfaBaglami b)
    {
        // Any value other than "gecmis", including a missing one, selects the update tab.
        string sekme = BusinessRules.Metin(b.Al("sekme")) == "gecmis" ? "gecmis" : "guncelle";
        // Both tab buttons clear every parameter, so switching tabs discards the filter values,
        // the preview and any error message.
        var segment = UiBuilder.Segment(
            ("Toplu güncelleme", sekme == "guncelle", () => { b.Parametreler.Clear(); b.Yenile(); }),
            ("İşlem geçmişi ve geri alma", sekme == "gecmis", () => { b.Parametreler.Clear(); b.Parametreler["sekme"] = "gecmis"; b.Yenile(); }));
        segment.HorizontalAlignment = HorizontalAlignment.Left;
        var govde = UiBuilder.Dikey(16, segment);
        var aksiyon = UiBuilder.Buton("Raf etiketi kuyruğu", "hayalet", "etiket",
            () => Gezgin.Sayfa("raf-etiketi"));

        // The history tab returns early, so no filter is read and no preview is computed.
        if (sekme == "gecmis")
        {
            govde.Children.Add(Gecmis(app, b));
            return new SayfaIcerigi(govde) { Aksiyonlar = { aksiyon } };
        }

        var f = FiltreOku(app, b);
        string? hata = b.Al("hata");
        // Rows are computed only when islem is "onizle", which both the Preview button and the
        // Apply path set.
        List<BusinessRules.TopluSatir>? onizleme = b.Al("islem") == "onizle" ? BusinessRules.TopluHesapla(app, f) : null;

        // The supplier dropdown lists at most 500 accounts of the two supplier types, sorted by
        // title.
        var tedarikciler = app.Listele("cari", new Kosul { ["tur"] = new[] { "tedarikci", "musteri_tedarikci" } },
                sirala: "unvan ASC", limit: 500)
            .Select(c => new SecimOgesi(c.Id.ToString(Inv), c.Metin("unvan")));

        var tedSecim = UiBuilder.Secim("Tedarikçi", tedarikciler, f.TedarikciId?.ToString(Inv), "Tümü");
        var katSecim = UiBuilder.Secim("Kategori", BusinessRules.Kategoriler, f.Kategori, "Tümü");
        var markaG = UiBuilder.Metin("Marka içerir", f.Marka);
        var kurKutu = UiBuilder.OnayKutusu("Yalnız dövize bağlı ürünler", f.SadeceKur);
        var yontemSecim = UiBuilder.Secim("Yöntem", Yontemler, f.Yontem);
        var hedefSecim = UiBuilder.Secim("Yüzde uygulanacak fiyat", Hedefler, f.Hedef);
        // A ratio of 0 is shown as an empty box rather than "0".
        var oranG = UiBuilder.Metin("Oran % (zam +, indirim −; marjda hedef marj)", f.Oran != 0 ? f.Oran.SayiKisa(4) : "");
        var usdG = UiBuilder.Metin("Yeni USD kuru", f.Usd.SayiKisa(4));
        var eurG = UiBuilder.Metin("Yeni EUR kuru", f.Eur.SayiKisa(4));
        var adimSecim = UiBuilder.Secim("Satış fiyatı yuvarlama", BusinessRules.Yuvarlamalar, BusinessRules.AdimAnahtar(f.Adim));

        // Rebuilds the parameters from the current controls after clearing them. This drops any
        // earlier "hata", and an unchecked box stores null, so FiltreOku's == "1" test sees false.
        void Islem(string s)
        {
            b.Parametreler.Clear();
            b.Parametreler["tedarikci_id"] = tedSecim.SeciliDeger;
            b.Parametreler["kategori"] = katSecim.SeciliDeger;
            b.Parametreler["marka"] = markaG.Deger;
            b.Parametreler["sadece_kur"] = kurKutu.Deger ? "1" : null;
            b.Parametreler["yontem"] = yontemSecim.SeciliDeger;
            b.Parametreler["hedef"] = hedefSecim.SeciliDeger;
            b.Parametreler["oran"] = oranG.Deger;
            b.Parametreler["usd"] = usdG.Deger;
            b.Parametreler["eur"] = eurG.Deger;
            b.Parametreler["adim"] = adimSecim.SeciliDeger;
            b.Parametreler["islem"] = s;
        }

        var onizleBtn = UiBuilder.Buton("Önizle", "ikincil", "goz", () => { Islem("onizle"); b.Yenile(); });
        var uygulaBtn = UiBuilder.Buton("Uygula", "ana", "onay", () =>
        {
            // Apply first stores the form like Preview and then reads it back through FiltreOku,
            // so the applied list gets exactly the same normalisation and fallbacks as a preview.
            // If the user cancels the confirmation, the parameters are already updated but the
            // page is not refreshed.
            Islem("onizle");
            BusinessRules.TopluFiltre yf = FiltreOku(app, b);
            List<BusinessRules.TopluSatir> liste = BusinessRules.TopluHesapla(app, yf);
            // Because islem is already "onizle", the refresh shows both this error and the
            // empty-preview card.
            if (liste.Count == 0)
            {
                b.Parametreler["hata"] = "Seçilen filtre ve yöntemle fiyatı değişecek ürün yok.";
                b.Yenile();
                return;
            }
            if (!Ileti.Sor("Fiyatlar güncellensin mi? İşlem geçmişinden geri alınabilir.",
                    "Toplu fiyat güncelleme", "Uygula"))
                return;
            // Builds the history description. For method "yuzde", target "ikisi" and Oran 5, the
            // text is "+%", then the formatted 5, then " alış ve satış"; "marj" adds the ratio
            // only when it is positive.
            string aciklama = yf.Yontem switch
            {
                "kur" => "Kur güncellemesi: USD " + yf.Usd.SayiKisa(4) + ", EUR " + yf.Eur.SayiKisa(4),
                "marj" => "Marja göre fiyatlama" + (yf.Oran > 0 ? " %" + yf.Oran.SayiKisa(4) : ""),
                _ => (yf.Oran >= 0 ? "+" : "") + "%" + yf.Oran.SayiKisa(4) + " " +
                     (yf.Hedef == "alis" ? "alış" : yf.Hedef == "ikisi" ? "alış ve satış" : "satış"),
            };
            // Assigned inside the Dene callback and read only after Dene returns true, by which
            // point the callback has run.
            string no = null!;
            // When Dene returns false, the handler stops here: nothing is announced, no notice is
            // shown and the page stays as it is. The source tag "kur" or "toplu" passed to
            // TopluUygula is what the history query groups and labels by.
            if (!KayitIslemleri.Dene(app, () =>
            {
                no = BusinessRules.TopluUygula(app, liste, yf.Yontem == "kur" ? "kur" : "toplu", aciklama);
                // Only for the rate method are the new USD and EUR rates saved as settings, and
                // this happens inside the same Dene call as the price write.
                if (yf.Yontem == "kur")
                {
                    app.AyarYaz("sektor_usd_kur", yf.Usd.ToString(Inv));
                    app.AyarYaz("sektor_eur_kur", yf.Eur.ToString(Inv));
                }
            })) return;
            // Announces changes to both product and price-history data so that other views showing
            // them can react.
            KayitIslemleri.Duyur("urun");
            KayitIslemleri.Duyur("fiyat_degisim");
            app.Bildir("basari", liste.Count + " ürünün fiyatı güncellendi (" + no + "). " +
                "Fiyatı değişenler raf etiketi kuyruğuna alındı.");
            // Opens the history tab so the new operation appears at the top of the list.
            b.Parametreler.Clear();
            b.Parametreler["sekme"] = "gecmis";
            b.Yenile();
        });

        var filtre = UiBuilder.Form(
            (tedSecim, 6), (katSecim, 6), (markaG, 6), (kurKutu, 6),
            (yontemSecim, 6), (hedefSecim, 6), (oranG, 6), (usdG, 6), (eurG, 6), (adimSecim, 6));
        if (!string.IsNullOrEmpty(hata)) govde.Children.Add(UiBuilder.Uyari(hata));
        govde.Children.Add(UiBuilder.Kart(UiBuilder.Dikey(14, filtre, UiBuilder.Yatay(8, onizleBtn, uygulaBtn)), "Filtre ve yöntem"));

        if (onizleme is not null)
        {
            if (onizleme.Count == 0)
                govde.Children.Add(UiBuilder.Kart(UiBuilder.Bos("Fiyatı değişecek ürün bulunamadı.", "filtre")));
            else
            {
                // The total covers all rows, not just the ones shown. Per the stat's hint, Etki is
                // the sale price difference times current stock, and a total of 0 or more is
                // coloured green.
                decimal toplam = onizleme.Sum(s => s.Etki);
                var ozet = UiBuilder.Izgara(
                    [
                        UiBuilder.Istatistik("Değişecek ürün", onizleme.Count.ToString(Inv), "kutu", "mavi"),
                        UiBuilder.Istatistik("Raf stoku değer etkisi",
                            toplam.ParaBicim("₺"), "grafik", toplam >= 0 ? "yesil" : "kirmizi",
                            "Satış fiyatı farkı × mevcut stok")]);
                ozet.Margin = new Thickness(14, 12, 14, 12);
                // The table shows at most 300 rows, while the count and the total above it include
                // every row.
                var tablo = UiBuilder.Tablo(
                    [
                        new TabloSutunu("Ürün", false, "3*"),
                        new TabloSutunu("Eski satış", true), new TabloSutunu("Yeni satış", true),
                        new TabloSutunu("Değişim"),
                        new TabloSutunu("Eski net alış", true), new TabloSutunu("Yeni net alış", true),
                        new TabloSutunu("Stok", true), new TabloSutunu("Etki", true)],
                    onizleme.Take(300).Select(s => (object?[])
                    [
                        s.Urun.Metin("kod") + " " + s.Urun.Metin("ad"),
                        s.EskiSatis.ParaBicim("₺"), NpArayuz.Kalin(s.YeniSatis.ParaBicim("₺")),
                        UiBuilder.Rozet((s.FarkYuzde >= 0 ? "+" : "") + s.FarkYuzde.SayiKisa(1) + "%",
                            Math.Abs(s.FarkYuzde) > 20 ? "kirmizi" : "mavi"),
                        s.EskiAlis.ParaBicim("₺"), s.YeniAlis.ParaBicim("₺"),
                        s.Urun["mevcut_stok"].SayiKisa(3), s.Etki.ParaBicim("₺"),
                    ]).ToList());
                govde.Children.Add(UiBuilder.Kart(UiBuilder.Dikey(0, ozet, tablo), "Önce / sonra"));
            }
        }
        return new SayfaIcerigi(govde) { Aksiyonlar = { aksiyon } };
    }

    static UIElement Gecmis(Uygulama app, SayfaBaglami b)
    {
        // Groups price-history rows into one line per operation number and source. adet counts
        // rows, geri sums the undone flags, and the 40 operations with the latest first timestamp
        // are listed. Undo operations appear as their own "geri_alma" groups.
        var kayitlar = app.Db.Satirlar(
            "SELECT `islem_no`, `kaynak`, MIN(`tarih`) AS ilk, COUNT(*) AS adet, " +
            "SUM(`geri_alindi`) AS geri, MAX(`aciklama`) AS aciklama FROM `fiyat_degisim` " +
            "WHERE `islem_no` IS NOT NULL AND `kaynak` IN ('toplu', 'kur', 'aktarim', 'geri_alma') " +
            "GROUP BY `islem_no`, `kaynak` ORDER BY MIN(`tarih`) DESC LIMIT 40");
        var kaynak = new Dictionary<string, string>
        {
            ["toplu"] = "Toplu güncelleme", ["kur"] = "Kur", ["aktarim"] = "Fiyat listesi", ["geri_alma"] = "Geri alma",
        };
        var veri = kayitlar.Select(k =>
        {
            // Rows not yet undone. For example, adet 12 and geri 12 give 0, which shows the "Geri
            // alındı" badge instead of a button.
            long geriye = k.Tam("adet") - k.Tam("geri");
            string no = k.Metin("islem_no");
            object? aksiyon = null;
            // Undo operations get no button even when rows remain, so they end with an empty
            // action cell.
            if (k.Metin("kaynak") != "geri_alma" && geriye > 0)
                aksiyon = UiBuilder.Buton("Geri al", "tehlike", "geri", () =>
                {
                    if (!Ileti.Sor("Bu işlemdeki fiyatlar önceki değerlerine döndürülsün mü?", "Geri al", "Geri al"))
                        return;
                    // Only Hata exceptions are turned into an error notice; others propagate.
                    // Yenile runs after both success and a reported Hata.
                    try
                    {
                        int n = BusinessRules.GeriAl(app, no);
                        KayitIslemleri.Duyur("urun");
                        KayitIslemleri.Duyur("fiyat_degisim");
                        app.Bildir("basari", no + " geri alındı: " + n + " ürünün fiyatı önceki değerine döndü (" +
                                             "etiketleri kuyruğa alındı).");
                    }
                    catch (Hata dh) { app.Bildir("hata", dh.Message); }
                    b.Yenile();
                });
            else if (geriye <= 0)
                aksiyon = UiBuilder.Rozet("Geri alındı", "gri");
            return new object?[]
            {
                UiBuilder.Baglanti(no, () => Gezgin.Liste("fiyat_degisim", new { ara = no })), k["ilk"].TarihSaatBicim(),
                UiBuilder.Rozet(kaynak.GetValueOrDefault(k.Metin("kaynak"), k.Metin("kaynak")), "mavi"), k.Metin("aciklama"),
                k.Tam("adet").ToString(Inv), aksiyon,
            };
        }).ToList();
        var tablo = UiBuilder.Tablo(
            [
                new TabloSutunu("İşlem no"), new TabloSutunu("Zaman"), new TabloSutunu("Kaynak"),
                new TabloSutunu("Açıklama", false, "3*"), new TabloSutunu("Ürün", true), new TabloSutunu("")],
            veri, bosMesaji: "Henüz toplu fiyat işlemi yapılmadı.");
        return UiBuilder.Dikey(16, UiBuilder.Kart(tablo, "Son toplu işlemler"),
            UiBuilder.Ipucu("Geri alma, işlemden önceki alış liste fiyatını, iskontoları, net alışı ve satış fiyatını " +
                     "geri yazar; ağırlıklı ortalama maliyet değişmez. Tek tek değişiklikler için Fiyat geçmişi listesine bakın."));
    }
}
