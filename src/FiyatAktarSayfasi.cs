/*
 * Builds the supplier price-list import page, keeping all of its state in the string parameters of
 * the page context. FormOku turns those parameters into a form, Hazirla parses and matches the
 * pasted rows through BusinessRules, and Render draws the form plus a preview table when islem is
 * onizle. Each button first writes the widget values back into the parameters through Islem and
 * then redraws or applies. Applying recomputes the rows from the current widgets and takes the
 * preview's ticks over where the row still matches. After a confirmation it writes the prices
 * through BusinessRules.AktarimUygula and moves to the price history tab.
 */
using System.Windows;
using CY.Arayuz;
using CY.Veri;

namespace NalburiyePro;

/// <summary>Tedarikçi fiyat listesi aktarımı: listeyi yapıştır (ya da kart listesini şablon al), sütunları eşle,
/// önizle, satır satır onayla, uygula. Aktarım işlem geçmişinden geri alınır.</summary>
public static class FiyatAktarSayfasi
{
    /// <summary>
    /// Ids and numbers placed in parameters and text fields are formatted with this, so they do not
    /// depend on the machine's culture.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// The order sets each field's default 1-based column (kod 1 … iskonto 5), and it is also the
    /// order of the column text boxes that Islem walks by index.
    /// </summary>
    static readonly string[] Kolonlar = ["kod", "barkod", "ad", "fiyat", "iskonto"];

    /// <summary>
    /// The keys are the only values FormOku accepts for liste; anything else becomes "0".
    /// </summary>
    static readonly KeyValuePair<string, string>[] Kaynaklar =
    [
        new("0", "Yapıştırılan liste"),
        new("1", "Tedarikçinin kart listesi (örnek / şablon)")];

    /// <summary>
    /// FormOku accepts only USD and EUR from the parameters and turns anything else into TRY.
    /// </summary>
    static readonly KeyValuePair<string, string>[] Dovizler = [new("TRY", "TL"), new("USD", "USD"), new("EUR", "EUR")];

    /// <summary>
    /// An unknown kural parameter falls back to the first key.
    /// </summary>
    static readonly KeyValuePair<string, string>[] Kurallar =
    [
        new("ayni_oranda_artir", "Net alıştaki oranda değiştir"),
        new("marj", "Net alış + ürün kâr marjı + KDV"),
        new("degistirme", "Satış fiyatına dokunma")];

    /// <summary>
    /// Kolon maps each name in Kolonlar to a 1-based column, and 0 is what the header guess gives a
    /// field that no header cell matched. KartListesi keeps the generated card list so Islem can
    /// tell whether the text box still holds it unchanged.
    /// </summary>
    public sealed record AktarimFormu(long? TedarikciId, string Liste, string Metin, string KartListesi, bool Baslik,
        Dictionary<string, int> Kolon, BusinessRules.AktarimAyar Ayar);

    /// <summary>The supplier's cards as a list in the page's own format (sample and template): the list price per supplier pack, as the import reads it.</summary>
    public static string KartListesi(Uygulama app, long tedarikciId) =>
        "Kod;Barkod;Ürün adı;Fiyat;İsk\n" + string.Join("\n",
            app.Listele("urun", new Kosul { ["tedarikci_id"] = tedarikciId, ["aktif"] = 1 }, "ad ASC").Select(u =>
                string.Join(";", new[] { u.Metin("tedarikci_kodu"), u.Metin("barkod"), u.Metin("ad"),
                    (u.Ondalik("alis_liste_fiyati") * (u.Ondalik("tedarikci_carpan") is > 0 and var tc ? tc : 1)).SayiKisa(4).Replace(".", ""), u.Ondalik("alis_iskonto1").SayiKisa(2) }
                    .Select(h => h.Contains(';') || h.Contains('"') ? "\"" + h.Replace("\"", "\"\"") + "\"" : h))));

    /// <summary>
    /// Guesses the column of field ad from the header cells. Without a header it returns the
    /// default position from Kolonlar.
    /// </summary>
    static int KolonTahmini(string[]? baslik, string ad)
    {
        // IndexOf is -1 for an unknown name, so such a name gets 0.
        int varsayilan = Array.IndexOf(Kolonlar, ad) + 1;
        if (baslik == null) return varsayilan;
        var sozcukler = baslik.Select(h => BusinessRules.Tokenler(h)).ToList();
        // A token matches a keyword when it is equal to it, or when it starts with it and the
        // keyword is longer than two characters. So "iskonto" matches "isk", but "ad" only matches
        // exactly.
        bool Uyar(int i, params string[] k) => sozcukler[i].Any(s => k.Any(w => s == w || (w.Length > 2 && s.StartsWith(w, StringComparison.Ordinal))));
        // Each column can be claimed by one field only, in this order. Ad comes last, so its broad
        // keywords only take a column that no other field matched.
        var sira = new (string Ad, string[] K)[]
        {
            ("barkod", ["barkod", "ean", "gtin"]), ("kod", ["kod", "stok"]), ("iskonto", ["isk"]),
            ("fiyat", ["fiyat", "liste", "tutar"]), ("ad", ["ad", "adi", "urun", "tanim", "aciklama", "isim", "malzeme"])};
        var alinan = new Dictionary<string, int>();
        foreach (var (a, k) in sira)
        {
            // Picks the first column not already claimed whose tokens match, or -1 when there is
            // none.
            int i = Enumerable.Range(0, baslik.Length).FirstOrDefault(j => !alinan.ContainsValue(j + 1) && Uyar(j, k), -1);
            if (i >= 0) alinan[a] = i + 1;
        }
        // If no header cell matched anything, the row is treated as not a real header and the
        // default positions apply. Otherwise an unmatched field gets 0: for the header "Ad;Fiyat",
        // ad is 1, fiyat is 2 and kod is 0.
        return alinan.Count == 0 ? varsayilan : alinan.GetValueOrDefault(ad);
    }

    /// <summary>Reads the form from the parameters, turning bad values into defaults.</summary>
    public static AktarimFormu FormOku(Uygulama app, SayfaBaglami b)
    {
        // The supplier must be numeric and positive, otherwise it is null, and Hazirla then
        // returns no rows.
        long? ted = Cevir.SayisalMi(b.Al("tedarikci")) && Cevir.Tam(b.Al("tedarikci")) > 0 ? Cevir.Tam(b.Al("tedarikci")) : null;
        string liste = BusinessRules.Metin(b.Al("liste")) == "1" ? "1" : "0";
        // The card list is built whenever a supplier is set, even for list 0, because Islem
        // compares the text box against it.
        string kart = ted is { } t ? KartListesi(app, t) : "";
        // Pasted text wins; list 1 falls back to the supplier's card list.
        string metin = BusinessRules.Metin(b.Al("metin")) is { Length: > 0 } m ? m : liste == "1" ? kart : "";
        // A missing parameter means the header is on; only an explicit "0" turns it off.
        bool baslik = b.Al("baslik") != "0";
        var ilk = baslik ? BusinessRules.CsvCoz(metin).FirstOrDefault() : null;
        // An explicit numeric k_ value wins and is clamped to at least 0; otherwise the column
        // comes from the header guess. Islem writes every k_ value, so after any button press the
        // text boxes decide the columns.
        var kolon = Kolonlar.ToDictionary(k => k, k => Cevir.SayisalMi(b.Al("k_" + k)) ? (int)Math.Max(0, Cevir.Tam(b.Al("k_" + k))) : KolonTahmini(ilk, k));
        string doviz = BusinessRules.Metin(b.Al("doviz")) is "USD" or "EUR" ? BusinessRules.Metin(b.Al("doviz")) : "TRY";
        // For TL the rate is 1. Otherwise a posted positive rate is used, or else the stored
        // sector setting, with the constant shown as that call's fallback.
        decimal kur = doviz == "TRY" ? 1 : BusinessRules.Sayi(b.Al("kur")) is > 0 and var k ? k
            : app.SektorAyarOndalik(doviz == "USD" ? "usd_kur" : "eur_kur", doviz == "USD" ? 44.1m : 51.4m);
        string kural = Kurallar.Any(x => x.Key == BusinessRules.Metin(b.Al("kural"))) ? BusinessRules.Metin(b.Al("kural")) : "ayni_oranda_artir";
        // KDV-inclusive is on only for "1". The rounding step is 0.25 when adim is missing or
        // empty, and otherwise comes from AdimCoz.
        var ayar = new BusinessRules.AktarimAyar(b.Al("kdv_dahil") == "1", doviz, kur, BusinessRules.Sayi(b.Al("ek_iskonto")), kural,
            b.Al("adim") is { Length: > 0 } a ? BusinessRules.AdimCoz(a) : 0.25m);
        return new AktarimFormu(ted, liste, metin, kart, baslik, kolon, ayar);
    }

    /// <summary>
    /// Without a supplier it returns an empty list, which Render shows as "choose a supplier".
    /// Otherwise it parses the text, drops the header row and hands the rows to AktarimHazirla with
    /// the column map and settings.
    /// </summary>
    public static List<BusinessRules.AktarimSatiri> Hazirla(Uygulama app, AktarimFormu f)
    {
        if (f.TedarikciId is not { } ted) return [];
        var satirlar = BusinessRules.CsvCoz(f.Metin);
        // The count check keeps RemoveAt from running on an empty parse.
        if (f.Baslik && satirlar.Count > 0) satirlar.RemoveAt(0);
        return BusinessRules.AktarimHazirla(app, ted, satirlar.Select(r => (IReadOnlyList<string>)r).ToList(), f.Kolon, f.Ayar);
    }

    /// <summary>The preview rows when the request carries islem=onizle, else null.</summary>
    public static List<BusinessRules.AktarimSatiri>? Onizleme(Uygulama app, SayfaBaglami b) =>
        b.Al("islem") == "onizle" ? Hazirla(app, FormOku(app, b)) : null;

    // ─── Sayfa ───
    public static object Render(Uygulama app, SayfaBaglami b)
    {
        var f = FormOku(app, b);
        string? hata = b.Al("hata");
        // This is null unless the last button was Önizle, so a plain open or an error redraw shows
        // no table.
        var onizleme = Onizleme(app, b);

        // Lists up to 500 accounts of either supplier type, sorted by title.
        var tedarikciler = app.Listele("cari", new Kosul { ["tur"] = new[] { "tedarikci", "musteri_tedarikci" } },
                sirala: "unvan ASC", limit: 500)
            .Select(c => new SecimOgesi(c.Id.ToString(Inv), c.Metin("unvan")));
        var tedSecim = UiBuilder.Secim("Tedarikçi", tedarikciler, f.TedarikciId?.ToString(Inv), "Seçin");
        var listeSecim = UiBuilder.Secim("Liste kaynağı", Kaynaklar, f.Liste);
        var metinG = UiBuilder.UzunMetin("Fiyat listesi (Excel'den kopyalayın ya da CSV yapıştırın)", f.Metin,
            "Kod;Barkod;Ürün adı;Fiyat;İsk — ayraç ; , ya da sekme");
        var baslikKutu = UiBuilder.OnayKutusu("İlk satır başlık", f.Baslik);
        // Labels follow the Kolonlar order, and the default arm covers iskonto.
        var kolonG = Kolonlar.Select(k => UiBuilder.Metin(k switch
        {
            "kod" => "Kod sütunu", "barkod" => "Barkod sütunu", "ad" => "Ad sütunu", "fiyat" => "Fiyat sütunu", _ => "İskonto sütunu",
        }, f.Kolon[k].ToString(Inv))).ToList();
        foreach (var g in kolonG) g.Width = 120;
        var dovizSecim = UiBuilder.Secim("Liste dövizi", Dovizler, f.Ayar.Doviz);
        // The rate stays empty for TL, so a switch to USD/EUR starts from the stored rate.
        var kurG = UiBuilder.Metin("Kur (TL)", f.Ayar.Doviz == "TRY" ? "" : f.Ayar.Kur.SayiKisa(4));
        var kdvKutu = UiBuilder.OnayKutusu("Liste fiyatları KDV dahil", f.Ayar.KdvDahil);
        var ekIskG = UiBuilder.Metin("Ek iskonto % (tüm satırlara, 2. iskonto)", f.Ayar.EkIskonto != 0 ? f.Ayar.EkIskonto.SayiKisa(4) : "");
        var kuralSecim = UiBuilder.Secim("Satış fiyatı", Kurallar, f.Ayar.SatisKurali);
        var adimSecim = UiBuilder.Secim("Satış fiyatı yuvarlama", BusinessRules.Yuvarlamalar, BusinessRules.AdimAnahtar(f.Ayar.Adim));

        // Rebuilds every parameter from the widgets. The Clear also drops a previous hata, so an
        // old error vanishes on the next press.
        void Islem(string? s)
        {
            b.Parametreler.Clear();
            b.Parametreler["tedarikci"] = tedSecim.SeciliDeger;
            b.Parametreler["liste"] = listeSecim.SeciliDeger;
            // An unchanged card list is not carried, so switching supplier shows the new one.
            b.Parametreler["metin"] = metinG.Deger.Trim() == f.KartListesi.Trim() ? null : metinG.Deger;
            b.Parametreler["baslik"] = baslikKutu.Deger ? "1" : "0";
            for (int i = 0; i < Kolonlar.Length; i++) b.Parametreler["k_" + Kolonlar[i]] = kolonG[i].Deger;
            b.Parametreler["doviz"] = dovizSecim.SeciliDeger;
            b.Parametreler["kur"] = kurG.Deger;
            // Null rather than "0" is written, so Al returns its default and FormOku reads it as
            // false.
            b.Parametreler["kdv_dahil"] = kdvKutu.Deger ? "1" : null;
            b.Parametreler["ek_iskonto"] = ekIskG.Deger;
            b.Parametreler["kural"] = kuralSecim.SeciliDeger;
            b.Parametreler["adim"] = adimSecim.SeciliDeger;
            // Only "onizle" makes the next Render build the preview.
            b.Parametreler["islem"] = s;
        }

        // Per-row approval boxes of the preview, keyed by row index and matched product.
        var kutular = new List<(int Sira, long UrunId, OnayAlani Kutu)>();
        // Render reads the new parameters on redraw and builds the preview from them.
        var onizleBtn = UiBuilder.Buton("Önizle", "ikincil", "goz", () => { Islem("onizle"); b.Yenile(); });
        var uygulaBtn = UiBuilder.Buton("Uygula", "ana", "onay", () =>
        {
            // Recomputed from the current form; the ticks of the shown preview carry over where the row is the same.
            Islem("onizle");
            // Reads the widgets as they are now, so changes made after the last preview are
            // applied.
            var yf = FormOku(app, b);
            var liste = Hazirla(app, yf);
            // A tick carries over only if the row at the same index still matches the same
            // product. Other rows keep the Onay value from AktarimHazirla, including rows past the
            // 300 that had no box.
            foreach (var (i, uid, kutu) in kutular)
                if (i < liste.Count && liste[i].Urun?.Id == uid) liste[i].Onay = kutu.Deger;
            // Rows without a matched product are never applied.
            var secili = liste.Where(r => r.Onay && r.Urun != null).ToList();
            if (secili.Count == 0)
            {
                b.Parametreler["hata"] = yf.TedarikciId == null ? "Önce tedarikçiyi seçin." : "Uygulanacak onaylı satır yok.";
                b.Yenile();
                return;
            }
            // On cancel, nothing is redrawn and the form stays as it is.
            if (!Ileti.Sor(secili.Count + " ürünün alış ve satış fiyatı listeden güncellensin mi? İşlem geçmişinden geri alınabilir.",
                    "Fiyat listesi aktarımı", "Uygula"))
                return;
            string no = null!;
            // If Dene reports failure the handler stops without a redraw, and no is read only
            // after success.
            if (!KayitIslemleri.Dene(app, () => no = BusinessRules.AktarimUygula(app, yf.TedarikciId!.Value, secili, yf.Ayar))) return;
            KayitIslemleri.Duyur("urun");
            KayitIslemleri.Duyur("fiyat_degisim");
            app.Bildir("basari", secili.Count + " ürünün fiyatı listeden güncellendi (" + no + "). " +
                "Fiyatı değişenler raf etiketi kuyruğuna alındı.");
            // The history tab is where the note above says the import can be undone.
            Gezgin.Sayfa("fiyat-guncelle", new { sekme = "gecmis" });
        });

        var govde = UiBuilder.Dikey(16);
        // The message from Uygula's empty-selection case is shown first.
        if (!string.IsNullOrEmpty(hata)) govde.Children.Add(UiBuilder.Uyari(hata, "hata"));
        var form = UiBuilder.Form((tedSecim, 6), (listeSecim, 6), (dovizSecim, 6), (kurG, 6), (kuralSecim, 6), (adimSecim, 6),
            (ekIskG, 6), (kdvKutu, 6));
        var kolonSatiri = UiBuilder.Yatay(8, [baslikKutu, .. kolonG]);
        govde.Children.Add(UiBuilder.Kart(UiBuilder.Dikey(14, form, metinG, kolonSatiri, UiBuilder.Yatay(8, onizleBtn, uygulaBtn)),
            "Liste ve ayarlar"));

        if (onizleme is not null)
        {
            // An empty list means either no supplier or no rows parsed, and the message is chosen
            // by the supplier.
            if (onizleme.Count == 0)
                govde.Children.Add(UiBuilder.Kart(UiBuilder.Bos(f.TedarikciId == null ? "Önce tedarikçiyi seçin."
                    : "Listeden okunacak satır bulunamadı.", "filtre")));
            else
            {
                // A name match counts as matched at score 85 or above and as a suggestion below
                // it. The same threshold sets the row badge text and colour.
                int kodla = onizleme.Count(r => r.Eslesme is "kod" or "barkod"), adla = onizleme.Count(r => r.Eslesme == "ad" && r.Puan >= 85),
                    oneri = onizleme.Count(r => r.Eslesme == "ad" && r.Puan < 85), yok = onizleme.Count(r => r.Urun == null);
                var ozet = UiBuilder.Izgara(
                    [
                        UiBuilder.Istatistik("Okunan satır", onizleme.Count.ToString(Inv), "liste", "mavi"),
                        UiBuilder.Istatistik("Kod / barkodla eşleşen", kodla.ToString(Inv), "onay", "yesil"),
                        UiBuilder.Istatistik("Adla eşleşen", adla.ToString(Inv), "arama", "yesil"),
                        UiBuilder.Istatistik("Öneri (onay bekler)", oneri.ToString(Inv), "uyari", "sari"),
                        UiBuilder.Istatistik("Eşleşmeyen", yok.ToString(Inv), "carpi", yok > 0 ? "kirmizi" : "gri")], 5, 10, 0);
                ozet.Margin = new Thickness(14, 12, 14, 12);
                // Only the first 300 rows are shown and given boxes. Take keeps the order, so i is
                // the row's index in the list, which Uygula relies on when it maps the ticks.
                var satirlar = onizleme.Take(300).Select((r, i) =>
                {
                    object? kutu = null;
                    // Only rows with a matched product get an approval box.
                    if (r.Urun != null)
                    {
                        var k = UiBuilder.OnayKutusu(null, r.Onay);
                        kutular.Add((i, r.Urun.Id, k));
                        kutu = k;
                    }
                    string tur = r.Eslesme switch { "kod" => "Kod", "barkod" => "Barkod", "ad" => r.Puan >= 85 ? "Ad" : "Öneri", _ => "Yok" };
                    bool eslesti = r.Urun != null;
                    // There are twelve cells in the order of the table columns. An unmatched row
                    // shows its list price under "Yeni liste" and leaves the other price cells
                    // empty.
                    return (object?[])
                    [
                        kutu, (r.Kod + " " + r.Ad).Trim(), eslesti ? r.Urun!.Metin("kod") + " " + r.Urun.Metin("ad") : "—",
                        UiBuilder.Rozet(tur + (r.Eslesme == "ad" ? " %" + r.Puan : ""), !eslesti ? "gri" : r.Puan >= 85 ? "yesil" : "sari"),
                        eslesti ? r.EskiListe.ParaBicim() : "", eslesti ? NpArayuz.Kalin(r.YeniListe.ParaBicim()) : r.Fiyat.ParaBicim(),
                        eslesti ? r.EskiNet.ParaBicim("₺") : "", eslesti ? NpArayuz.Kalin(r.YeniNet.ParaBicim("₺")) : "",
                        eslesti ? r.EskiSatis.ParaBicim("₺") : "", eslesti ? NpArayuz.Kalin(r.YeniSatis.ParaBicim("₺")) : "",
                        eslesti ? UiBuilder.Rozet((r.FarkYuzde >= 0 ? "+" : "") + r.FarkYuzde.SayiKisa(1) + "%", Math.Abs(r.FarkYuzde) > 20 ? "kirmizi" : "mavi") : null,
                        r.Not ?? "",
                    ];
                }).ToList();
                // The net-change badge turns red when the change is beyond 20% either way.
                var tablo = UiBuilder.Tablo(
                    [
                        new TabloSutunu("", false, "34"), new TabloSutunu("Listedeki ürün", false, "3*"), new TabloSutunu("Eşleşen kart", false, "3*"),
                        new TabloSutunu("Eşleşme"), new TabloSutunu("Eski liste", true), new TabloSutunu("Yeni liste", true),
                        new TabloSutunu("Eski net", true), new TabloSutunu("Yeni net", true),
                        new TabloSutunu("Eski satış", true), new TabloSutunu("Yeni satış", true),
                        new TabloSutunu("Net değişim"), new TabloSutunu("Not", false, "2*")],
                    satirlar);
                govde.Children.Add(UiBuilder.Kart(UiBuilder.Dikey(0, ozet, tablo), "Önizleme — yalnız işaretli satırlar uygulanır"));
            }
        }
        // These page actions only navigate, and they do not touch the form parameters.
        return new SayfaIcerigi(govde)
        {
            Aksiyonlar =
            {
                UiBuilder.Buton("Raf etiketi kuyruğu", "hayalet", "etiket", () => Gezgin.Sayfa("raf-etiketi")),
                UiBuilder.Buton("Fiyat geçmişi", "hayalet", "geri", () => Gezgin.Sayfa("fiyat-guncelle", new { sekme = "gecmis" })),
            },
        };
    }
}
