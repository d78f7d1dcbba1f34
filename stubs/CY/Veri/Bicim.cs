// Stand-in for the CY framework's data layer (CY.Veri): value conversion, Turkish text formats,
// the clock and the seeded demo-data generator.
using System.Globalization;
using System.Text;

namespace CY.Veri;

public static class Cevir
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static bool SayisalMi(object? x) => x switch
    {
        long or int or decimal or double or float or short or byte => true,
        string s => SayiOku(s, out _),
        _ => false,
    };

    public static long Tam(object? x) => x switch
    {
        null => 0,
        long l => l,
        int i => i,
        bool b => b ? 1 : 0,
        _ => (long)Math.Round(Ondalik(x), MidpointRounding.AwayFromZero),
    };

    public static decimal Ondalik(object? x) => x switch
    {
        null => 0,
        decimal d => d,
        long l => l,
        int i => i,
        double d => (decimal)d,
        float f => (decimal)f,
        bool b => b ? 1 : 0,
        string s => SayiOku(s, out var d) ? d : 0,
        _ => SayiOku(Convert.ToString(x, Inv) ?? "", out var d) ? d : 0,
    };

    public static string? Metin(object? x) => x switch
    {
        null => null,
        string s => s,
        decimal d => d.ToString("0.############################", Inv),
        double d => d.ToString("R", Inv),
        DateTime t => t.ToString(t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv),
        bool b => b ? "1" : "0",
        _ => Convert.ToString(x, Inv),
    };

    /// <summary>Reads "12,5", "12.5", "1.234,5" and "-3".</summary>
    static bool SayiOku(string s, out decimal d)
    {
        s = s.Trim().Replace(" ", "");
        if (s.Contains(',')) s = s.Replace(".", "").Replace(',', '.');
        return decimal.TryParse(s, NumberStyles.Float, Inv, out d);
    }
}

public static class Saat
{
    public static DateTime Bugun => DateTime.Today;
    public static DateTime Simdi => DateTime.Now;
}

public static class Alan
{
    /// <summary>Reads "yyyy-MM-dd" or "dd.MM.yyyy" into "yyyy-MM-dd"; null when unreadable.</summary>
    public static string? TarihCoz(string? s) =>
        DateTime.TryParseExact(s?.Trim(), ["yyyy-MM-dd", "d.M.yyyy", "yyyy-MM-dd HH:mm:ss"], CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var t) ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
}

/// <summary>Turkish display formats (also as extension methods).</summary>
public static class TextFormat
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly NumberFormatInfo Tr = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };

    public static string SayiKisa(this object? deger, int basamak) =>
        Math.Round(Cevir.Ondalik(deger), basamak, MidpointRounding.AwayFromZero)
            .ToString("#,0." + new string('#', Math.Max(basamak, 0)), Tr).TrimEnd(',');

    public static string ParaBicim(this object? deger, string? sembol = null) =>
        Math.Round(Cevir.Ondalik(deger), 2, MidpointRounding.AwayFromZero).ToString("#,0.00", Tr) + (sembol is null ? "" : " " + sembol);

    static DateTime? Zaman(object? d) => d switch
    {
        DateTime t => t,
        string s when DateTime.TryParseExact(s.Length > 19 ? s[..19] : s, ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm"],
            Inv, DateTimeStyles.None, out var t) => t,
        _ => null,
    };

    public static string TarihBicim(this object? d) => Zaman(d)?.ToString("dd.MM.yyyy", Inv) ?? "";
    public static string TarihSaatBicim(this object? d) => Zaman(d)?.ToString("dd.MM.yyyy HH:mm", Inv) ?? "";
    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    public static string TarihEkle(string tarih, int n, string birim)
    {
        var t = (Zaman(tarih) ?? Saat.Bugun).AddDays(n);
        return t.ToString(tarih.Length > 10 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd", Inv);
    }

    public static string AltMetin(string? s, int bas, int uzunluk) =>
        s is null || bas >= s.Length ? "" : s.Substring(bas, Math.Min(uzunluk, s.Length - bas));

    /// <summary>"05321234567" → "0532 123 45 67"; other shapes are left as they are.</summary>
    public static string TelefonBicim(string? tel)
    {
        var r = new string((tel ?? "").Where(char.IsDigit).ToArray());
        if (r.Length == 10) r = "0" + r;
        return r.Length == 11 ? $"{r[..4]} {r[4..7]} {r[7..9]} {r[9..]}" : tel ?? "";
    }

    static readonly string[] Birler = ["", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz"];
    static readonly string[] Onlar = ["", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan"];
    static readonly string[] Gruplar = ["", "bin", "milyon", "milyar", "trilyon"];

    static string Sozcuk(long n)
    {
        if (n == 0) return "sıfır";
        var parcalar = new List<string>();
        for (int g = 0; n > 0; g++, n /= 1000)
        {
            int u = (int)(n % 1000);
            if (u == 0) continue;
            var sb = new StringBuilder();
            if (u / 100 > 0) sb.Append(u / 100 == 1 ? "yüz " : Birler[u / 100] + " yüz ");
            sb.Append(Onlar[u / 10 % 10]).Append(' ');
            if (!(g == 1 && u == 1)) sb.Append(Birler[u % 10]);
            parcalar.Insert(0, (sb.ToString().Trim() + " " + Gruplar[g]).Trim());
        }
        return string.Join(" ", parcalar).Replace("  ", " ");
    }

    /// <summary>A Turkish lira amount in words: 1234,5 → "bin iki yüz otuz dört Türk lirası elli kuruş".</summary>
    public static string Yaziyla(decimal tutar)
    {
        tutar = Math.Round(Math.Abs(tutar), 2, MidpointRounding.AwayFromZero);
        long lira = (long)Math.Truncate(tutar), kurus = (long)((tutar - lira) * 100);
        return Sozcuk(lira) + " Türk lirası" + (kurus > 0 ? " " + Sozcuk(kurus) + " kuruş" : "");
    }
}

/// <summary>Seeded sample values for demo data, so a demo load repeats.</summary>
public static class Demo
{
    static Random r = new(1);

    public static void Tohum(int tohum) => r = new Random(tohum);
    public static int Sayi(int min, int max) => r.Next(min, max + 1);
    public static T Sec<T>(T[] secenekler) => secenekler[r.Next(secenekler.Length)];
    static string Rakam(int n) => string.Concat(Enumerable.Range(0, n).Select(_ => r.Next(10)));
    public static string Iban() => "TR" + Rakam(2) + "0001" + Rakam(20);
    public static string Telefon() => "05" + Sec(new[] { "32", "33", "42", "44", "52", "55" }) + Rakam(7);
    public static string SabitTelefon(string alanKodu) => "0" + alanKodu + Sayi(2, 4) + Rakam(6);
    public static string Vkn() => Sayi(1, 9) + Rakam(9);
    public static string Tckn() => Sayi(1, 9) + Rakam(10);
    public static string Plaka(string il) => il + " " + (char)('A' + r.Next(26)) + (char)('A' + r.Next(26)) + (char)('A' + r.Next(26)) + " " + Sayi(100, 999);

    public static string Adres(string il) =>
        Sec(new[] { "Atatürk", "Cumhuriyet", "Yeni", "Fatih", "Barış", "Kültür" }) + " Mah. "
        + Sec(new[] { "Lale", "Menekşe", "Çınar", "Zambak", "Papatya" }) + " Sok. No: " + Sayi(1, 120) + " " + il;

    public static string Eposta(string unvan)
    {
        var ad = new string(unvan.ToLowerInvariant().Split(' ').Take(2).SelectMany(x => x).Select(c => c switch
        {
            'ç' => 'c', 'ğ' => 'g', 'ı' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u', _ => c,
        }).Where(char.IsAsciiLetterOrDigit).ToArray());
        return "info@" + ad + ".com.tr";
    }
}
