/*
 * Holds the shared helpers for the business rules: text, number and date parsing, role checks,
 * option lists, unit and price-group pricing, the counter basket parser, product and
 * manual-movement save hooks, and the stock recomputation. Pricing flows from GrupFiyati, which
 * gives the group's base-unit price, to BirimFiyat and Carpan, which use BirimSatiri to apply a
 * unit's special price or factor. SepetCoz turns counter text into line records through KodBul and
 * Carpan. StokYenile derives stock, average cost and emanet from movement rows and undelivered
 * shipped sale lines, and the save hooks here and in the sales code call it after changing those
 * rows.
 */
using System.Globalization;
using CY.Veri;

namespace NalburiyePro;

/// <summary>Nalburiye Pro's own rules, part 1: helpers, units and prices, the basket, products and stock.</summary>
public static partial class BusinessRules
{
    /// <summary>
    /// Parses dates in GunFarki and numbers in SayiMi independently of the machine's culture.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ---------------- Helpers ----------------
    public static string Metin(object? x) => Cevir.Metin(x)?.Trim() ?? "";

    /// <summary>Reads "12,5", "12.5" and signed input; 0 when empty or unreadable.</summary>
    public static decimal Sayi(object? x) => Cevir.Ondalik(x);

    /// <summary>
    /// Defaults to 3 decimals and rounds halves away from zero, so 2.345 at 2 decimals gives 2.35,
    /// not 2.34.
    /// </summary>
    public static decimal Yuvarla(decimal x, int basamak = 3) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Keeps the first 10 characters, the date part of a yyyy-MM-dd timestamp. Shorter input is
    /// returned as is, and null becomes "".
    /// </summary>
    public static string Gun(string? zaman) => zaman is { Length: > 10 } ? zaman[..10] : zaman ?? "";

    /// <summary>
    /// Returns whole days from bas to bit, negative when bit is earlier. It returns 0 when either
    /// date does not parse.
    /// </summary>
    public static int GunFarki(string bas, string bit)
    {
        static DateTime? Oku(string s) => DateTime.TryParseExact(Gun(s), "yyyy-MM-dd", Inv, DateTimeStyles.None, out var t) ? t : null;
        return Oku(bas) is { } a && Oku(bit) is { } b ? (int)(b - a).TotalDays : 0;
    }

    /// <summary>
    /// The firma_adi setting when it is non-empty, else the sector brand's name.
    /// </summary>
    public static string Firma(Uygulama app)
        => app.Ayar("firma_adi") is { Length: > 0 } f ? f : app.Sektor.Marka.Ad;

    public static string? Rol(Uygulama app) => app.Kimlik.Rol;
    public static bool Yonetici(Uygulama app) => Rol(app) == "yonetici";
    /// <summary>
    /// Cost figures are visible only to the yonetici and muhasebe roles.
    /// </summary>
    public static bool MaliyetGorur(Uygulama app) => Rol(app) is "yonetici" or "muhasebe";

    /// <summary>WhatsApp link for a Turkish number (0532…, +90 532…, 532…); null without 10 usable digits.</summary>
    public static string? WaLink(string? tel, string mesaj)
    {
        // Only ASCII digits are kept, so spaces, "+" and dashes are removed.
        string d = new((tel ?? "").Where(char.IsAsciiDigit).ToArray());
        // Strips a leading 00 international prefix.
        if (d.StartsWith("00")) d = d[2..];
        // "90" followed by ten digits loses the 90, and "0" followed by ten digits loses the 0,
        // leaving the ten-digit national number.
        if (d.Length == 12 && d.StartsWith("90")) d = d[2..];
        else if (d.Length == 11 && d[0] == '0') d = d[1..];
        // Exactly ten digits are required, and the message is URL-escaped.
        return d.Length == 10 ? "https://wa.me/90" + d + "?text=" + Uri.EscapeDataString(mesaj) : null;
    }

    /// <summary>
    /// Pairs consecutive arguments as key and label; an odd trailing element is dropped.
    /// </summary>
    static KeyValuePair<string, string>[] Liste(params string[] x)
        => Enumerable.Range(0, x.Length / 2).Select(i => new KeyValuePair<string, string>(x[2 * i], x[2 * i + 1])).ToArray();

    // Keys and labels as in sema.json "secenekler".
    public static KeyValuePair<string, string>[] Odemeler { get; } = Liste("nakit", "Nakit", "kart", "Kredi kartı",
        "veresiye", "Veresiye (açık hesap)", "karma", "Karma (nakit + kart + veresiye)");
    /// <summary>
    /// An unknown code finds the default pair, whose Value is null, so the code itself is returned.
    /// </summary>
    public static string OdemeAdi(string kod) => Odemeler.FirstOrDefault(x => x.Key == kod).Value ?? kod;

    public static KeyValuePair<string, string>[] Kategoriler { get; } = Liste("hirdavat", "Hırdavat", "baglanti", "Bağlantı elemanları",
        "insaat", "İnşaat malzemesi", "yapi_kimyasali", "Yapı kimyasalı", "izolasyon", "İzolasyon", "demir", "İnşaat demiri",
        "boya", "Boya", "elektrik", "Elektrik", "tesisat", "Tesisat", "bahce", "Bahçe", "elektrikli_alet", "Elektrikli alet",
        "el_aletleri", "El aletleri", "is_guvenligi", "İş güvenliği");
    public static bool KategoriVar(string kod) => Kategoriler.Any(x => x.Key == kod);

    /// <summary>
    /// Unit code to display name; most names equal the code, e.g. metre shows as "m".
    /// </summary>
    static readonly Dictionary<string, string> Birimler = new(Liste("adet", "adet", "paket", "paket", "koli", "koli", "kutu", "kutu",
        "metre", "m", "m2", "m²", "kg", "kg", "ton", "ton", "torba", "torba", "palet", "palet", "boy", "boy", "top", "top",
        "makara", "makara", "cift", "çift", "lt", "lt"));
    /// <summary>
    /// An unknown code is shown as is, and null gives "".
    /// </summary>
    public static string BirimAdi(string? kod) => kod == null ? "" : Birimler.GetValueOrDefault(kod, kod);

    // ---------------- Units and prices ----------------
    public static decimal YukariYuvarla(decimal x, decimal adim)
    {
        // A step of zero or less falls back to 0.01.
        if (adim <= 0) adim = 0.01m;
        // Rounding to 6 decimals before Ceiling stops tiny excess from adding a step. Example:
        // 12.31 with a step of 0.25 gives 49.24, then 50 steps, so 12.50.
        return Math.Ceiling(Math.Round(x / adim, 6)) * adim;
    }

    /// <summary>
    /// The average cost when it is positive, else the net purchase cost; this can be 0 when neither
    /// is set.
    /// </summary>
    public static decimal Maliyet(Kayit u) => u.Ondalik("ortalama_maliyet") > 0 ? u.Ondalik("ortalama_maliyet") : u.Ondalik("net_alis_maliyeti");

    /// <summary>The customer's price group, else the default group, else null (plain retail).</summary>
    public static Kayit? Grup(Uygulama app, long? cariId)
    {
        // A missing customer, an unknown customer or one without a group gives 0.
        long gid = cariId > 0 ? app.Bul("cari", cariId.Value)?.Tam("fiyat_grubu_id") ?? 0 : 0;
        // The default group is the lowest-id group with varsayilan = 1, or null when there is
        // none.
        return (gid > 0 ? app.Bul("fiyat_grubu", gid) : null)
            ?? app.Listele("fiyat_grubu", new Kosul { ["varsayilan"] = 1 }, "id ASC", 1).FirstOrDefault();
    }

    // Turkish-safe case folding: I, ı, İ and i compare equal.
    static string Katla(object? s) => Metin(s).Replace('İ', 'i').Replace('I', 'i').Replace('ı', 'i').ToLowerInvariant();

    /// <summary>VAT-inclusive base-unit price of the product in the group.</summary>
    public static decimal GrupFiyati(Uygulama app, Kayit urun, Kayit? grup)
    {
        decimal perakende = urun.Ondalik("perakende_fiyat");
        // Without a group the price is plain retail.
        if (grup == null) return perakende;
        // The group's line rows act as brand and category exceptions.
        var istisnalar = app.Kalemler("fiyat_grubu", grup.Id);
        string marka = Katla(urun["marka"]), kategori = urun.Metin("kategori");
        // A brand row matches with the same category or no category, compared with case folded.
        // Failing that, a category-only row with the same category matches.
        var satir = (marka.Length > 0 ? istisnalar.FirstOrDefault(i => Katla(i["marka"]) == marka && (i.Bos("kategori") || i.Metin("kategori") == kategori)) : null)
            ?? istisnalar.FirstOrDefault(i => Katla(i["marka"]).Length == 0 && !i.Bos("kategori") && i.Metin("kategori") == kategori);
        // The exception's rate wins over the group's own rate.
        decimal oran = (satir ?? grup).Ondalik("oran"), fiyat;
        // "maliyet_ustu" marks up cost and adds VAT, e.g. cost 100, rate 30 and VAT 20 give 156.
        // Any other method discounts retail, e.g. 200 at 10 gives 180.
        if (grup.Metin("hesap_yontemi") == "maliyet_ustu")
        {
            decimal maliyet = Maliyet(urun);
            // Without a usable cost, retail applies.
            if (maliyet <= 0) return perakende;
            fiyat = maliyet * (1 + oran / 100) * (1 + urun.Ondalik("kdv_orani") / 100);
        }
        else fiyat = perakende * (1 - oran / 100);
        // The result is rounded up to the group's step before the retail cap is applied.
        fiyat = YukariYuvarla(fiyat, grup.Ondalik("yuvarlama_adimi"));
        // The group price never exceeds retail when a retail price is set.
        return perakende > 0 ? Math.Min(fiyat, perakende) : fiyat;
    }

    /// <summary>
    /// An empty unit or the base unit returns null, meaning factor 1. An undefined extra unit
    /// throws, which callers such as SepetCoz use to validate units.
    /// </summary>
    static Kayit? BirimSatiri(Uygulama app, Kayit urun, string? birim)
        => string.IsNullOrEmpty(birim) || birim == urun.Metin("ana_birim") ? null
            : app.Kalemler("urun", urun.Id).FirstOrDefault(b => b.Metin("birim") == birim)
              ?? throw new Hata(urun.Metin("ad") + " için \"" + BirimAdi(birim) + "\" birimi tanımlı değil.");

    /// <summary>Price of one unit: the unit's special price when set, else the base price × factor.</summary>
    public static decimal BirimFiyat(Uygulama app, Kayit urun, string? birim, Kayit? grup = null)
    {
        decimal taban = GrupFiyati(app, urun, grup);
        var b = BirimSatiri(app, urun, birim);
        if (b == null) return taban;
        // A unit's special price is used as is. Otherwise the base price is multiplied by the
        // factor, e.g. 12.50 × 24 = 300.00.
        return !b.Bos("ozel_satis_fiyati") ? b.Ondalik("ozel_satis_fiyati") : Yuvarla(taban * b.Ondalik("carpan"), 2);
    }

    public static decimal Carpan(Uygulama app, Kayit urun, string? birim) => BirimSatiri(app, urun, birim)?.Ondalik("carpan") ?? 1m;

    /// <summary>Shelf-label unit price, e.g. "239,60 ₺ / lt"; null without a content quantity.</summary>
    public static string? EtiketBirimFiyat(Kayit u)
    {
        decimal icerik = u.Ondalik("etiket_icerik");
        // Retail price divided by the content quantity, rounded to 2 decimals.
        return icerik > 0 ? TextFormat.ParaBicim(Yuvarla(u.Ondalik("perakende_fiyat") / icerik, 2), "₺") + " / " + u.Metin("etiket_icerik_birimi") : null;
    }

    /// <summary>
    /// Applies only when kesimli_satis is set and the roll length is positive.
    /// </summary>
    static decimal? TopBoyu(Kayit u) => !u.Bos("kesimli_satis") && u.Ondalik("top_boyu") > 0 ? u.Ondalik("top_boyu") : null;

    // "4 top + 50 m", "4 top", "50 m"
    static string TopMetni(Kayit u, decimal miktar, decimal boy, string ek)
    {
        // Example: 230 with a roll length of 50 gives 4 whole rolls and 30 left, so "4 top + 30
        // m".
        decimal tam = Math.Floor(miktar / boy), kalan = Yuvarla(miktar - tam * boy);
        string b = BirimAdi(u.Metin("ana_birim"));
        // Less than one roll shows only the remainder.
        if (tam == 0) return TextFormat.SayiKisa(kalan, 3) + " " + b + ek;
        return TextFormat.SayiKisa(tam, 3) + " top" + (kalan > 0 ? " + " + TextFormat.SayiKisa(kalan, 3) + " " + b + ek : "");
    }

    /// <summary>Stock of a cut-to-length product in rolls; null for other products.</summary>
    public static string? TopDurumu(Kayit u)
        => TopBoyu(u) is { } boy ? TopMetni(u, Math.Max(0, u.Ondalik("mevcut_stok")), boy, "") : null;

    /// <summary>Note on a cut-to-length basket line: whole rolls and/or the cut length.</summary>
    public static string? KesimNotu(Kayit u, decimal anaBirimMiktar)
        => TopBoyu(u) is not { } boy || anaBirimMiktar <= 0 ? null
            : anaBirimMiktar % boy == 0 ? TextFormat.SayiKisa(anaBirimMiktar / boy, 3) + " tam top, kesim yok"
            : "Kesim: " + TopMetni(u, anaBirimMiktar, boy, " kesilecek");

    // ---------------- Basket ----------------
    public sealed class KodSonucu
    {
        /// <summary>
        /// Urun stays null when nothing matches.
        /// </summary>
        public Kayit? Urun { get; set; }
        /// <summary>
        /// Birim is set only by a unit barcode match.
        /// </summary>
        public string? Birim { get; set; }
    }

    /// <summary>Exact match on product code, product barcode or unit barcode (which brings its unit).</summary>
    public static KodSonucu KodBul(Uygulama app, string kod, bool pasifDahil)
    {
        kod = kod.Trim();
        var sonuc = new KodSonucu();
        if (kod.Length == 0) return sonuc;
        // Inactive products are excluded unless pasifDahil is set; a null aktif counts as active.
        string aktif = pasifDahil ? "" : " AND IFNULL(u.`aktif`, 1) <> 0";
        // Matches the product code or barcode; when several match, the lowest id wins.
        long id = app.Db.DegerTam("SELECT u.`id` FROM `urun` u WHERE (u.`kod` = ? OR u.`barkod` = ?)" + aktif + " ORDER BY u.`id` LIMIT 1", kod, kod);
        if (id == 0)
        {
            // Falls back to a unit barcode, and that unit comes with the result.
            var b = app.Db.Satirlar("SELECT b.`urun_id`, b.`birim` FROM `urun_birim` b JOIN `urun` u ON u.`id` = b.`urun_id` WHERE b.`barkod` = ?" + aktif + " ORDER BY b.`id` LIMIT 1", kod).FirstOrDefault();
            if (b == null) return sonuc;
            id = b.Tam("urun_id");
            sonuc.Birim = b.MetinVeyaNull("birim");
        }
        sonuc.Urun = app.Bul("urun", id);
        return sonuc;
    }

    public sealed class Sepet
    {
        public List<Kayit> Kalemler { get; } = [];
        public List<string> Hatalar { get; } = [];
    }

    /// <summary>
    /// A comma is accepted as the decimal separator.
    /// </summary>
    static bool SayiMi(string s) => decimal.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, Inv, out _);

    /// <summary>Parses the counter basket: one scan per line, `KOD`, `3*KOD`, `KOD*12,5`, `2*KOD@koli`, `KOD#ETİKET` or `#ETİKET`
    /// (label for the line above). Same product, unit and label merge; errors are collected.</summary>
    public static Sepet SepetCoz(Uygulama app, string metin)
    {
        var sepet = new Sepet();
        // son is the last product line, which a following "#label" line attaches to.
        Kayit? son = null;
        int no = 0;
        foreach (string ham in metin.Split('\n'))
        {
            // Blank lines are still counted, so error numbers match the user's lines.
            no++;
            string satir = ham.Trim();
            if (satir.Length == 0) continue;
            string hata = "Satır " + no + " (" + satir + "): ";
            string? etiket = null, birim = null;
            int i = satir.IndexOf('#');
            if (i >= 0) { etiket = Metin(satir[(i + 1)..]); satir = satir[..i].Trim(); }
            if (satir.Length == 0)
            {
                // A bare label needs a product line directly before it. A failed line resets son,
                // so a label after it is reported as an error.
                if (son == null || etiket!.Length == 0) sepet.Hatalar.Add(hata + "etiket numarası bir ürün satırına eklenmeli.");
                else son["idis_etiket_no"] = etiket;
                continue;
            }
            son = null;
            i = satir.LastIndexOf('@');
            // The unit after the last "@" is lowercased.
            if (i >= 0) { birim = satir[(i + 1)..].Trim().ToLowerInvariant(); satir = satir[..i].Trim(); }
            string kod = satir;
            decimal miktar = 1;
            string[] p = satir.Split('*');
            if (p.Length > 2) { sepet.Hatalar.Add(hata + "satır biçimi okunamadı."); continue; }
            if (p.Length == 2)
            {
                // With two numeric parts, the first is the quantity only if the second is a known
                // code. So "5*10" uses code 10 when that exists, else code "5" with quantity 10. A
                // non-numeric quantity gives 0, which is rejected below.
                if (SayiMi(p[0]) && (!SayiMi(p[1]) || KodBul(app, p[1], true).Urun != null)) (miktar, kod) = (Sayi(p[0]), p[1]);
                else (kod, miktar) = (p[0], SayiMi(p[1]) ? Sayi(p[1]) : 0);
            }
            // Inactive products are found here too.
            var bul = KodBul(app, kod, true);
            if (bul.Urun == null) { sepet.Hatalar.Add(hata + "\"" + kod.Trim() + "\" kodlu ürün bulunamadı."); continue; }
            if (miktar <= 0) { sepet.Hatalar.Add(hata + "miktar sıfırdan büyük olmalı."); continue; }
            var u = bul.Urun;
            // The unit comes from an explicit "@unit", else from a unit barcode, else from the
            // base unit.
            birim ??= bul.Birim ?? u.MetinVeyaNull("ana_birim");
            // Carpan throws for an undefined unit, and that error is collected instead of stopping
            // the parse.
            try { Carpan(app, u, birim); }
            catch (Hata h) { sepet.Hatalar.Add(hata + h.Message); continue; }
            // Lines merge on product, unit and label, so scanning the same code twice gives a
            // quantity of 2.
            son = sepet.Kalemler.FirstOrDefault(k => k.Tam("urun_id") == u.Id && k.MetinVeyaNull("birim") == birim
                && k.MetinVeyaNull("idis_etiket_no") == (string.IsNullOrEmpty(etiket) ? null : etiket));
            if (son != null) { son["miktar"] = son.Ondalik("miktar") + miktar; continue; }
            son = new Kayit { ["urun_id"] = u.Id, ["miktar"] = miktar, ["birim"] = birim };
            if (!string.IsNullOrEmpty(etiket)) son["idis_etiket_no"] = etiket;
            sepet.Kalemler.Add(son);
        }
        return sepet;
    }

    // ---------------- Products and stock ----------------
    static readonly string[] FiyatAlanlari = ["perakende_fiyat", "alis_liste_fiyati", "alis_iskonto1", "alis_iskonto2", "net_alis_maliyeti"];
    /// <summary>
    /// Fields derived by StokYenile; UrunOnce copies them from the stored record so a form cannot
    /// overwrite them.
    /// </summary>
    static readonly string[] StokAlanlari = ["mevcut_stok", "emanet_stok", "ortalama_maliyet"];

    public static Kayit UrunOnce(Kayit u, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // Unit rows are validated only when they are submitted.
        if (kalemler != null)
        {
            var birimler = new HashSet<string>();
            var barkodlar = new HashSet<string>();
            // The card's own barcode is in the set, so a unit cannot reuse it.
            if (u.MetinVeyaNull("barkod") is { } ub) barkodlar.Add(ub.Trim());
            foreach (var k in kalemler)
            {
                string b = k.Metin("birim"), ad = BirimAdi(b);
                if (b.Length == 0) throw new Hata("Ek birim satırında birim seçilmeli.");
                if (b == u.Metin("ana_birim")) throw new Hata("Ana birim (" + ad + ") ek birim olarak tanımlanamaz.");
                if (!birimler.Add(b)) throw new Hata("\"" + ad + "\" birimi iki kez tanımlanmış.");
                if (k.Ondalik("carpan") <= 0) throw new Hata("\"" + ad + "\" biriminin çarpanı sıfırdan büyük olmalı.");
                if (k.Ondalik("ozel_satis_fiyati") < 0) throw new Hata("\"" + ad + "\" biriminin özel fiyatı negatif olamaz.");
                if (k.MetinVeyaNull("barkod") is { } kb && !barkodlar.Add(kb.Trim()))
                    throw new Hata("\"" + kb + "\" barkodu bu kartta birden fazla kez kullanılmış.");
            }
            // A new card uses id 0, so every other product and unit row is checked.
            long id = eski?.Id ?? 0;
            // Each barcode must be unused by other products and by their units.
            foreach (string bk in barkodlar)
                if (app.Db.DegerTam("SELECT COUNT(*) FROM `urun` WHERE `barkod` = ? AND `id` <> ?", bk, id)
                    + app.Db.DegerTam("SELECT COUNT(*) FROM `urun_birim` WHERE `barkod` = ? AND `urun_id` <> ?", bk, id) > 0)
                    throw new Hata("\"" + bk + "\" barkodu başka bir stok kartında kullanılıyor.");
        }
        // The net is recomputed only for a new card or when the list price, a discount or the currency changes.
        if (!u.Bos("alis_liste_fiyati") && (eski == null || u.Metin("alis_doviz") != eski.Metin("alis_doviz")
            || new[] { "alis_liste_fiyati", "alis_iskonto1", "alis_iskonto2" }.Any(a => u.Ondalik(a) != eski.Ondalik(a))))
        {
            // A missing currency means TRY, with a rate of 1.
            string doviz = u.MetinVeyaNull("alis_doviz") ?? "TRY";
            // The USD and EUR rates come from sector settings, with built-in defaults.
            decimal kur = doviz == "USD" ? app.SektorAyarOndalik("usd_kur", 44.1m) : doviz == "EUR" ? app.SektorAyarOndalik("eur_kur", 51.4m) : 1m;
            // Example: a list price of 100 with discounts of 10 and 5 at rate 1 gives 100 × 0.9 ×
            // 0.95 = 85.50.
            u["net_alis_maliyeti"] = Yuvarla(u.Ondalik("alis_liste_fiyati") * (1 - u.Ondalik("alis_iskonto1") / 100)
                * (1 - u.Ondalik("alis_iskonto2") / 100) * kur, 2);
        }
        if (eski != null)
        {
            foreach (string a in StokAlanlari) u[a] = eski[a];
            // A retail price change flags the card for a new shelf label and records the day.
            if (u.Ondalik("perakende_fiyat") != eski.Ondalik("perakende_fiyat"))
            {
                u["etiket_bekliyor"] = 1;
                u["son_fiyat_degisim"] = TextFormat.Bugun();
            }
        }
        return u;
    }

    public static void UrunSonra(Kayit u, Kayit? eski, Uygulama app)
    {
        // A new card gets its stock fields computed. An edit writes price history when any price
        // field changed.
        if (eski == null) StokYenile(app, u.Id);
        else if (FiyatAlanlari.Any(a => u.Ondalik(a) != eski.Ondalik(a))) FiyatGecmisiYaz(app, eski, u, "elle", null, null);
    }

    static readonly string[] ElleTurler = ["acilis", "fire", "sayim_farki", "duzeltme"];

    /// <summary>Manual stock movement: fire is always an outflow, acilis an inflow, others keep their sign.</summary>
    public static Kayit HareketOnce(Kayit h, Kayit? eski, Uygulama app)
    {
        // Movements created by documents cannot be edited here; a null kaynak_tur counts as
        // manual.
        if (eski != null && (eski.MetinVeyaNull("kaynak_tur") ?? "elle") != "elle")
            throw new Hata("Belgeden oluşan stok hareketi değiştirilemez; kaynak satış ya da alışı düzenleyin.");
        string tur = h.Metin("tur");
        if (!ElleTurler.Contains(tur))
            throw new Hata("Elle yalnızca açılış, fire, sayım farkı ya da düzeltme hareketi girilir; satış ve alış belgeden oluşur.");
        decimal m = h.Ondalik("miktar");
        // fire always goes out, acilis always comes in, and the other types keep the sign entered.
        h["miktar"] = tur == "fire" ? -Math.Abs(m) : tur == "acilis" ? Math.Abs(m) : m;
        h["kaynak_tur"] = "elle";
        if (h.Bos("tarih")) h["tarih"] = TextFormat.Simdi();
        // An inflow without a cost takes the net purchase cost, else Maliyet, so that it counts in
        // the average cost.
        if (h.Ondalik("miktar") > 0 && h.Ondalik("birim_maliyet") <= 0 && app.Bul("urun", h.Tam("urun_id")) is { } u)
        {
            decimal maliyet = u.Ondalik("net_alis_maliyeti") > 0 ? u.Ondalik("net_alis_maliyeti") : Maliyet(u);
            if (maliyet > 0) h["birim_maliyet"] = maliyet;
        }
        return h;
    }

    /// <summary>Stock from movements, weighted average cost of costed inflows, emanet from undelivered site sales.</summary>
    public static void StokYenile(Uygulama app, long urunId)
    {
        // Ids of zero or less are ignored.
        if (urunId <= 0) return;
        // Stock is the sum of all movements. Average cost is Σ(quantity × cost) / Σ quantity over
        // costed inflows, e.g. 10 at 5 and 30 at 7 give 6.5, or 0 when there are none. Emanet sums
        // base quantity minus delivered, floored at 0 per line, over shipped sales that are not
        // returns.
        app.Db.Sorgu(
            "UPDATE `urun` SET `mevcut_stok` = (SELECT IFNULL(SUM(`miktar`), 0) FROM `stok_hareket` WHERE `urun_id` = ?), " +
            "`ortalama_maliyet` = (SELECT IFNULL(ROUND(SUM(`miktar` * `birim_maliyet`) / SUM(`miktar`), 4), 0) FROM `stok_hareket` " +
            "WHERE `urun_id` = ? AND `miktar` > 0 AND `birim_maliyet` > 0), " +
            "`emanet_stok` = (SELECT IFNULL(SUM(MAX(0, IFNULL(k.`ana_birim_miktar`, 0) - IFNULL(k.`teslim_edilen`, 0))), 0) " +
            "FROM `satis_kalem` k JOIN `satis` s ON s.`id` = k.`satis_id` " +
            "WHERE k.`urun_id` = ? AND s.`teslim_sekli` = 'sevk' AND IFNULL(s.`tur`, '') <> 'iade') WHERE `id` = ?",
            urunId, urunId, urunId, urunId);
    }
}
