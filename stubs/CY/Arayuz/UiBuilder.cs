// Stand-in for the CY framework's interface (CY.Arayuz): UiBuilder, the plain WPF building blocks that
// pages, reports and detail panels are made of. Icon keys are ignored; colour keys map to brushes.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

public static class UiBuilder
{
    internal static string AnaRenk = "#2563eb";
    static readonly Dictionary<string, (string Koyu, string Acik)> renkler = new()
    {
        ["kirmizi"] = ("#b91c1c", "#fee2e2"), ["sari"] = ("#a16207", "#fef9c3"), ["yesil"] = ("#15803d", "#dcfce7"),
        ["mavi"] = ("#1d4ed8", "#dbeafe"), ["turuncu"] = ("#c2410c", "#ffedd5"), ["gri"] = ("#4b5563", "#f3f4f6"),
        ["mor"] = ("#7e22ce", "#f3e8ff"), ["hata"] = ("#b91c1c", "#fee2e2"), ["tehlike"] = ("#b91c1c", "#fee2e2"),
        ["uyari"] = ("#a16207", "#fef9c3"), ["bilgi"] = ("#1d4ed8", "#dbeafe"), ["basari"] = ("#15803d", "#dcfce7"),
    };
    internal static readonly Brush Cizgi = new SolidColorBrush(Color.FromRgb(0xe5, 0xe7, 0xeb));

    /// <summary>A colour key ("kirmizi", "ana"…, or "#rrggbb") as a dark (text) or light (background) brush.</summary>
    internal static Brush Renk(string? ad, bool acik = false)
    {
        var (koyu, ack) = ad == "ana" ? (AnaRenk, "#f5f5f4") : ad != null && renkler.TryGetValue(ad, out var r) ? r
            : ad?.StartsWith('#') == true ? (ad, ad) : ("#374151", "#f9fafb");
        return (Brush)new BrushConverter().ConvertFromString(acik ? ack : koyu)!;
    }

    // ---------------- layout ----------------

    public static Yigin Dikey(double aralik, params UIElement[] ogeler) => Ekle(new Yigin { Aralik = aralik }, ogeler);
    public static Yigin Yatay(double aralik, params UIElement?[] ogeler) =>
        Ekle(new Yigin { Aralik = aralik, Orientation = Orientation.Horizontal }, ogeler);
    static Yigin Ekle(Yigin y, UIElement?[] ogeler)
    {
        foreach (var o in ogeler) if (o != null) y.Children.Add(o);
        return y;
    }

    public static FrameworkElement Izgara(IEnumerable<UIElement> ogeler, int sutun = 2, double aralik = 10, double p4 = 0) =>
        DengeliIzgara(ogeler, sutun, aralik, p4);

    public static FrameworkElement DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun, double aralik, double minGenislik)
    {
        var g = new UniformGrid { Columns = sutun };
        foreach (var o in ogeler) g.Children.Add(new Border { Padding = new Thickness(aralik / 2), Child = o, MinWidth = minGenislik });
        return g;
    }

    /// <summary>A white card with an optional title row and header element; tables and 0-spaced stacks sit flush.</summary>
    public static Border Kart(UIElement icerik, string? baslik = null, UIElement? aksiyon = null)
    {
        var ic = new StackPanel();
        if (baslik != null || aksiyon != null)
        {
            var ust = new DockPanel { Margin = new Thickness(14, 10, 14, 10) };
            if (aksiyon != null) { DockPanel.SetDock(aksiyon, Dock.Right); ust.Children.Add(aksiyon); }
            ust.Children.Add(new TextBlock { Text = baslik, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            ic.Children.Add(new Border { Child = ust, BorderBrush = Cizgi, BorderThickness = new Thickness(0, 0, 0, 1) });
        }
        ic.Children.Add(new Border { Child = icerik, Padding = icerik is TabloGorunumu or Yigin { Aralik: 0 } ? new Thickness(0) : new Thickness(14, 12, 14, 12) });
        return new Border { Child = ic, Background = Brushes.White, BorderBrush = Cizgi, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) };
    }

    public static UIElement Bolum(string baslik, UIElement icerik) => Dikey(8, UstBaslik(baslik), icerik);
    public static UIElement Ayrac(double ust, double alt) => new Separator { Margin = new Thickness(0, ust, 0, alt) };

    public static FrameworkElement Segment(params (string Metin, bool Secili, Action Tikla)[] x)
    {
        var y = Yatay(4);
        foreach (var (metin, secili, tikla) in x) y.Children.Add(Buton(metin, secili ? "ana" : "hayalet", null, tikla));
        return y;
    }

    // ---------------- text ----------------

    public static TextBlock Yazi(string metin, bool soluk, double boyut, bool kalin, bool sar) => new()
    {
        Text = metin, FontSize = boyut, Foreground = soluk ? Renk("gri") : Brushes.Black,
        FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap,
    };
    public static TextBlock Kalin(string metin) => Yazi(metin, false, 13, true, false);

    public static Yigin IkiSatir(string ust, string? alt, bool kalin, string? altRengi)
    {
        var y = Dikey(1, Yazi(ust, false, 13, kalin, true));
        if (!string.IsNullOrEmpty(alt))
        {
            var a = Yazi(alt, true, 11.5, false, true);
            if (altRengi != null) a.Foreground = Renk(altRengi);
            y.Children.Add(a);
        }
        return y;
    }

    /// <summary>Parts are text or (text, bold) pairs.</summary>
    public static TextBlock ZenginYazi(params object[] parcalar)
    {
        var t = new TextBlock { TextWrapping = TextWrapping.Wrap };
        foreach (var p in parcalar)
            t.Inlines.Add(p is (string m, bool k) ? new Run(m) { FontWeight = k ? FontWeights.SemiBold : FontWeights.Normal } : new Run(Cevir.Metin(p)));
        return t;
    }

    public static UIElement UstBaslik(string metin) => new TextBlock { Text = metin, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 2) };
    public static UIElement Ipucu(string metin) => Yazi(metin, true, 12, false, true);

    /// <summary>A coloured notice; tur is "uyari", "hata", "bilgi" or "basari".</summary>
    public static UIElement Uyari(string metin, string tur = "uyari") => new Border
    {
        Background = Renk(tur, true), BorderBrush = Renk(tur), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
        Padding = new Thickness(12, 8, 12, 8), Child = new TextBlock { Text = metin, TextWrapping = TextWrapping.Wrap, Foreground = Renk(tur) },
    };

    public static UIElement Bos(string metin, string? ikon = null) => new TextBlock
    { Text = metin, Foreground = Renk("gri"), Margin = new Thickness(16), TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center };

    // ---------------- widgets ----------------

    public static Border Istatistik(string baslik, string deger, string ikon, string renk, string? alt = null)
    {
        var d = Yazi(deger, false, 19, true, true);
        d.Foreground = Renk(renk);
        var y = Dikey(2, Yazi(baslik, true, 12, false, true), d);
        if (alt != null) y.Children.Add(Yazi(alt, true, 11.5, false, true));
        return new Border
        {
            Child = y, Background = Brushes.White, BorderBrush = Renk(renk), BorderThickness = new Thickness(4, 1, 1, 1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8, 12, 8),
        };
    }

    public static Border Rozet(string metin, string renk, bool p3 = false) => new()
    {
        Background = Renk(renk, true), CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 1, 8, 2),
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = metin, FontSize = 11.5, Foreground = Renk(renk) },
    };

    public static UIElement SecimRozeti(Uygulama app, string tablo, string alan, object? deger) => Rozet(app.Goster(tablo, alan, deger), "mavi");

    public static UIElement Baglanti(string metin, Action tikla)
    {
        var h = new Hyperlink(new Run(metin));
        h.Click += (_, _) => tikla();
        return new TextBlock(h) { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    }

    /// <summary>stil: "ana", "basari", "tehlike" (filled), "hayalet" (flat) or anything else (plain).</summary>
    public static Button Buton(string metin, string stil, string? ikon, Action tikla)
    {
        var b = new Button { Content = metin, Padding = new Thickness(12, 5, 12, 5), HorizontalAlignment = HorizontalAlignment.Left };
        if (stil is "ana" or "basari" or "tehlike") { b.Background = Renk(stil); b.Foreground = Brushes.White; }
        else if (stil == "hayalet") b.Background = Brushes.Transparent;
        b.Click += (_, _) => tikla();
        return b;
    }

    public static Button SimgeButon(string ikon, string ipucu, Action tikla)
    {
        var b = Buton(ikon, "hayalet", null, tikla);
        b.ToolTip = ipucu;
        return b;
    }

    // ---------------- inputs ----------------

    public static MetinAlani Metin(string? etiket, string? deger = null, string? ipucu = null) => new(etiket, deger, ipucu, false);
    public static MetinAlani UzunMetin(string? etiket, string? deger, string? ipucu) => new(etiket, deger, ipucu, true);

    public static SecimAlani Secim(string? etiket, IEnumerable<KeyValuePair<string, string>> secenekler, string? secili = null, string? bosSecenek = null) =>
        Secim(etiket, secenekler.Select(x => new SecimOgesi(x.Key, x.Value)), secili, bosSecenek);
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null, string? bosSecenek = null) =>
        new(etiket, secenekler, secili, bosSecenek);

    public static OnayAlani OnayKutusu(string? etiket, bool deger) => new(etiket, deger);
    public static SayiAlani Sayi(string? etiket, decimal? deger, int basamak, string? p4, bool p5, string? p6, decimal? p7, decimal? alt) =>
        new(etiket, deger, basamak, alt);
    public static TarihAlani Tarih(string? etiket, DateTime? deger, bool p3 = true) => new(etiket, deger);

    /// <summary>The input for a schema field: text, number, check box, date, choice list, or the target's records for a link.</summary>
    public static AlanKontrolu AlanGirdisi(Uygulama app, AlanTanim alan, object? deger) => Girdi(app, alan, deger, alan.Etiket);

    internal static AlanKontrolu Girdi(Uygulama app, AlanTanim a, object? d, string? etiket)
    {
        var inv = CultureInfo.InvariantCulture;
        bool bos = d is null or "";
        switch (a.Tur)
        {
            case "sayi" or "tam":
                var sayi = new SayiAlani(etiket, bos ? null : Cevir.Ondalik(d), a.Tur == "tam" ? 0 : 6, null) { SabitBasamak = false };
                return new(sayi, () => sayi.Deger is not { } x ? null : a.Tur == "tam" ? (long)x : (object)x);
            case "bayrak":
                var onay = new OnayAlani(etiket, !bos && Cevir.Tam(d) != 0);
                return new(onay, () => onay.Deger ? 1L : 0L);
            case "tarih":
                var tarih = new TarihAlani(etiket, DateTime.TryParse(Cevir.Metin(d), inv, DateTimeStyles.None, out var t) ? t : null);
                return new(tarih, () => tarih.Deger?.ToString("yyyy-MM-dd", inv));
            case "secim" or "baglanti":
                var secenekler = a.Tur == "secim" ? (a.Secenekler ?? new Dictionary<string, string>()).Select(x => new SecimOgesi(x.Key, x.Value))
                    : (a.Tablo == "kullanici" ? app.Db.Satirlar("SELECT `id` FROM `kullanici`") : app.Listele(a.Tablo!, null, null, 1000))
                        .Select(k => new SecimOgesi(k.Id.ToString(inv), app.GorunumAdi(a.Tablo!, k.Id))).OrderBy(o => o.Metin);
                var secim = new SecimAlani(etiket, secenekler, Cevir.Metin(d), "—");
                return new(secim, () => a.Tur == "secim" || secim.SeciliDeger == null ? (object?)secim.SeciliDeger : Cevir.Tam(secim.SeciliDeger));
            default:
                var metin = new MetinAlani(etiket, Cevir.Metin(d), null, false);
                return new(metin, () => metin.Deger.Length > 0 ? metin.Deger : null);
        }
    }

    public static FormIzgarasi Form(params (UIElement, AlanGenisligi)[] alanlar) => new(alanlar);
    public static FormIzgarasi Form(params (UIElement, int)[] alanlar) =>
        new(alanlar.Select(x => (x.Item1, x.Item2 >= 12 ? AlanGenisligi.tam : AlanGenisligi.yarim)));

    // ---------------- table ----------------

    /// <summary>Cells are strings, null or elements; tikla gets the clicked row's index; ortala centres cells vertically.</summary>
    public static TabloGorunumu Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar, IEnumerable<object?>? toplam = null,
        Action<int>? tikla = null, string? bosMesaji = null, bool p6 = true, object? p7 = null, bool ortala = true) =>
        new(sutunlar, satirlar, toplam, tikla, bosMesaji ?? "Kayıt bulunamadı.", ortala);
}
