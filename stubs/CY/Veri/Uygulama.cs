// Stand-in for the CY framework's data layer (CY.Veri): the application object and its SQLite
// database (Microsoft.Data.Sqlite). Saves and deletes run the sector's registered hooks.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using CY.Arayuz;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>The signed-in user.</summary>
public sealed class Kimlik(Sema sema, long id, string ad, string? rol)
{
    public long Id { get; } = id;
    public string Ad { get; } = ad;
    public string? Rol { get; } = rol;
    public bool Izin(string tablo, string islem) => Id > 0 && sema.Izin(Rol, tablo, islem);
}

/// <summary>The database handle: SQL with backticks and <c>?</c> placeholders bound in order.</summary>
public sealed class Veritabani
{
    readonly SqliteConnection baglanti;
    int derinlik;

    internal Veritabani(string yol)
    {
        baglanti = new SqliteConnection("Data Source=" + yol);
        baglanti.Open();
    }

    SqliteCommand Komut(string sql, object?[] p)
    {
        var k = baglanti.CreateCommand();
        var sb = new StringBuilder();
        char? tirnak = null;
        int n = 0;
        foreach (char c in sql)
        {
            if (tirnak == null && c is '\'' or '`' or '"') tirnak = c;
            else if (c == tirnak) tirnak = null;
            if (c == '?' && tirnak == null) sb.Append("$p").Append(n++);
            else sb.Append(c);
        }
        k.CommandText = sb.ToString();
        for (int i = 0; i < p.Length; i++) k.Parameters.AddWithValue("$p" + i, Deger(p[i]));
        return k;
    }

    internal static object Deger(object? d) => d switch
    {
        null => DBNull.Value,
        decimal m => (double)m,
        bool b => b ? 1L : 0L,
        DateTime t => Cevir.Metin(t)!,
        _ => d,
    };

    public int Sorgu(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        return k.ExecuteNonQuery();
    }

    public long DegerTam(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        return Cevir.Tam(k.ExecuteScalar() is var d && d is DBNull ? null : d);
    }

    public decimal DegerOndalik(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        return Cevir.Ondalik(k.ExecuteScalar() is var d && d is DBNull ? null : d);
    }

    public List<Kayit> Satirlar(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        var liste = new List<Kayit>();
        while (r.Read())
        {
            var s = new Kayit();
            for (int i = 0; i < r.FieldCount; i++)
                s[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i) is double d ? (decimal)d : r.GetValue(i);
            liste.Add(s);
        }
        return liste;
    }

    public void KayitNoktasi(Action fn) => KayitNoktasi(() => { fn(); return 0; });

    /// <summary>Runs fn in a nestable savepoint: kept when it returns, rolled back when it throws.</summary>
    public T KayitNoktasi<T>(Func<T> fn)
    {
        string ad = "kn" + ++derinlik;
        Sorgu("SAVEPOINT " + ad);
        try
        {
            var sonuc = fn();
            Sorgu("RELEASE " + ad);
            return sonuc;
        }
        catch
        {
            Sorgu("ROLLBACK TO " + ad);
            Sorgu("RELEASE " + ad);
            throw;
        }
        finally { derinlik--; }
    }

    /// <summary>Runs fn and then rolls back everything it wrote (the in-app tests).</summary>
    internal void GeriAlarak(Action fn)
    {
        string ad = "kn" + ++derinlik;
        Sorgu("SAVEPOINT " + ad);
        try { fn(); }
        finally
        {
            Sorgu("ROLLBACK TO " + ad);
            Sorgu("RELEASE " + ad);
            derinlik--;
        }
    }
}

sealed class DogrulamaBasarisiz(string mesaj) : Exception(mesaj);

/// <summary>The running application: schema, registrations, database and the signed-in user.</summary>
public sealed class Uygulama
{
    public ArayuzSektoru Sektor { get; }
    public Davranis Davranis { get; } = new();
    public Sema Sema { get; }
    public Veritabani Db { get; }
    public string VeriYolu { get; }
    public Kimlik Kimlik { get; private set; }
    /// <summary>Raised with the table name after a save or delete that is not silent.</summary>
    public event Action<string>? Degisti;
    /// <summary>Raised by <see cref="Bildir"/> with (tur, mesaj).</summary>
    public event Action<string, string>? Bildirim;

    public Uygulama(ArayuzSektoru sektor, string veriYolu)
    {
        Sektor = sektor;
        VeriYolu = veriYolu;
        sektor.Davranislar(Davranis);
        Sema = Sema.Yukle(sektor.GetType().Assembly);
        Kimlik = new Kimlik(Sema, 0, "", null);
        Db = new Veritabani(veriYolu);
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `kullanici` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `ad` TEXT, `eposta` TEXT UNIQUE, `sifre` TEXT, `rol` TEXT)");
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
        foreach (var t in Sema.Tablolar.Values)
            Db.Sorgu("CREATE TABLE IF NOT EXISTS `" + t.Ad + "` (`id` INTEGER PRIMARY KEY AUTOINCREMENT"
                + string.Concat(t.Alanlar.Select(a => ", `" + a.Ad + "` " + a.SqlTuru
                    + (a.Varsayilan is { } v ? " DEFAULT " + (v is string s ? "'" + s + "'" : Cevir.Metin(v)) : ""))) + ")");
    }

    // ---------------- reading ----------------

    (string Sql, object?[] P) Where(Kosul? k)
    {
        var parcalar = new List<string>();
        var p = new List<object?>();
        foreach (var (anahtar, ham) in k?.Parcalar ?? [])
        {
            var b = anahtar.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string alan = "`" + b[0] + "`", op = b.Length > 1 ? b[1].Trim() : "=";
            object? d = ham as string == ":kullanici" ? Kimlik.Id : ham;
            if (op == "ara") { parcalar.Add(alan + " LIKE ?"); p.Add("%" + d + "%"); }
            else if (d is System.Collections.IEnumerable e and not string)
            {
                var liste = e.Cast<object?>().ToList();
                parcalar.Add(liste.Count == 0 ? (op == "!=" ? "1" : "0") : alan + (op == "!=" ? " NOT IN (" : " IN (") + string.Join(", ", liste.Select(_ => "?")) + ")");
                p.AddRange(liste);
            }
            else if (d == null) parcalar.Add(alan + (op == "!=" ? " IS NOT NULL" : " IS NULL"));
            else { parcalar.Add(alan + " " + op + " ?"); p.Add(d); }
        }
        parcalar.AddRange((k?.HamParcalar ?? []).Select(h => "(" + h + ")"));
        return (parcalar.Count == 0 ? "" : " WHERE " + string.Join(" AND ", parcalar), p.ToArray());
    }

    public List<Kayit> Listele(string tablo, Kosul? kosul = null, string? sirala = null, int limit = 0, int atla = 0)
    {
        var (w, p) = Where(kosul);
        return Db.Satirlar("SELECT * FROM `" + Sema.Tablo(tablo).Ad + "`" + w
            + " ORDER BY " + (string.IsNullOrWhiteSpace(sirala) ? "`id`" : sirala)
            + " LIMIT " + (limit > 0 ? limit : -1) + " OFFSET " + Math.Max(atla, 0), p);
    }

    public Kayit? Bul(string tablo, long id) =>
        Db.Satirlar("SELECT * FROM `" + Sema.Tablo(tablo).Ad + "` WHERE `id` = ?", id).FirstOrDefault();

    public List<Kayit> Kalemler(string tablo, long id) =>
        Sema.Tablo(tablo).Kalem is { } kt ? Db.Satirlar("SELECT * FROM `" + kt + "` WHERE `" + tablo + "_id` = ? ORDER BY `id`", id) : [];

    public long Say(string tablo, Kosul? k = null)
    {
        var (w, p) = Where(k);
        return Db.DegerTam("SELECT COUNT(*) FROM `" + Sema.Tablo(tablo).Ad + "`" + w, p);
    }

    public decimal Topla(string tablo, string alan, Kosul? k = null)
    {
        var (w, p) = Where(k);
        return Db.DegerOndalik("SELECT COALESCE(SUM(`" + alan + "`), 0) FROM `" + Sema.Tablo(tablo).Ad + "`" + w, p);
    }

    public VarlikTanim Varlik(string tablo) => Sema.Tablo(tablo);

    /// <summary>The record's display column; a link column shows its target's name.</summary>
    public string GorunumAdi(string tablo, long id)
    {
        if (tablo == "kullanici") return KullaniciAdi(id);
        var t = Sema.Tablo(tablo);
        var k = Bul(tablo, id);
        if (k == null) return "";
        var a = t.Alanlar.FirstOrDefault(x => x.Ad == t.Gorunum);
        return a?.Tablo != null ? GorunumAdi(a.Tablo, k.Tam(a.Ad)) : a != null ? Goster(tablo, a.Ad, k[a.Ad]) : "#" + id;
    }

    /// <summary>A choice field's label from the schema; other values as text.</summary>
    public string Goster(string tablo, string alan, object? deger)
    {
        string m = Cevir.Metin(deger) ?? "";
        var a = Sema.Tablo(tablo).Alanlar.FirstOrDefault(x => x.Ad == alan);
        return a?.Secenekler != null && a.Secenekler.TryGetValue(m, out var etiket) ? etiket : m;
    }

    // ---------------- writing ----------------

    public long Kaydet(string tablo, Kayit veri, long? id = null, List<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        secenek ??= new KaydetSecenek();
        var t = Sema.Tablo(tablo);
        long sonuc = Db.KayitNoktasi(() =>
        {
            if (secenek.Denetim) Denetle(t, veri, kalemler);
            Kayit? eski = null;
            Kayit yeni;
            if (id is > 0)
            {
                eski = Bul(tablo, id.Value) ?? throw new Hata(t.Baslik + ": kayıt bulunamadı.");
                yeni = eski.Kopya().Birlestir(veri);
            }
            else
            {
                yeni = veri.Kopya();
                yeni.Remove("id");
                foreach (var (anahtar, fn) in Davranis.Varsayilanlar)
                    if (anahtar.StartsWith(tablo + ".") && yeni.Bos(anahtar[(tablo.Length + 1)..]))
                        yeni[anahtar[(tablo.Length + 1)..]] = fn(this);
            }
            foreach (var fn in Davranis.KaydetOnceler.GetValueOrDefault(tablo) ?? [])
                yeni = fn(yeni, eski, this, kalemler) ?? yeni;
            if (secenek.Denetim)
            {
                var eksik = t.Alanlar.Where(a => a.Zorunlu && yeni.Bos(a.Ad)).ToDictionary(a => a.Ad, a => a.Etiket + " boş bırakılamaz.");
                if (eksik.Count > 0) throw new DogrulamaHatasi(eksik);
            }
            long kid = eski?.Id ?? Yaz(t, yeni, 0);
            if (eski != null) Yaz(t, yeni, kid);
            else
                foreach (var a in t.Alanlar.Where(a => a.Numara != null && yeni.Bos(a.Ad)))
                {
                    yeni[a.Ad] = Numara(a.Numara!, kid);
                    Db.Sorgu("UPDATE `" + t.Ad + "` SET `" + a.Ad + "` = ? WHERE `id` = ?", yeni[a.Ad], kid);
                }
            yeni["id"] = kid;
            if (kalemler != null && t.Kalem != null) KalemleriYaz(Sema.Tablo(t.Kalem), tablo + "_id", kid, kalemler);
            foreach (var fn in Davranis.KaydetSonralar.GetValueOrDefault(tablo) ?? [])
                fn(yeni, eski, this, kalemler);
            return kid;
        });
        if (!secenek.Sessiz) Degisti?.Invoke(tablo);
        return sonuc;
    }

    static string Numara(string kalip, long id)
    {
        int i = kalip.IndexOf("{id"), j = kalip.IndexOf('}', i);
        string bicim = kalip[(i + 3)..j].TrimStart(':');
        return kalip[..i] + id.ToString(bicim, CultureInfo.InvariantCulture) + kalip[(j + 1)..];
    }

    /// <summary>Refuses fields that the table or its item table lacks.</summary>
    void Denetle(VarlikTanim t, Kayit veri, List<Kayit>? kalemler)
    {
        var h = veri.Keys.Where(k => !t.AlanVar(k)).ToDictionary(k => k, k => t.Baslik + " tablosunda \"" + k + "\" alanı yok.");
        if (kalemler != null && t.Kalem != null)
            foreach (var k in kalemler.SelectMany(x => x.Keys).Distinct().Where(k => !Sema.Tablo(t.Kalem).AlanVar(k)))
                h[t.Kalem + "." + k] = "Kalem tablosunda \"" + k + "\" alanı yok.";
        if (h.Count > 0) throw new DogrulamaHatasi(h);
    }

    /// <summary>Inserts (id 0) or updates the row with the schema's columns present in the record.</summary>
    long Yaz(VarlikTanim t, Kayit k, long id)
    {
        var alanlar = t.Alanlar.Where(a => k.ContainsKey(a.Ad)).ToList();
        var degerler = alanlar.Select(a => k[a.Ad]).ToArray();
        if (id > 0)
        {
            if (alanlar.Count > 0)
                Db.Sorgu("UPDATE `" + t.Ad + "` SET " + string.Join(", ", alanlar.Select(a => "`" + a.Ad + "` = ?")) + " WHERE `id` = ?",
                    [.. degerler, id]);
            return id;
        }
        Db.Sorgu(alanlar.Count == 0 ? "INSERT INTO `" + t.Ad + "` DEFAULT VALUES"
            : "INSERT INTO `" + t.Ad + "` (" + string.Join(", ", alanlar.Select(a => "`" + a.Ad + "`")) + ") VALUES ("
              + string.Join(", ", alanlar.Select(_ => "?")) + ")", degerler);
        return Db.DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>Items carrying a stored item's id are updated, the others inserted, the missing ones deleted.</summary>
    void KalemleriYaz(VarlikTanim kt, string fk, long ustId, List<Kayit> kalemler)
    {
        var mevcut = Db.Satirlar("SELECT `id` FROM `" + kt.Ad + "` WHERE `" + fk + "` = ?", ustId).Select(x => x.Id).ToHashSet();
        var kalan = new HashSet<long>();
        foreach (var k in kalemler)
        {
            k[fk] = ustId;
            long kid = k.Tam("id");
            if (kid > 0 && mevcut.Contains(kid)) Yaz(kt, k, kid);
            else kid = Yaz(kt, k, 0);
            k["id"] = kid;
            kalan.Add(kid);
        }
        foreach (var silinen in mevcut.Except(kalan)) Db.Sorgu("DELETE FROM `" + kt.Ad + "` WHERE `id` = ?", silinen);
    }

    public void Sil(string tablo, long id)
    {
        var t = Sema.Tablo(tablo);
        Db.KayitNoktasi(() =>
        {
            var k = Bul(tablo, id) ?? throw new Hata(t.Baslik + ": kayıt bulunamadı.");
            foreach (var fn in Davranis.SilOnceler.GetValueOrDefault(tablo) ?? []) fn(k, this);
            if (t.Kalem != null) Db.Sorgu("DELETE FROM `" + t.Kalem + "` WHERE `" + tablo + "_id` = ?", id);
            Db.Sorgu("DELETE FROM `" + t.Ad + "` WHERE `id` = ?", id);
            foreach (var fn in Davranis.SilSonralar.GetValueOrDefault(tablo) ?? []) fn(k, this);
        });
        Degisti?.Invoke(tablo);
    }

    // ---------------- users, settings, notices ----------------

    static string Ozet(string sifre) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sifre)));

    public bool IlkCalisma => Db.DegerTam("SELECT COUNT(*) FROM `kullanici`") == 0;

    public long KullaniciOlustur(string ad, string eposta, string sifre, string rol)
    {
        Db.Sorgu("INSERT INTO `kullanici` (`ad`, `eposta`, `sifre`, `rol`) VALUES (?, ?, ?, ?)", ad, eposta.Trim().ToLowerInvariant(), Ozet(sifre), rol);
        return Db.DegerTam("SELECT last_insert_rowid()");
    }

    public string KullaniciAdi(long id) => Db.Satirlar("SELECT `ad` FROM `kullanici` WHERE `id` = ?", id).FirstOrDefault()?.Metin("ad") ?? "";

    public bool GirisYap(string eposta, string sifre)
    {
        var k = Db.Satirlar("SELECT * FROM `kullanici` WHERE `eposta` = ? AND `sifre` = ?", eposta.Trim().ToLowerInvariant(), Ozet(sifre)).FirstOrDefault();
        if (k != null) Kimlik = new Kimlik(Sema, k.Id, k.Metin("ad"), k.Metin("rol"));
        return k != null;
    }

    public string? Ayar(string anahtar) => Db.Satirlar("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar).FirstOrDefault()?.MetinVeyaNull("deger");

    public void AyarYaz(string anahtar, string? deger) =>
        Db.Sorgu("INSERT OR REPLACE INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?)", anahtar, deger);

    /// <summary>A sector setting, stored under "sektor_" + anahtar.</summary>
    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan) =>
        Cevir.SayisalMi(Ayar("sektor_" + anahtar)) ? Cevir.Ondalik(Ayar("sektor_" + anahtar)) : varsayilan;

    public void Bildir(string tur, string mesaj) => Bildirim?.Invoke(tur, mesaj);

    /// <summary>An in-app test assertion: fails the running test.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new DogrulamaBasarisiz(mesaj);
    }

    /// <summary>Loads the sector's demo data.</summary>
    public void DemoYukle()
    {
        foreach (var fn in Davranis.Demolar) Db.KayitNoktasi(() => fn(this));
    }
}
