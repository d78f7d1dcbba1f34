/*
 * Builds the quick-sale counter page and the page that turns a quote into a sale, both rendered
 * from the page context's string parameters. Each render reads those parameters, falling back to
 * defaults for unknown choices, and builds the controls from them. Every button writes the current
 * control values back into the parameters and asks for a re-render, so the parameters are the only
 * state that survives between renders. The counter previews a basket only when the "islem"
 * parameter is "hesapla". Saving parses the basket text, stores the sale and opens its record; on
 * a validation error it re-renders with an "hata" message instead.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CY.Arayuz;
using CY.Veri;

namespace NalburiyePro;

/// <summary>
/// Hızlı satış tezgahı: barkod/stok kodu okutmaya odaklıdır.
/// Sepet metin biçimindedir (bkz. BusinessRules.SepetCoz); teklifler de
/// bu sayfadan satışa dönüştürülür.
/// </summary>
public static class HizliSatisSayfasi
{
    /// <summary>Yalnızca liste üstü kimlikler kabul edilir; bozuk parametre sayfayı patlatmaz.</summary>
    private static string SecimDeger(string? deger, IEnumerable<string> izinli, string varsayilan)
        => izinli.Contains(BusinessRules.Metin(deger)) ? BusinessRules.Metin(deger) : varsayilan;

    /// <summary>
    /// Delivery choices shared by both pages; the keys "hemen" and "sevk" are the only values
    /// SecimDeger accepts for "teslim_sekli".
    /// </summary>
    private static readonly KeyValuePair<string, string>[] TeslimSekilleri =
    [
        new("hemen", "Tezgahtan teslim"), new("sevk", "Sevkiyatla / emanet"),
    ];

    /// <summary>
    /// Invariant culture kept for number formatting that must not follow the user's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Sıfırı boş metin olarak gösterir.</summary>
    private static string SayiMetni(decimal x) => x == 0 ? string.Empty : TextFormat.SayiKisa(x, 2);

    /// <summary>
    /// Entry point that picks the page: a positive record id together with "v" equal to "teklif"
    /// opens the quote conversion, and anything else opens the counter. A "teklif" view without a
    /// positive id also falls through to the counter.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Teklif dönüşümü tezgah durumundan bağımsızdır.
        if (BusinessRules.Metin(b.Al("v", null)) == "teklif"
            && b.Id is { } teklifId && teklifId > 0)
            return TeklifDonustur(app, b, teklifId);
        // The counter is the default, so missing or unknown parameters still give a working page.
        return Tezgah(app, b);
    }

    /// <summary>Teklifi fiyatlarıyla satışa çevirir; teklif "Satışa dönüştü" olur.</summary>
    private static object TeklifDonustur(Uygulama app, SayfaBaglami b, long teklifId)
    {
        // The quote is looked up by the id from the page context; a missing record shows an empty
        // card instead of throwing.
        Kayit? teklif = app.Bul("teklif", teklifId);
        if (teklif is null) return UiBuilder.Kart(UiBuilder.Bos("Teklif bulunamadı."));

        // Parametreden gelen her seçim izinli bir değere indirilir.
        string tur = SecimDeger(b.Al("tur"), ["perakende_fis", "toptan_fatura"], "toptan_fatura");
        // Payment type must be one of the keys in BusinessRules.Odemeler, otherwise "veresiye" is
        // used.
        string odeme = SecimDeger(b.Al("odeme_tipi"), BusinessRules.Odemeler.Select(x => x.Key), "veresiye");
        // Split cash and card amounts are only used when the payment type is mixed, but they are
        // read every time so that a re-render after an error keeps what was typed.
        decimal nakit = BusinessRules.Sayi(b.Al("nakit_tutar"));
        decimal kart = BusinessRules.Sayi(b.Al("kart_tutar"));
        // Default delivery follows the quote: a quote with a site id ships ("sevk"), one without
        // is handed over at the counter ("hemen").
        string teslim = SecimDeger(b.Al("teslim_sekli"), ["hemen", "sevk"],
            !teklif.Bos("santiye_id") ? "sevk" : "hemen");
        // Only the exact string "1" counts as risk approval; any other value, including null,
        // means unchecked.
        bool risk = b.Al("risk_onayi") == "1";
        // Error text left by a failed conversion attempt on the previous render.
        string? hata = b.Al("hata");

        // Anahtar teklif satır kimliğidir.
        var idisKutulari = new Dictionary<long, MetinAlani>();
        // Builds one table row per quote line: name, quantity with unit, unit price, discount
        // percent, bold amount and an optional label-number box.
        var kalemler = app.Kalemler("teklif", teklifId)
            .Select(k =>
            {
                // Product is looked up per line; if it is missing, the name cell is empty and no
                // label box is made.
                Kayit? urun = app.Bul("urun", k.Tam("urun_id"));
                object? idisSutun = null;
                // Only products with "idis_kapsaminda" set get a label-number box, prefilled from
                // the "idis_<line id>" parameter so that typed values survive a re-render.
                if (urun is not null && !urun.Bos("idis_kapsaminda"))
                {
                    MetinAlani idisKutu = UiBuilder.Metin(null, b.Al("idis_" + k.Id),
                        "İDİS etiket no");
                    idisKutu.Width = 150;
                    // Boxes are collected by quote line id; the confirm button later reads them
                    // back from this dictionary under the same ids.
                    idisKutulari[k.Id] = idisKutu;
                    idisSutun = idisKutu;
                }
                return new object?[]
                {
                    urun?.Metin("ad") ?? string.Empty,
                    TextFormat.SayiKisa(k["miktar"], 3) + " " + BusinessRules.BirimAdi(k.MetinVeyaNull("birim")),
                    TextFormat.ParaBicim(k["birim_fiyat"]),
                    TextFormat.SayiKisa(k["iskonto_yuzde"], 4),
                    NpArayuz.Kalin(TextFormat.ParaBicim(k["tutar"])),
                    idisSutun,
                };
            })
            .ToList();

        Yigin panel = UiBuilder.Dikey(16);
        // An error from the previous attempt is shown above everything else.
        if (!string.IsNullOrEmpty(hata)) panel.Children.Add(UiBuilder.Uyari(hata, "hata"));
        // The risk panel appears only when the quote has a customer.
        if (!teklif.Bos("cari_id"))
        {
            // For credit sales the quote's grand total is passed as the amount being added, so the
            // check covers the balance after the sale; for any other payment 0 is passed and only
            // the current balance is judged.
            BusinessRules.RiskDurumu r = BusinessRules.RiskDurumuHesapla(app, teklif.Tam("cari_id"),
                odeme == "veresiye" ? teklif.Ondalik("genel_toplam") : 0m);
            panel.Children.Add(UiBuilder.Uyari(
                "Cari bakiyesi " + TextFormat.ParaBicim(r.Bakiye)
                + (r.Limit > 0 ? ", risk limiti " + TextFormat.ParaBicim(r.Limit) : ", risk limiti yok")
                + ". " + (r.Asim ? r.Mesaj : "Veresiye satış limit içinde."),
                r.Asim ? "uyari" : "bilgi"));
        }

        // The footer row lines up with the six columns and puts the quote's grand total under the
        // amount column.
        TabloGorunumu tablo = UiBuilder.Tablo(
            [
                new TabloSutunu("Ürün", false, "3*"),
                new TabloSutunu("Miktar", true),
                new TabloSutunu("Birim fiyat", true),
                new TabloSutunu("İsk. %", true),
                new TabloSutunu("Tutar", true),
                new TabloSutunu("İDİS", false),
            ],
            kalemler, [null, null, null, "Genel toplam", TextFormat.ParaBicim(teklif["genel_toplam"]), null]);
        // Card title is the quote number, followed by the customer's display name when there is
        // one.
        panel.Children.Add(UiBuilder.Kart(tablo, teklif.Metin("teklif_no") + " · "
            + (teklif.Bos("cari_id") ? "" : app.GorunumAdi("cari", teklif.Tam("cari_id")))));

        // Only the two sale types are offered here; returns can be chosen on the counter page but
        // not when converting a quote.
        SecimAlani turSecim = UiBuilder.Secim("Belge türü",
        [
            new KeyValuePair<string, string>("toptan_fatura", "Toptan / faturalı"),
            new KeyValuePair<string, string>("perakende_fis", "Perakende fiş"),
        ], tur);
        SecimAlani odemeSecim = UiBuilder.Secim("Ödeme", BusinessRules.Odemeler, odeme);
        MetinAlani nakitG = UiBuilder.Metin("Nakit (karma ödemede)", SayiMetni(nakit));
        MetinAlani kartG = UiBuilder.Metin("Kart (karma ödemede)", SayiMetni(kart));
        SecimAlani teslimSecim = UiBuilder.Secim("Teslim", TeslimSekilleri, teslim);
        // The risk-approval box exists only for managers; for other users the approval sent with
        // the sale is always 0.
        OnayAlani? riskKutu = BusinessRules.Yonetici(app) ? UiBuilder.OnayKutusu("Risk onayı (yönetici)", risk) : null;

        FormIzgarasi form = UiBuilder.Form(
            (turSecim, AlanGenisligi.yarim), (odemeSecim, AlanGenisligi.yarim),
            (nakitG, AlanGenisligi.yarim), (kartG, AlanGenisligi.yarim),
            (teslimSecim, AlanGenisligi.yarim));
        Yigin secenekler = UiBuilder.Dikey(12, form);
        if (riskKutu is not null) secenekler.Children.Add(riskKutu);
        // The confirm handler runs in two steps: it saves the choices into the parameters, then
        // builds the sale header and calls the conversion.
        Button onayla = UiBuilder.Buton("Satışa dönüştür", "ana", "sepet", () =>
        {
            // Seçimler parametrelere yazılır; hata olursa sayfa aynı değerlerle yeniden kurulur.
            b.Parametreler["tur"] = turSecim.SeciliDeger;
            // Each raw control value is stored so that Yenile after an error rebuilds the form
            // exactly as the user left it.
            b.Parametreler["odeme_tipi"] = odemeSecim.SeciliDeger;
            b.Parametreler["nakit_tutar"] = nakitG.Deger;
            b.Parametreler["kart_tutar"] = kartG.Deger;
            b.Parametreler["teslim_sekli"] = teslimSecim.SeciliDeger;
            // Storing null when unchecked makes the next render read the box as unchecked, because
            // only "1" counts.
            b.Parametreler["risk_onayi"] = (riskKutu?.Deger ?? false) ? "1" : null;
            // Label numbers are stored under the same "idis_<line id>" keys that the row builder
            // reads them from.
            foreach (var (idisKalemId, idisKutu) in idisKutulari)
                b.Parametreler["idis_" + idisKalemId] = idisKutu.Deger;

            // Satışa görünüm: seçimler izinli değerlere indirilir.
            Kayit ust = new()
            {
                ["tur"] = SecimDeger(turSecim.SeciliDeger, ["perakende_fis", "toptan_fatura"], "toptan_fatura"),
                ["odeme_tipi"] = SecimDeger(odemeSecim.SeciliDeger, BusinessRules.Odemeler.Select(x => x.Key), "veresiye"),
                ["nakit_tutar"] = BusinessRules.Sayi(nakitG.Deger),
                ["kart_tutar"] = BusinessRules.Sayi(kartG.Deger),
                ["teslim_sekli"] = SecimDeger(teslimSecim.SeciliDeger, ["hemen", "sevk"], teslim),
                ["risk_onayi"] = (riskKutu?.Deger ?? false) ? 1 : 0,
            };
            // Conversion needs the header choices, filtered again through SecimDeger, plus label
            // numbers keyed by quote line id.
            try
            {
                long satisId = BusinessRules.TekliftenSatis(app, teklifId, ust,
                    idisKutulari.ToDictionary(x => x.Key, x => x.Value.Deger));
                // Both sale and quote lists are notified, since the conversion creates a sale and
                // changes the quote's status.
                KayitIslemleri.Duyur("satis");
                KayitIslemleri.Duyur("teklif");
                app.Bildir("basari", teklif.Metin("teklif_no") + " satışa dönüştürüldü.");
                // On success the user goes straight to the new sale record; the parameters are
                // left as they are, because this page is not rebuilt.
                Gezgin.Ac("satis", satisId);
            }
            catch (DogrulamaHatasi ex)
            {
                // A validation failure may carry several field messages; they are joined with
                // spaces into a single error line.
                b.Parametreler["hata"] = string.Join(" ", ex.Hatalar.Values);
                // Yenile rebuilds this page from the parameters just written, so the error shows
                // up with every choice kept.
                b.Yenile();
            }
            catch (Hata ex)
            {
                // Other business errors show their own message in the same way.
                b.Parametreler["hata"] = ex.Message;
                b.Yenile();
            }
        });
        // Left alignment keeps the button from stretching across the card.
        onayla.HorizontalAlignment = HorizontalAlignment.Left;
        secenekler.Children.Add(onayla);
        panel.Children.Add(UiBuilder.Kart(secenekler, "Satış bilgileri"));

        // The header action goes back to the source quote without converting it.
        return new SayfaIcerigi(panel, "Teklifi satışa dönüştür")
        {
            AltBaslik = "Teklifteki fiyatlarla satış oluşturulur; teklif \"Satışa dönüştü\" olur.",
            Aksiyonlar = { UiBuilder.Buton("Teklife dön", "hayalet", "geri",
                () => Gezgin.Ac("teklif", teklifId)) },
        };
    }

    // -----------------------------------------------------------------
    // Tezgah sayfası
    // -----------------------------------------------------------------

    /// <summary>Sayfa durumu — parametre sözleşmesi (bkz. Tezgah).</summary>
    private sealed record TezgahDurumu(
        long? CariId, long? SantiyeId, string Tur, string OdemeTipi,
        decimal Nakit, decimal Kart, decimal Iskonto, string Teslim,
        bool RiskOnayi, string? Notlar);

    /// <summary>Sayfa durumunu parametrelerden okur; bozuk değer varsayılana düşer.</summary>
    private static TezgahDurumu DurumOku(SayfaBaglami b) => new(
        Cevir.SayisalMi(b.Al("cari_id")) && Cevir.Tam(b.Al("cari_id")) > 0 ? Cevir.Tam(b.Al("cari_id")) : null,
        Cevir.SayisalMi(b.Al("santiye_id")) && Cevir.Tam(b.Al("santiye_id")) > 0 ? Cevir.Tam(b.Al("santiye_id")) : null,
        SecimDeger(b.Al("tur"), ["perakende_fis", "toptan_fatura", "iade"], "perakende_fis"),
        SecimDeger(b.Al("odeme_tipi"), BusinessRules.Odemeler.Select(x => x.Key), "nakit"),
        BusinessRules.Sayi(b.Al("nakit_tutar")), BusinessRules.Sayi(b.Al("kart_tutar")), BusinessRules.Sayi(b.Al("iskonto_tutari")),
        SecimDeger(b.Al("teslim_sekli"), ["hemen", "sevk"], "hemen"),
        b.Al("risk_onayi") == "1",
        BusinessRules.Metin(b.Al("notlar")).Length > 0 ? BusinessRules.Metin(b.Al("notlar")) : null);

    /// <summary>Satış formunu sepet/hesap olmadan kurar — yalnızca üst form alanları.</summary>
    private static Kayit UstKayit(TezgahDurumu f) => new()
    {
        ["cari_id"] = f.CariId,
        ["santiye_id"] = f.SantiyeId,
        ["tur"] = f.Tur,
        ["odeme_tipi"] = f.OdemeTipi,
        ["nakit_tutar"] = f.Nakit,
        ["kart_tutar"] = f.Kart,
        ["iskonto_tutari"] = f.Iskonto,
        ["teslim_sekli"] = f.Teslim,
        ["risk_onayi"] = f.RiskOnayi ? 1 : 0,
        ["notlar"] = f.Notlar,
    };

    /// <summary>
    /// Builds the counter page. State comes from the parameters, and the local functions at the end
    /// turn control values back into parameters before every refresh.
    /// </summary>
    private static object Tezgah(Uygulama app, SayfaBaglami b)
    {
        // Header state is parsed once; bad ids become null and unknown choices fall back to their
        // defaults.
        TezgahDurumu f = DurumOku(b);
        // A missing basket is treated as empty text so the trim check below never sees null.
        string sepet = b.Al("sepet") ?? string.Empty;
        string ara = BusinessRules.Metin(b.Al("ara"));
        string? islem = BusinessRules.Metin(b.Al("islem"));
        // An error passed in from a failed save has priority: the ??= below never replaces it with
        // a parse or calculation message.
        string? hata = b.Al("hata");

        // Hesap yalnızca "hesapla" işlemiyle yapılır; geri/ileri gezinme satış kaydetmez.
        BusinessRules.BelgeHesabi? hesap = null;
        // Whitespace-only basket text counts as empty.
        if (islem == "hesapla" && sepet.Trim().Length > 0)
        {
            // Each basket line is parsed into items; any parse error blocks the calculation and is
            // shown instead of a preview.
            BusinessRules.Sepet coz = BusinessRules.SepetCoz(app, sepet);
            if (coz.Hatalar.Count > 0) hata ??= string.Join(" ", coz.Hatalar);
            else if (coz.Kalemler.Count > 0)
            {
                // Prices and totals come from the header built by UstKayit, so customer, type and
                // discount all affect the preview; a business error here leaves hesap null and
                // shows the message.
                try { hesap = BusinessRules.BelgeKalemleri(app, "satis", UstKayit(f), coz.Kalemler, false); }
                catch (Hata ex) { hata ??= ex.Message; }
            }
        }
        else if (islem == "hesapla" && hata is null)
            hata = "Sepet boş: barkod okutun ya da stok kodu yazın.";

        // The customer's price group drives both the preview title and the prices in search
        // results; with no group the label is "Perakende".
        Kayit? grup = BusinessRules.Grup(app, f.CariId);
        string grupAdi = grup?.Metin("ad") ?? "Perakende";

        Yigin panel = UiBuilder.Dikey(16);
        if (!string.IsNullOrEmpty(hata)) panel.Children.Add(UiBuilder.Uyari(hata, "hata"));
        // The preview card appears only after a successful calculation.
        if (hesap is not null) panel.Children.Add(SepetOnizleme(app, f, hesap, grupAdi));

        // The placeholder shows sample lines in the formats the hint text below explains.
        MetinAlani sepetKutu = UiBuilder.UzunMetin("Barkod / stok kodu — her okutma bir satır", sepet,
            "8690000600601\n3*STK-00012\nSTK-00006*12,5\n2*STK-00010@koli");
        sepetKutu.Kutu.MinHeight = 230;
        // A monospaced font keeps the scanned codes and quantities lined up.
        sepetKutu.Kutu.FontFamily = new FontFamily("Consolas");

        VarlikTanim varlik = app.Varlik("satis");
        // Customer and site inputs reuse the field definitions of the "satis" entity so they
        // behave like those on the sale form.
        AlanKontrolu cari = UiBuilder.AlanGirdisi(app, varlik.Alan("cari_id"), f.CariId);
        AlanKontrolu santiye = UiBuilder.AlanGirdisi(app, varlik.Alan("santiye_id"), f.SantiyeId);
        SecimAlani turSecim = UiBuilder.Secim("Belge türü",
        [
            new KeyValuePair<string, string>("perakende_fis", "Perakende fiş"),
            new KeyValuePair<string, string>("toptan_fatura", "Toptan / faturalı"),
            new KeyValuePair<string, string>("iade", "İade"),
        ], f.Tur);
        SecimAlani odemeSecim = UiBuilder.Secim("Ödeme", BusinessRules.Odemeler, f.OdemeTipi);
        MetinAlani nakitG = UiBuilder.Metin("Nakit (karma)", SayiMetni(f.Nakit));
        MetinAlani kartG = UiBuilder.Metin("Kart (karma)", SayiMetni(f.Kart));
        MetinAlani iskG = UiBuilder.Metin("Alt iskonto (₺)", SayiMetni(f.Iskonto));
        SecimAlani teslimSecim = UiBuilder.Secim("Teslim", TeslimSekilleri, f.Teslim);
        OnayAlani? riskKutu = BusinessRules.Yonetici(app)
            ? UiBuilder.OnayKutusu("Risk onayı (yönetici)", f.RiskOnayi) : null;
        MetinAlani notG = UiBuilder.Metin("Not", f.Notlar);

        MetinAlani araKutu = UiBuilder.Metin(null, ara, "Ürün ara: ad, ölçü, marka, barkod (F2)");
        araKutu.MinWidth = 320;

        // Buttons and keys call the local functions declared after the return; as local functions
        // they can use controls declared anywhere in this method.
        Button hesapDugme = UiBuilder.Buton("Hesapla (F8)", "ikincil", "hesap", Calculate);
        Button kaydetDugme = UiBuilder.Buton("Satışı kaydet (F9)", "ana", "kaydet", SaveSale);
        Button aramaDugme = UiBuilder.Buton("Ara", "hayalet", "ara", Search);

        // Enter in the search box runs a search instead of inserting text or triggering anything
        // else.
        araKutu.Kutu.KeyDown += OnSearchKeyDown;

        FormIzgarasi form = UiBuilder.Form(
            (cari.Girdi, AlanGenisligi.tam), (santiye.Girdi, AlanGenisligi.tam),
            (turSecim, AlanGenisligi.yarim), (odemeSecim, AlanGenisligi.yarim),
            (nakitG, AlanGenisligi.yarim), (kartG, AlanGenisligi.yarim),
            (iskG, AlanGenisligi.yarim), (teslimSecim, AlanGenisligi.yarim),
            (notG, AlanGenisligi.tam));

        Yigin ayarlar = UiBuilder.Dikey(10, form);
        if (riskKutu is not null) ayarlar.Children.Add(riskKutu);
        ayarlar.Children.Add(UiBuilder.Yatay(8, hesapDugme, kaydetDugme));

        Yigin sol = UiBuilder.Dikey(8, sepetKutu, UiBuilder.Ipucu("Biçim: miktar*kod ya da kod*miktar · birim için @koli, @paket, @top · kesimli üründe miktar metredir (*12,5) · İDİS demirinde #ETİKETNO. Koli/paket barkodu okutulursa birim kendiliğinden gelir."));

        // Three columns: basket on the left, an 18-pixel gap, and the settings on the right, which
        // are slightly wider.
        Grid izgara = new();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 260 });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star), MinWidth = 320 });
        // İki sütun da üste hizalanır; biri diğerinin boyuna gerilmez.
        sol.VerticalAlignment = VerticalAlignment.Top;
        ayarlar.VerticalAlignment = VerticalAlignment.Top;
        // The basket panel is given no column, so it sits in column 0, the grid's default.
        izgara.Children.Add(sol);
        // Settings go into column 2, so column 1 stays as the empty gap.
        Grid.SetColumn(ayarlar, 2);
        izgara.Children.Add(ayarlar);

        Yigin aramaSatiri = UiBuilder.Yatay(8, araKutu, aramaDugme);
        Yigin govde = UiBuilder.Dikey(14, izgara, UiBuilder.Ayrac(4, 4), aramaSatiri);
        // Function keys are handled on the whole body, so F8, F9 and F2 work wherever the focus is
        // inside the card.
        govde.KeyDown += OnPageKeyDown;

        panel.Children.Add(UiBuilder.Kart(govde, "Tezgah"));

        // Ürün arama sonuçları
        if (ara.Length > 0) panel.Children.Add(AramaSonuclari(app, ara, grup, grupAdi, sepetKutu, Calculate));

        // Bugün özeti
        List<Kayit> bugun = app.Listele("satis",
            new Kosul { ["tarih >="] = TextFormat.Bugun() + " 00:00:00", ["tur !="] = "iade" },
            "tarih DESC", 500);
        // Summary button shows the receipt count and the sum of grand totals, and opens the sale
        // list.
        Button ozet = UiBuilder.Buton(
            "Bugün: " + bugun.Count + " fiş · " + TextFormat.ParaBicim(bugun.Sum(s => s.Ondalik("genel_toplam"))),
            "hayalet", "liste", () => Gezgin.Liste("satis"));

        // Nothing after this return runs during rendering; the local functions below run only from
        // the button and key handlers.
        return new SayfaIcerigi(panel) { Aksiyonlar = { ozet } };

        // Rewrites the parameters from the controls. It clears them first, so a stale "hata" or
        // "islem" disappears unless yeniIslem puts "islem" back.
        void CollectForm(string? yeniIslem)
        {
            b.Parametreler.Clear();
            b.Parametreler["sepet"] = sepetKutu.Deger;
            // Customer and site values are stored as text; DurumOku later accepts them only if
            // they are numeric and positive.
            b.Parametreler["cari_id"] = Cevir.Metin(cari.Deger);
            b.Parametreler["santiye_id"] = Cevir.Metin(santiye.Deger);
            b.Parametreler["tur"] = turSecim.SeciliDeger;
            b.Parametreler["odeme_tipi"] = odemeSecim.SeciliDeger;
            b.Parametreler["nakit_tutar"] = nakitG.Deger;
            b.Parametreler["kart_tutar"] = kartG.Deger;
            b.Parametreler["iskonto_tutari"] = iskG.Deger;
            b.Parametreler["teslim_sekli"] = teslimSecim.SeciliDeger;
            b.Parametreler["risk_onayi"] = (riskKutu?.Deger ?? false) ? "1" : null;
            b.Parametreler["notlar"] = notG.Deger;
            b.Parametreler["ara"] = araKutu.Deger;
            // Without yeniIslem no "islem" key is written, so the next render shows no preview.
            if (yeniIslem is not null) b.Parametreler["islem"] = yeniIslem;
        }

        // Recalculates by marking the next render as "hesapla"; the preview itself is built during
        // that render, not here.
        void Calculate()
        {
            CollectForm("hesapla");
            b.Yenile();
        }

        void Search()
        {
            // A search keeps an existing preview by carrying "hesapla" forward only if one was
            // already computed; otherwise the results appear without a preview.
            CollectForm(hesap is not null ? "hesapla" : null);
            b.Yenile();
        }

        void OnSearchKeyDown(object? _, KeyEventArgs e)
        {
            // Other keys pass through so that typing still works normally.
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            Search();
        }

        void OnPageKeyDown(object? _, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // F8 calculates, F9 saves and F2 moves focus to the search box; marking them
                // handled stops them from reaching other controls.
                case Key.F8:
                    e.Handled = true;
                    Calculate();
                    break;
                case Key.F9:
                    e.Handled = true;
                    SaveSale();
                    break;
                case Key.F2:
                    e.Handled = true;
                    araKutu.Odaklan();
                    break;
            }
        }

        // Saves directly from the basket text. It first collects the form with "hesapla", so any
        // early return or error re-renders with the preview and error shown.
        void SaveSale()
        {
            CollectForm("hesapla");
            string ham = sepetKutu.Deger;
            // An empty basket just refreshes; because "islem" is "hesapla", the render shows the
            // empty-basket hint.
            if (ham.Trim().Length == 0) { b.Yenile(); return; }
            BusinessRules.Sepet coz = BusinessRules.SepetCoz(app, ham);
            // Parse errors are not saved; the refresh parses the same text again during the
            // calculation step and shows those errors.
            if (coz.Hatalar.Count > 0) { b.Yenile(); return; }
            // State is read again from the parameters just collected, so the saved header matches
            // the controls and not the values from when the page was built.
            TezgahDurumu guncel = DurumOku(b);

            try
            {
                Kayit satisForm = UstKayit(guncel);
                // The sale time is set to now at save time; it is not a form field.
                satisForm["tarih"] = TextFormat.Simdi();
                // The header and the parsed items are stored together; the stored record is then
                // reloaded to read the number and totals worked out on save.
                long id = app.Kaydet("satis", satisForm, null, coz.Kalemler);
                Kayit s = app.Bul("satis", id)!;
                KayitIslemleri.Duyur("satis");
                // The notice shows the document number and total, and adds the credit portion only
                // when it is above zero.
                app.Bildir("basari", s.Metin("belge_no") + " kaydedildi: "
                    + TextFormat.ParaBicim(s["genel_toplam"])
                    + (s.Ondalik("veresiye_tutar") > 0 ? " (veresiye " + TextFormat.ParaBicim(s["veresiye_tutar"]) + ")" : "") + ".");
                // Parameters are cleared before leaving, so a later return to the counter starts
                // with an empty basket and default header.
                b.Parametreler.Clear();
                Gezgin.Ac("satis", id);
            }
            catch (DogrulamaHatasi ex)
            { b.Parametreler["hata"] = string.Join(" ", ex.Hatalar.Values); b.Yenile(); }
            catch (Hata ex)
            { b.Parametreler["hata"] = ex.Message; b.Yenile(); }
        }
    }

    /// <summary>Okutulan sepetin çözülmüş hali: satırlar, ödeme dökümü ve uyarılar.</summary>
    private static UIElement SepetOnizleme(Uygulama app, TezgahDurumu f, BusinessRules.BelgeHesabi hesap, string grupAdi)
    {
        // One row per computed line: code and name, entered unit and quantity, quantity taken from
        // stock in the main unit, price, discount, amount and notes.
        var satirlar = hesap.Satirlar.Select(s =>
        {
            Kayit u = s.Urun;
            var notlar = new List<string>();
            // Cut-to-length products may get a cutting note based on the quantity in the main
            // unit.
            if (!u.Bos("kesimli_satis"))
            {
                string? kesimNot = BusinessRules.KesimNotu(u, s.AnaBirimMiktar);
                if (kesimNot is not null) notlar.Add(kesimNot);
            }
            // The stock check compares main-unit quantities and is skipped for returns, since a
            // return adds stock back.
            if (f.Tur != "iade" && u.Ondalik("mevcut_stok") < s.AnaBirimMiktar)
                notlar.Add("Stok yetersiz (" + TextFormat.SayiKisa(u["mevcut_stok"], 3) + " " + BusinessRules.BirimAdi(u.Metin("ana_birim")) + ")");
            // Label-tracked products show their label number, or a reminder to add one with #, the
            // marker the hint text describes.
            if (!u.Bos("idis_kapsaminda"))
                notlar.Add(!string.IsNullOrEmpty(s.IdisEtiketNo) ? "İDİS: " + s.IdisEtiketNo : "İDİS etiket no gerekli (satıra #ETIKET ekleyin)");
            // The note cell stays empty when there is nothing to report.
            TextBlock? not = notlar.Count > 0
                ? UiBuilder.Yazi(string.Join(" · ", notlar), true, 11.5, false, true) : null;
            return new object?[]
            {
                u.Metin("kod") + " " + u.Metin("ad"),
                BusinessRules.BirimAdi(s.Birim),
                TextFormat.SayiKisa(s.Miktar, 3),
                TextFormat.SayiKisa(s.AnaBirimMiktar, 3) + " " + BusinessRules.BirimAdi(u.Metin("ana_birim")),
                TextFormat.ParaBicim(s.BirimFiyat),
                TextFormat.SayiKisa(s.IskontoYuzde, 4),
                NpArayuz.Kalin(TextFormat.ParaBicim(s.Tutar)),
                not,
            };
        }).ToList();

        // Ödeme dökümü tezgahta doğrudan görünür.
        decimal genel = Math.Max(0m, BusinessRules.Yuvarla(hesap.Ara - f.Iskonto, 2));
        // Payment split: cash and card take the whole total, credit takes nothing up front, and
        // mixed takes typed cash first and then card capped at what is left. Example: total 950
        // with cash 200 and card 300 gives credit 450; with cash 600 and card 500, card is capped
        // at 350 and credit is 0.
        decimal nakit = f.OdemeTipi == "nakit" ? genel
            : f.OdemeTipi == "karma" ? Math.Min(genel, f.Nakit) : 0m;
        decimal kart = f.OdemeTipi == "kart" ? genel
            : f.OdemeTipi == "karma" ? Math.Min(genel - nakit, f.Kart) : 0m;
        // Whatever cash and card do not cover becomes credit, never negative and rounded to two
        // decimals.
        decimal veresiye = BusinessRules.Yuvarla(Math.Max(0m, genel - nakit - kart), 2);

        Yigin icerik = UiBuilder.Dikey(12);
        // Tax is scaled by the share of the subtotal left after the footer discount: tax 180 on a
        // subtotal of 1000 with total 950 shows 171. A zero subtotal or total shows 0.
        icerik.Children.Add(UiBuilder.DengeliIzgara(
        [
            UiBuilder.Istatistik("Genel toplam", TextFormat.ParaBicim(genel), "fis", "ana",
                "KDV " + TextFormat.ParaBicim(genel > 0 && hesap.Ara > 0
                    ? hesap.Kdv * genel / hesap.Ara : 0m)),
            UiBuilder.Istatistik("Nakit", TextFormat.ParaBicim(nakit), "para", "yesil"),
            UiBuilder.Istatistik("Kart", TextFormat.ParaBicim(kart), "kart", "mavi"),
            UiBuilder.Istatistik("Veresiye", TextFormat.ParaBicim(veresiye), "cuzdan",
                veresiye > 0 ? "turuncu" : "gri"),
        ], 4, 16, 200));

        // Satış sonrası cari risk durumu: veresiye tutarı riske eklenir.
        if (f.CariId is { } cariId && cariId > 0 && f.Tur != "iade")
        {
            // The credit part of this basket is added to the customer's balance to judge the risk
            // after the sale.
            BusinessRules.RiskDurumu r = BusinessRules.RiskDurumuHesapla(app, cariId, veresiye);
            string bilgi = "Cari bakiyesi " + TextFormat.ParaBicim(r.Bakiye)
                + (r.Limit > 0 ? " · risk limiti " + TextFormat.ParaBicim(r.Limit)
                + " · satış sonrası doluluk %" + TextFormat.SayiKisa(r.Doluluk ?? 0, 0) : "") + ".";
            // A limit breach is only a warning when part of the sale is on credit: managers are
            // told to tick the approval box, others to take cash or card. Otherwise the balance,
            // fill rate and price group are shown as information.
            icerik.Children.Add(r.Asim && veresiye > 0
                ? UiBuilder.Uyari(r.Mesaj + " "
                    + (BusinessRules.Yonetici(app)
                        ? "Kaydetmek için \"Risk onayı\" kutusunu işaretleyin."
                        : "Veresiye satış yönetici onayı ister; nakit/kart alın ya da yöneticiyi çağırın."), "uyari")
                : UiBuilder.Uyari(bilgi + " Fiyat grubu: " + grupAdi + ".", "bilgi"));
        }
        else if (veresiye > 0 && f.CariId is not > 0)
            icerik.Children.Add(UiBuilder.Uyari("Veresiye kısım için cari seçin.", "uyari"));

        // The receipt limit comes from a sector setting, with 9900 passed as the fallback value.
        decimal fatSiniri = app.SektorAyarOndalik("fatura_siniri", 9900m);
        // Only retail receipts are checked, and reaching the limit exactly also triggers the
        // warning.
        if (f.Tur == "perakende_fis" && genel >= fatSiniri)
            icerik.Children.Add(UiBuilder.Uyari("Tutar fatura düzenleme sınırını ("
                + TextFormat.ParaBicim(fatSiniri) + ") aşıyor: satış e-Arşiv fatura olarak işaretlenecek.", "uyari"));

        // The footer shows the subtotal before the footer discount; the statistics above show the
        // total after it.
        TabloGorunumu tablo = UiBuilder.Tablo(
            [
                new TabloSutunu("Ürün", false, "3*"),
                new TabloSutunu("Birim", false),
                new TabloSutunu("Miktar", true),
                new TabloSutunu("Stoktan düşen", true),
                new TabloSutunu("Birim fiyat", true),
                new TabloSutunu("İsk. %", true),
                new TabloSutunu("Tutar", true),
                new TabloSutunu("Not", false, "2*"),
            ],
            satirlar, [null, null, null, null, null, "Ara toplam", TextFormat.ParaBicim(hesap.Ara), null]);

        Yigin panelIcerik = UiBuilder.Dikey(0, icerik, tablo);
        // The margin goes only on the statistics block, so the table can run to the card edges.
        icerik.Margin = new Thickness(14, 12, 14, 12);
        return UiBuilder.Kart(panelIcerik, "Sepet — " + grupAdi + " fiyatları");
    }

    /// <summary>Ürün arama sonuçları: her ürün için ana birimden başlayan, ürünün
    /// tanımlı birimleri ve çarpanlarıyla sepete giren düğmeler.</summary>
    private static UIElement AramaSonuclari(Uygulama app, string ara, Kayit? grup, string grupAdi,
        MetinAlani sepetKutu, Action hesapla)
    {
        // An exact code or barcode match returns that single product; the false argument is passed
        // through to KodBul unchanged.
        BusinessRules.KodSonucu tam = BusinessRules.KodBul(app, ara, false);
        // Without an exact match, active products are searched by name and then by brand, each
        // capped at 15 rows and sorted by name.
        List<Kayit> sonuc;
        if (tam.Urun is not null) sonuc = [tam.Urun];
        else
        {
            // Önce ad araması; sonuç yoksa marka araması devreye girer.
            sonuc = app.Listele("urun",
                new Kosul { ["ad ara"] = ara, ["aktif"] = 1 }, "ad ASC", 15);
            // The brand search runs only when the name search finds nothing; both searches are
            // never merged.
            if (sonuc.Count == 0)
                sonuc = app.Listele("urun",
                    new Kosul { ["marka ara"] = ara, ["aktif"] = 1 }, "ad ASC", 15);
        }

        // Sepete eklerken mevcut satırların altına ekler.
        void AppendBarcodeLine(string satir)
        {
            // Trailing line breaks are trimmed so that adding a line never leaves a blank line in
            // between.
            string mevcut = sepetKutu.Deger.TrimEnd('\r', '\n');
            sepetKutu.Deger = (mevcut.Length > 0 ? mevcut + "\n" : "") + satir;
            hesapla();
        }

        // Builds one result row. Its buttons add the bare code for the main unit or "code@unit"
        // for each extra unit, the same @ form the counter hint describes.
        object?[] BuildProductRow(Kayit u)
        {
            WrapPanel dugmeler = new();
            string kod = u.Metin("kod");
            // The code is captured once, so each button's click handler adds the code of its own
            // product.
            Button ana = UiBuilder.Buton("+ " + BusinessRules.BirimAdi(u.Metin("ana_birim")), "ikincil", null,
                () => AppendBarcodeLine(kod));
            ana.Margin = new Thickness(0, 2, 6, 2);
            dugmeler.Children.Add(ana);

            // The price list starts with the main-unit price for the customer's group, and then
            // lists each extra unit with its multiplier.
            List<string> fiyatlar = [BusinessRules.BirimAdi(u.Metin("ana_birim")) + ": "
                + TextFormat.ParaBicim(BusinessRules.BirimFiyat(app, u, u.MetinVeyaNull("ana_birim"), grup))];
            // The product's unit lines supply both the extra buttons and their prices.
            foreach (Kayit k in app.Kalemler("urun", u.Id))
            {
                string birim = k.Metin("birim");
                Button dugme = UiBuilder.Buton("+ " + BusinessRules.BirimAdi(birim), "hayalet", null,
                    () => AppendBarcodeLine(kod + "@" + birim));
                dugme.Margin = new Thickness(0, 2, 6, 2);
                dugmeler.Children.Add(dugme);
                fiyatlar.Add(BusinessRules.BirimAdi(birim) + " (" + TextFormat.SayiKisa(k["carpan"], 4)
                    + "): " + TextFormat.ParaBicim(BusinessRules.BirimFiyat(app, u, birim, grup)));
            }

            return new object?[]
            {
                kod,
                NpArayuz.IkiSatir(u.Metin("ad"), (u.Metin("marka") + " · raf " + (u.Bos("raf_yeri") ? "—" : u.Metin("raf_yeri"))).Trim()),
                NpArayuz.IkiSatir(TextFormat.SayiKisa(u["mevcut_stok"], 3) + " " + BusinessRules.BirimAdi(u.Metin("ana_birim")), BusinessRules.TopDurumu(u)),
                UiBuilder.Yazi(string.Join("\n", fiyatlar), false, 11.5, false, true),
                dugmeler,
            };
        }

        // An empty result still returns a table, which shows "Eşleşen ürün yok.".
        var satirlar = sonuc.Select(BuildProductRow).ToList();

        return UiBuilder.Kart(UiBuilder.Tablo(
            [
                new TabloSutunu("Kod", false),
                new TabloSutunu("Ürün", false, "2*"),
                new TabloSutunu("Stok", false, "1.2*"),
                new TabloSutunu("Fiyat (" + grupAdi + ")", false, "1.6*"),
                new TabloSutunu("Sepete", false, "1.4*"),
            ],
            satirlar, null, null, "Eşleşen ürün yok."),
            "Arama: " + ara);
    }
}
