// Stand-in for the CY framework's interface (CY.Arayuz): the launcher. "--test" runs the in-app
// self-tests on demo data; otherwise the desktop host (Masaustu) opens the database file.
using System.IO;
using CY.Veri;

namespace CY.Arayuz;

public static class Baslat
{
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        if (args.Contains("--test")) return Testler(sektor);
        int i = Array.IndexOf(args, "--veri");
        string yol = i >= 0 && i + 1 < args.Length ? args[i + 1]
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sektor.Marka.AsciiAd, "veri.db");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(yol))!);
        return Masaustu.Calistir(sektor, yol);
    }

    /// <summary>A new in-memory application with a manager signed in and, by default, the demo loaded.</summary>
    public static Uygulama TestUygulamasi(ArayuzSektoru sektor, bool demo = true)
    {
        var app = new Uygulama(sektor, ":memory:");
        app.KullaniciOlustur("Yönetici", "yonetici@test.local", "yonetici", "yonetici");
        app.GirisYap("yonetici@test.local", "yonetici");
        if (demo) app.DemoYukle();
        return app;
    }

    /// <summary>Runs every registered test in a savepoint that is rolled back; returns the failures.</summary>
    static int Testler(ArayuzSektoru sektor)
    {
        var app = TestUygulamasi(sektor);
        int gecen = 0, kalan = 0;
        foreach (var (ad, fn) in app.Davranis.Testler)
        {
            try
            {
                app.Db.GeriAlarak(() => fn(app));
                gecen++;
                Console.WriteLine("GEÇTİ  " + ad);
            }
            catch (Exception e)
            {
                kalan++;
                Console.WriteLine("KALDI  " + ad + ": " + e.Message);
            }
        }
        Console.WriteLine(gecen + " passed, " + kalan + " failed");
        return kalan;
    }
}
