// Stand-in for the CY framework's documents (CY.Belge): the document service (header, printing a record
// through the sector's registered writer) and the file exports (PDF, semicolon CSV for Excel).
using System.Globalization;
using System.IO;
using System.Text;
using CY.Veri;

namespace CY.Belge;

public static class BelgeServisi
{
    /// <summary>A document with the header: company name, title, subtitle, an optional right-hand note and the date.</summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string? alt, string? sag, DateTime? tarih)
    {
        var b = new BelgeYazici();
        b.UstBilgi(app.Ayar("firma_adi") ?? app.Sektor.Marka.Ad, baslik, alt, sag, tarih);
        return b;
    }

    /// <summary>Prints a record with the sector's registered writer; a refused BelgeKosulu throws Hata.</summary>
    public static BelgeYazici Yazdir(Uygulama app, string tablo, long id, string belge)
    {
        var kayit = app.Bul(tablo, id) ?? throw new Hata("Kayıt bulunamadı.");
        var baslik = app.Sema.Tablolar[tablo].Belgeler[belge];
        if (app.Davranis.BelgeKosullari.TryGetValue(belge, out var kosul) && !kosul(kayit, app))
            throw new Hata(baslik + " bu kayıt için yazdırılamaz.");
        var b = Yazici(app, baslik, app.GorunumAdi(tablo, id), null, Saat.Bugun);
        app.Davranis.BelgeYazicilar[belge](b, kayit, app);
        return b;
    }
}

public static class DisaAktar
{
    /// <summary>Opens a written file; the GUI sets it, null in tests.</summary>
    public static Action<string>? Ac;

    public static string Pdf(Uygulama app, BelgeYazici belge, string ad) => Yaz(app, ad + ".pdf", belge.PdfBaytlari());

    /// <summary>The table as a semicolon CSV with a UTF-8 BOM (Excel with Turkish settings opens it); baslik is the sheet title, unused in CSV.</summary>
    public static string Tablo(Uygulama app, string ad, string baslik, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object>> satirlar)
    {
        var tr = new NumberFormatInfo { NumberDecimalSeparator = "," };
        static string Hucre(string s) => s.IndexOfAny(['"', ';', '\n', '\r']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        var sb = new StringBuilder();
        foreach (var r in satirlar.Prepend(basliklar))
            sb.Append(string.Join(";", r.Select(v => Hucre(Convert.ToString(v, tr) ?? "")))).Append("\r\n");
        return Yaz(app, ad + ".csv", [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(sb.ToString())]);
    }

    /// <summary>Writes into the output folder next to the database (under the temp path for ":memory:").</summary>
    static string Yaz(Uygulama app, string dosya, byte[] veri)
    {
        var klasor = app.VeriYolu == ":memory:" ? Path.Combine(Path.GetTempPath(), app.Sektor.Marka.AsciiAd + "-ciktilar")
            : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(app.VeriYolu))!, "Ciktilar");
        Directory.CreateDirectory(klasor);
        var yol = Path.Combine(klasor, dosya);
        File.WriteAllBytes(yol, veri);
        Ac?.Invoke(yol);
        return yol;
    }
}
