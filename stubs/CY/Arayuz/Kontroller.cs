// Stand-in for the CY framework's interface (CY.Arayuz): the plain WPF controls and value types that
// UiBuilder hands out (inputs, form grid, table, page content).
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Veri;

namespace CY.Arayuz;

public enum AlanGenisligi { yarim = 6, tam = 12 }

public sealed class SecimOgesi(string? deger, string metin)
{
    public string? Deger => deger;
    public string Metin => metin;
    public override string ToString() => metin;
}

/// <summary>A table column; <c>oran</c> is a GridLength text such as "3*" or "34" (default "*").</summary>
public sealed class TabloSutunu(string baslik, bool sayi = false, string? oran = null, double minGenislik = 0)
{
    public string Baslik => baslik;
    public bool Sayi => sayi;
    public string? Oran => oran;
    public double MinGenislik => minGenislik;
    public static implicit operator TabloSutunu(string baslik) => new(baslik);
}

/// <summary>What a page or report may return instead of a bare element: content, title, subtitle and header buttons.</summary>
public sealed class SayfaIcerigi(UIElement icerik, string? baslik = null)
{
    public UIElement Icerik => icerik;
    public string? Baslik => baslik;
    public string? AltBaslik { get; set; }
    public List<UIElement> Aksiyonlar { get; } = [];
}

/// <summary>A stack that puts <see cref="Aralik"/> between its children.</summary>
public class Yigin : StackPanel
{
    public double Aralik { get; init; }

    protected override void OnVisualChildrenChanged(DependencyObject eklenen, DependencyObject cikan)
    {
        base.OnVisualChildrenChanged(eklenen, cikan);
        if (Aralik > 0 && eklenen is FrameworkElement f && Children.IndexOf(f) > 0)
        {
            var m = f.Margin;
            f.Margin = Orientation == Orientation.Vertical
                ? new Thickness(m.Left, m.Top + Aralik, m.Right, m.Bottom) : new Thickness(m.Left + Aralik, m.Top, m.Right, m.Bottom);
        }
    }
}

/// <summary>An input with an optional label above it.</summary>
public abstract class EtiketliAlan : StackPanel
{
    protected EtiketliAlan(string? etiket, UIElement girdi)
    {
        if (etiket != null) Children.Add(new TextBlock { Text = etiket, Foreground = UiBuilder.Renk("gri"), Margin = new Thickness(0, 0, 0, 3) });
        Children.Add(girdi);
    }
}

public sealed class MetinAlani : EtiketliAlan
{
    public TextBox Kutu { get; }
    MetinAlani(string? etiket, TextBox kutu) : base(etiket, kutu) => Kutu = kutu;
    internal MetinAlani(string? etiket, string? deger, string? ipucu, bool uzun) : this(etiket, new TextBox
    {
        Text = deger ?? "", ToolTip = ipucu, Padding = new Thickness(4, 3, 4, 3), AcceptsReturn = uzun, MinHeight = uzun ? 90 : 0,
        TextWrapping = uzun ? TextWrapping.Wrap : TextWrapping.NoWrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    }) { }
    public string Deger { get => Kutu.Text; set => Kutu.Text = value ?? ""; }
    public void Odaklan() { Kutu.Focus(); Kutu.SelectAll(); }
}

public sealed class SecimAlani : EtiketliAlan
{
    readonly ComboBox kutu;
    SecimAlani(string? etiket, ComboBox k) : base(etiket, k) => kutu = k;
    /// <summary>Selects <paramref name="secili"/>, else the empty option (bos), else the first one.</summary>
    internal SecimAlani(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili, string? bos) : this(etiket, new ComboBox { Padding = new Thickness(4, 3, 4, 3) })
    {
        if (bos != null) kutu.Items.Add(new SecimOgesi(null, bos));
        foreach (var o in ogeler) kutu.Items.Add(o);
        kutu.SelectedItem = kutu.Items.Cast<SecimOgesi>().FirstOrDefault(o => o.Deger == secili) ?? (kutu.Items.Count > 0 ? kutu.Items[0] : null);
    }
    public string? SeciliDeger => (kutu.SelectedItem as SecimOgesi)?.Deger;
}

public sealed class OnayAlani : EtiketliAlan
{
    readonly CheckBox kutu;
    OnayAlani(CheckBox k) : base(null, k) => kutu = k;
    internal OnayAlani(string? etiket, bool deger) : this(new CheckBox { Content = etiket, IsChecked = deger, Margin = new Thickness(0, 4, 0, 4) }) { }
    public bool Deger => kutu.IsChecked == true;
}

/// <summary>A number box: "12,5" and "12.5" both read; empty is null; <c>alt</c> is the lower limit.</summary>
public sealed class SayiAlani : EtiketliAlan
{
    static readonly NumberFormatInfo Tr = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = "" };
    readonly TextBox kutu;
    readonly int basamak;
    readonly decimal? alt;
    bool sabit = true;
    SayiAlani(string? etiket, TextBox k) : base(etiket, k) => kutu = k;
    internal SayiAlani(string? etiket, decimal? deger, int basamak, decimal? alt)
        : this(etiket, new TextBox { TextAlignment = TextAlignment.Right, Padding = new Thickness(4, 3, 4, 3) })
    {
        this.basamak = basamak; this.alt = alt;
        Yaz(deger);
    }
    /// <summary>Shows every decimal place (true) or trims trailing zeros (false).</summary>
    public bool SabitBasamak { get => sabit; set { var d = Deger; sabit = value; Yaz(d); } }
    public decimal? Deger => kutu.Text.Trim() == "" ? null : Cevir.Ondalik(kutu.Text) is var d && d < alt ? alt : d;
    void Yaz(decimal? d) => kutu.Text = d?.ToString(sabit ? "F" + basamak : "0" + (basamak > 0 ? "." + new string('#', basamak) : ""), Tr) ?? "";
}

public sealed class TarihAlani : EtiketliAlan
{
    readonly DatePicker kutu;
    TarihAlani(string? etiket, DatePicker k) : base(etiket, k) => kutu = k;
    internal TarihAlani(string? etiket, DateTime? deger) : this(etiket, new DatePicker { SelectedDate = deger }) { }
    public DateTime? Deger => kutu.SelectedDate;
}

/// <summary>The input built for a schema field and the value to store from it.</summary>
public sealed class AlanKontrolu(UIElement girdi, Func<object?> deger)
{
    public UIElement Girdi => girdi;
    public object? Deger => deger();
}

/// <summary>A two-column form: a half-width field takes one column, a full-width one the whole row.</summary>
public sealed class FormIzgarasi : Grid
{
    internal FormIzgarasi(IEnumerable<(UIElement Oge, AlanGenisligi Genislik)> alanlar)
    {
        ColumnDefinitions.Add(new ColumnDefinition());
        ColumnDefinitions.Add(new ColumnDefinition());
        int satir = -1, sutun = 2;
        foreach (var (oge, genislik) in alanlar)
        {
            bool tam = genislik == AlanGenisligi.tam;
            if (sutun == 2 || tam) { RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); satir++; sutun = 0; }
            var h = new Border { Padding = new Thickness(0, 0, 12, 10), Child = oge };
            SetRow(h, satir); SetColumn(h, sutun);
            if (tam) SetColumnSpan(h, 2);
            sutun = tam ? 2 : sutun + 1;
            Children.Add(h);
        }
    }
}

/// <summary>A table: a header row, one row per record (string, null or element cells), an optional total row.</summary>
public sealed class TabloGorunumu : StackPanel
{
    readonly List<TabloSutunu> sutunlar;
    readonly bool ortala;

    internal TabloGorunumu(IEnumerable<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar, IEnumerable<object?>? toplam,
        Action<int>? tikla, string? bosMesaji, bool ortala, Func<int, string?>? renk = null)
    {
        this.sutunlar = sutunlar.ToList();
        this.ortala = ortala;
        SatirEkle(this.sutunlar.Select(s => (object?)s.Baslik), true).Background = UiBuilder.Renk("gri", true);
        int n = 0;
        foreach (var s in satirlar)
        {
            var satir = SatirEkle(s, false);
            int i = n++;
            if (renk?.Invoke(i) is { } r) satir.Background = UiBuilder.Renk(r, true);
            if (tikla != null) { satir.Cursor = Cursors.Hand; satir.MouseLeftButtonUp += (_, _) => tikla(i); }
        }
        if (n == 0 && bosMesaji != null) Children.Add(UiBuilder.Bos(bosMesaji));
        if (toplam != null) SatirEkle(toplam, true);
    }

    internal Border SatirEkle(IEnumerable<object?> hucreler, bool kalin)
    {
        var g = new Grid();
        foreach (var s in sutunlar)
            g.ColumnDefinitions.Add(new ColumnDefinition
            {
                MinWidth = s.MinGenislik,
                Width = s.Oran == null ? new GridLength(1, GridUnitType.Star) : (GridLength)new GridLengthConverter().ConvertFromInvariantString(s.Oran)!,
            });
        int i = 0;
        foreach (var h in hucreler.Take(sutunlar.Count))
        {
            var e = h as UIElement ?? (h == null ? null : new TextBlock
            { Text = Cevir.Metin(h), TextWrapping = TextWrapping.Wrap, FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal });
            if (e != null)
            {
                var hucre = new Border
                {
                    Child = e, Padding = new Thickness(8, 5, 8, 5),
                    VerticalAlignment = ortala ? VerticalAlignment.Center : VerticalAlignment.Top,
                    HorizontalAlignment = sutunlar[i].Sayi ? HorizontalAlignment.Right : HorizontalAlignment.Stretch,
                };
                Grid.SetColumn(hucre, i);
                g.Children.Add(hucre);
            }
            i++;
        }
        var satir = new Border { Child = g, Background = System.Windows.Media.Brushes.Transparent, BorderBrush = UiBuilder.Cizgi, BorderThickness = new Thickness(0, 0, 0, 1) };
        Children.Add(satir);
        return satir;
    }
}
