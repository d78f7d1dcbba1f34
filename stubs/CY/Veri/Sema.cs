// Stand-in for the CY framework's data layer (CY.Veri): the schema read from the sector's embedded
// "sema.json" (tables, columns, choices, numbering, record actions, documents, titles, roles).
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace CY.Veri;

public sealed class AlanTanim
{
    public string Ad { get; init; } = "";
    public string Etiket { get; init; } = "";
    /// <summary>metin, sayi, tam, bayrak, tarih, zaman, secim or baglanti.</summary>
    public string Tur { get; init; } = "metin";
    public string? Tablo { get; init; }
    public IReadOnlyDictionary<string, string>? Secenekler { get; init; }
    public bool Zorunlu { get; init; }
    public string? Numara { get; init; }
    public object? Varsayilan { get; init; }
    internal string SqlTuru => Tur switch { "sayi" => "REAL", "tam" or "bayrak" or "baglanti" => "INTEGER", _ => "TEXT" };
}

public sealed record IslemTanim(string Ad, string Sayfa, string? V);

public sealed class VarlikTanim
{
    public string Ad { get; init; } = "";
    public string Baslik { get; init; } = "";
    public string Gorunum { get; init; } = "id";
    public string? Kalem { get; init; }
    public string? Ust { get; init; }
    public IReadOnlyList<AlanTanim> Alanlar { get; init; } = [];
    public IReadOnlyList<IslemTanim> Islemler { get; init; } = [];
    public IReadOnlyDictionary<string, string> Belgeler { get; init; } = new Dictionary<string, string>();

    public AlanTanim Alan(string ad) => Alanlar.FirstOrDefault(a => a.Ad == ad)
        ?? throw new Hata(Baslik + " tablosunda \"" + ad + "\" alanı yok.");
    public bool AlanVar(string ad) => ad == "id" || Alanlar.Any(a => a.Ad == ad);
}

public sealed class Sema
{
    public IReadOnlyDictionary<string, VarlikTanim> Tablolar { get; }
    public IReadOnlyDictionary<string, string> Sayfalar { get; }
    public IReadOnlyDictionary<string, string> Raporlar { get; }
    readonly Dictionary<string, HashSet<string>> roller;

    public Sema(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var kok = doc.RootElement;
        Dictionary<string, string> Sozluk(JsonElement e) => e.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? "");
        var ortak = kok.TryGetProperty("secenekler", out var s) ? s.EnumerateObject().ToDictionary(p => p.Name, p => Sozluk(p.Value)) : [];

        AlanTanim Alan(JsonProperty p)
        {
            var e = p.Value;
            string tur = e.ValueKind == JsonValueKind.String ? e.GetString()! : e.GetProperty("tur").GetString()!;
            string? tablo = null;
            if (tur.StartsWith("baglanti:")) { tablo = tur[9..]; tur = "baglanti"; }
            IReadOnlyDictionary<string, string>? secenekler = null;
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("secenekler", out var sc))
                secenekler = sc.ValueKind == JsonValueKind.String ? ortak[sc.GetString()!] : Sozluk(sc);
            object? varsayilan = e.ValueKind == JsonValueKind.Object && e.TryGetProperty("varsayilan", out var v)
                ? (v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : v.GetString()) : null;
            return new AlanTanim
            {
                Ad = p.Name, Tur = tur, Tablo = tablo, Secenekler = secenekler, Varsayilan = varsayilan,
                Etiket = char.ToUpper(p.Name[0]) + p.Name[1..].Replace("_id", "").Replace('_', ' '),
                Zorunlu = e.ValueKind == JsonValueKind.Object && e.TryGetProperty("zorunlu", out var z) && z.GetBoolean(),
                Numara = e.ValueKind == JsonValueKind.Object && e.TryGetProperty("numara", out var n) ? n.GetString() : null,
            };
        }

        string? Metin(JsonElement e, string ad) => e.TryGetProperty(ad, out var x) ? x.GetString() : null;
        Tablolar = kok.GetProperty("tablolar").EnumerateObject().ToDictionary(t => t.Name, t => new VarlikTanim
        {
            Ad = t.Name,
            Baslik = Metin(t.Value, "baslik") ?? t.Name,
            Gorunum = Metin(t.Value, "gorunum") ?? "id",
            Kalem = Metin(t.Value, "kalem"),
            Ust = Metin(t.Value, "ust"),
            Alanlar = t.Value.GetProperty("alanlar").EnumerateObject().Select(Alan).ToList(),
            Islemler = t.Value.TryGetProperty("islemler", out var i)
                ? i.EnumerateArray().Select(x => new IslemTanim(Metin(x, "ad")!, Metin(x, "sayfa")!, Metin(x, "v"))).ToList() : [],
            Belgeler = t.Value.TryGetProperty("belgeler", out var b) ? Sozluk(b) : new Dictionary<string, string>(),
        });
        Sayfalar = kok.TryGetProperty("sayfalar", out var sf) ? Sozluk(sf) : new Dictionary<string, string>();
        Raporlar = kok.TryGetProperty("raporlar", out var r) ? Sozluk(r) : new Dictionary<string, string>();
        roller = kok.TryGetProperty("roller", out var ro)
            ? ro.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.EnumerateArray().Select(y => y.GetString()!).ToHashSet()) : [];
    }

    /// <summary>The sector assembly's embedded resource whose name ends with "sema.json".</summary>
    public static Sema Yukle(Assembly a)
    {
        string ad = a.GetManifestResourceNames().First(n => n.EndsWith("sema.json", StringComparison.OrdinalIgnoreCase));
        using var akis = new StreamReader(a.GetManifestResourceStream(ad)!);
        return new Sema(akis.ReadToEnd());
    }

    public VarlikTanim Tablo(string ad) => Tablolar.TryGetValue(ad, out var t) ? t : throw new Hata("Tablo tanımlı değil: " + ad);

    /// <summary>Anyone may read; yonetici may do everything; other roles write and delete the tables listed for them (items follow their parent).</summary>
    public bool Izin(string? rol, string tablo, string islem)
    {
        if (rol == "yonetici" || islem == "oku") return true;
        if (Tablolar.TryGetValue(tablo, out var t) && t.Ust != null) tablo = t.Ust;
        return rol != null && roller.TryGetValue(rol, out var l) && l.Contains(tablo);
    }
}
