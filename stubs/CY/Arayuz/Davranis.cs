// Stand-in for the CY framework's interface (CY.Arayuz): the sector contract and the registry of its
// behaviour. Only the members Nalburiye Pro calls.
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>A sector plugs into the framework: its brand, its first-run texts, its behaviour and its screen scenarios.</summary>
public abstract class ArayuzSektoru
{
    public abstract Marka Marka { get; }
    public virtual string GirisBasligi => Marka.Slogan;
    public virtual string FirmaEtiketi => "Firma";
    public virtual string FirmaOrnegi => "";
    public virtual string DemoFirmaAdi => "";
    public abstract void Davranislar(Davranis d);
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => [];
}

public sealed class Marka
{
    public string Ad { get; init; } = "";
    public string AsciiAd { get; init; } = "";
    public string UrunKodu { get; init; } = "";
    public string Sektor { get; init; } = "";
    public string Slogan { get; init; } = "";
    public string Renk { get; init; } = "#333333";
    public string Ikon { get; init; } = "";
    public string Surum { get; init; } = "";
    public string[] GirisMaddeleri { get; init; } = [];
}

/// <summary>A ready-made screen: a page ("s:anahtar"), a report ("r:anahtar") or a table ("t:tablo") with its parameters.</summary>
public sealed class EkranSenaryosu(string ad, string hedef, object? parametreler)
{
    public string Ad { get; } = ad;
    public string Hedef { get; } = hedef;
    public object? Parametreler { get; } = parametreler;
}

/// <summary>Everything a sector registers: record hooks, list and detail additions, pages, reports, documents, demo and tests.</summary>
public sealed class Davranis
{
    public Dictionary<string, Func<Kayit, Uygulama, object?>> Sanallar { get; } = new();
    public Dictionary<string, List<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit?>>> KaydetOnceler { get; } = new();
    public Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>>> KaydetSonralar { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceler { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilSonralar { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, object>> DetayEkleri { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri { get; } = new();
    public Dictionary<string, Func<Uygulama, Kosul?>> ListeKosullari { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, bool>> IslemKosullari { get; } = new();
    public Dictionary<string, Func<Uygulama, object?>> Varsayilanlar { get; } = new();
    public SortedDictionary<int, Func<Uygulama, object>> Panolar { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Raporlar { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = new();
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> BelgeYazicilar { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Sayfalar { get; } = new();
    public List<Action<Uygulama>> Demolar { get; } = [];
    public List<(string Ad, Action<Uygulama> Fn)> Testler { get; } = [];

    static void Ekle<T>(Dictionary<string, List<T>> d, string tablo, T fn)
    {
        if (!d.TryGetValue(tablo, out var l)) d[tablo] = l = [];
        l.Add(fn);
    }

    public void Sanal(string tablo, string alan, Func<Kayit, Uygulama, object?> fn) => Sanallar[tablo + "." + alan] = fn;
    public void KaydetOnce(string tablo, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit?> fn) => Ekle(KaydetOnceler, tablo, fn);
    public void KaydetSonra(string tablo, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> fn) => Ekle(KaydetSonralar, tablo, fn);
    public void SilOnce(string tablo, Action<Kayit, Uygulama> fn) => Ekle(SilOnceler, tablo, fn);
    public void SilSonra(string tablo, Action<Kayit, Uygulama> fn) => Ekle(SilSonralar, tablo, fn);
    public void DetayEk(string tablo, Func<Kayit, Uygulama, object> fn) => DetayEkleri[tablo] = fn;
    public void SatirRengi(string tablo, Func<Kayit, Uygulama, string?> fn) => SatirRenkleri[tablo] = fn;
    public void ListeKosul(string tablo, Func<Uygulama, Kosul?> fn) => ListeKosullari[tablo] = fn;
    public void IslemKosulu(string tablo, int islem, Func<Kayit, Uygulama, bool> fn) => IslemKosullari[tablo + "." + islem] = fn;
    public void Varsayilan(string tablo, string alan, Func<Uygulama, object?> fn) => Varsayilanlar[tablo + "." + alan] = fn;
    public void PanoOzel(int sira, Func<Uygulama, object> fn) => Panolar[sira] = fn;
    public void Rapor(string anahtar, Func<Uygulama, SayfaBaglami, object> fn) => Raporlar[anahtar] = fn;
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> fn) => BelgeKosullari[belge] = fn;
    public void BelgeYaz(string belge, Action<BelgeYazici, Kayit, Uygulama> fn) => BelgeYazicilar[belge] = fn;
    public void Sayfa(string anahtar, Func<Uygulama, SayfaBaglami, object> fn) => Sayfalar[anahtar] = fn;
    public void Demo(Action<Uygulama> fn) => Demolar.Add(fn);
    public void Test(string ad, Action<Uygulama> fn) => Testler.Add((ad, fn));
}

/// <summary>What a page or report is given: its parameters (strings), the record id and a way to redraw itself.</summary>
public sealed class SayfaBaglami(Dictionary<string, string?> parametreler, Action? yenile = null)
{
    public Dictionary<string, string?> Parametreler { get; } = parametreler;
    public string? Al(string anahtar, string? varsayilan = null) =>
        Parametreler.TryGetValue(anahtar, out var d) && d != null ? d : varsayilan;
    public long? Id => Cevir.SayisalMi(Al("id")) ? Cevir.Tam(Al("id")) : null;
    public void Yenile() => yenile?.Invoke();

    /// <summary>Turns an anonymous object such as <c>new { v = "satis", id = 5 }</c> into page parameters.</summary>
    public static Dictionary<string, string?> Parametre(object? p) =>
        p?.GetType().GetProperties().ToDictionary(x => x.Name, x => Cevir.Metin(x.GetValue(p))) ?? new();
}
