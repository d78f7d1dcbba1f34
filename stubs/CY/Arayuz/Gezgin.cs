// Stand-in for the CY framework's interface (CY.Arayuz): navigation of the host window, messages and
// record helpers for the pages.
using System.Diagnostics;
using System.Windows;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Moves the main window between views.</summary>
public static class Gezgin
{
    public static void Ac(string tablo, long id) => Kabuk.Git(tablo, "", () => Kabuk.KayitCiz(tablo, id));

    /// <summary>filtre: an anonymous object; "ara" is the search text, other members are equality conditions.</summary>
    public static void Liste(string tablo, object? filtre = null)
    {
        var p = SayfaBaglami.Parametre(filtre);
        Kabuk.Git(tablo, "", () => Kabuk.ListeCiz(tablo, p));
    }

    public static void Sayfa(string anahtar, object? parametreler = null)
    {
        var b = new SayfaBaglami(SayfaBaglami.Parametre(parametreler), Kabuk.Yenile);
        Kabuk.Git(null, Kabuk.App.Sema.Sayfalar.GetValueOrDefault(anahtar, anahtar), () => Kabuk.App.Davranis.Sayfalar[anahtar](Kabuk.App, b));
    }

    public static void Rapor(string anahtar)
    {
        var b = new SayfaBaglami(new(), Kabuk.Yenile);
        Kabuk.Git(null, Kabuk.App.Sema.Raporlar.GetValueOrDefault(anahtar, anahtar), () => Kabuk.App.Davranis.Raporlar[anahtar](Kabuk.App, b));
    }

    /// <summary>Writes the record's document as a PDF into the output folder and opens it.</summary>
    public static void Yazdir(string tablo, long id, string belge) =>
        CY.Belge.DisaAktar.Pdf(Kabuk.App, CY.Belge.BelgeServisi.Yazdir(Kabuk.App, tablo, id, belge), belge + "-" + id);
}

public static class Ileti
{
    public static void Baglanti(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    public static bool Sor(string mesaj, string baslik, string onay) =>
        MessageBox.Show(mesaj, baslik, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
}

public static class KayitIslemleri
{
    /// <summary>Redraws the open view if it shows this table.</summary>
    public static void Duyur(string tablo) => Kabuk.Duyur(tablo);

    /// <summary>Runs islem in a savepoint; a Hata (or DogrulamaHatasi) is shown and gives false.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try
        {
            app.Db.KayitNoktasi(islem);
            return true;
        }
        catch (Hata h)
        {
            MessageBox.Show(h.Message, "İşlem yapılamadı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }
}
