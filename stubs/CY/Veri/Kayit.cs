// Stand-in for the CY framework's data layer (CY.Veri): records, conditions, save options and errors.
namespace CY.Veri;

/// <summary>A row: field name → value (long, decimal, string or null). A missing field reads as null.</summary>
public class Kayit : Dictionary<string, object?>
{
    public new object? this[string alan]
    {
        get => TryGetValue(alan, out var d) ? d : null;
        set => base[alan] = value;
    }

    public long Id => Tam("id");
    public string Metin(string alan) => Cevir.Metin(this[alan]) ?? "";
    public string? MetinVeyaNull(string alan) => Metin(alan) is { Length: > 0 } m ? m : null;
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public bool Bos(string alan) => this[alan] switch
    {
        null => true,
        string s => s.Length == 0,
        _ => Cevir.SayisalMi(this[alan]) && Ondalik(alan) == 0,
    };
    public Kayit Kopya() => new Kayit().Birlestir(this);
    public Kayit Birlestir(Kayit? d)
    {
        if (d != null) foreach (var (k, v) in d) base[k] = v;
        return this;
    }
}

/// <summary>A list condition: <c>["alan"] = v</c> (=, an array is IN, null is IS NULL), <c>["alan !="]</c>,
/// <c>&lt;</c>, <c>&lt;=</c>, <c>&gt;</c>, <c>&gt;=</c>, <c>["alan ara"]</c> (contains) and raw SQL through <see cref="Ham"/>.</summary>
public class Kosul
{
    internal readonly List<(string Anahtar, object? Deger)> Parcalar = [];
    internal readonly List<string> HamParcalar = [];

    public object? this[string anahtar]
    {
        set { Parcalar.RemoveAll(p => p.Anahtar == anahtar); Parcalar.Add((anahtar, value)); }
    }

    public Kosul Ham(string sql) { HamParcalar.Add(sql); return this; }
}

public class KaydetSecenek
{
    /// <summary>No change notice after the save.</summary>
    public bool Sessiz { get; set; }
    /// <summary>Refuses fields the table lacks and empty required fields.</summary>
    public bool Denetim { get; set; } = true;
    public static KaydetSecenek SessizSecenek => new() { Sessiz = true };
}

/// <summary>A refusal: the save or delete is rolled back and the message is shown.</summary>
public class Hata(string mesaj) : Exception(mesaj);

public class DogrulamaHatasi(IReadOnlyDictionary<string, string> hatalar)
    : Hata(string.Join(" ", hatalar.Values))
{
    public IReadOnlyDictionary<string, string> Hatalar { get; } = hatalar;
}
