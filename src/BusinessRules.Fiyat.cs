/*
 * Changes product prices through three routes: a filtered bulk change, a supplier price-list
 * import, and an undo of a past change. TopluHesapla and AktarimHazirla only compute preview rows.
 * TopluUygula and AktarimUygula then write the rows they are given inside app.Db.KayitNoktasi, all
 * under one operation number from YeniIslemNo. Each write goes through FiyatYaz, which updates the
 * urun row and adds a fiyat_degisim row holding the old and new value of every GecmisAlanlari
 * field. GeriAl reads those old values back under a new number. The import matches rows by
 * supplier code, then barcode, then name similarity using Tokenler and Benzerlik.
 */
using System.Text;
using CY.Veri;

namespace NalburiyePro;

// Part 4: bulk price changes, price history and undo, supplier price-list import.
public static partial class BusinessRules
{
    // The currency and its rate link are kept too, so that an undo puts back what an import switched.
    static readonly string[] GecmisAlanlari = ["perakende_fiyat", "alis_liste_fiyati", "alis_iskonto1", "alis_iskonto2", "net_alis_maliyeti", "alis_doviz", "fiyat_kura_bagli"];
    const int ListeBasamak = 4, NetBasamak = 2;   // as UrunOnce (net) and AlisSonra (list price) round

    // ─── Price history ───
    static object? Deger(object? x) => x is null or "" ? null : x is string s && !Cevir.SayisalMi(s) ? s : Sayi(x);

    /// <summary>
    /// The column list is built at run time: 6 fixed columns plus an eski_ and a yeni_ column for
    /// each of the 7 tracked fields, 20 in all.
    /// </summary>
    public static void FiyatGecmisiYaz(Uygulama app, Kayit eski, Kayit yeni, string kaynak, string? islemNo, string? aciklama)
    {
        var alanlar = new List<string> { "urun_id", "islem_no", "kaynak", "tarih", "aciklama", "geri_alindi" };
        var p = new List<object?> { Cevir.Tam(yeni["id"] ?? eski["id"]), islemNo, kaynak, TextFormat.Simdi(), aciklama, 0 };
        foreach (var a in GecmisAlanlari)
        {
            alanlar.Add("eski_" + a); p.Add(Deger(eski[a]));
            // A field missing from yeni records its old value on both sides, so each history row
            // is a full snapshot that GeriAl can restore.
            alanlar.Add("yeni_" + a); p.Add(Deger(yeni.ContainsKey(a) ? yeni[a] : eski[a]));
        }
        app.Db.Sorgu("INSERT INTO `fiyat_degisim` (" + string.Join(", ", alanlar.Select(a => "`" + a + "`")) +
                     ") VALUES (" + string.Join(", ", alanlar.Select(_ => "?")) + ")", p.ToArray());
    }

    public static void FiyatYaz(Uygulama app, Kayit urun, Kayit yeni, string kaynak, string? islemNo, string? aciklama)
    {
        var alanlar = GecmisAlanlari.Where(yeni.ContainsKey).ToList();
        var set = alanlar.Select(a => "`" + a + "` = ?").ToList();
        var p = alanlar.Select(a => Deger(yeni[a])).ToList();
        // Only a real change to the retail price flags the product for a new label and stamps
        // today's date.
        if (yeni.ContainsKey("perakende_fiyat") && Sayi(yeni["perakende_fiyat"]) != urun.Ondalik("perakende_fiyat"))
        {
            set.Add("`etiket_bekliyor` = 1"); set.Add("`son_fiyat_degisim` = ?"); p.Add(TextFormat.Bugun());
        }
        // With no tracked field to set, the UPDATE is skipped, but the history row is still
        // written.
        if (set.Count > 0)
        {
            p.Add(urun.Id);
            app.Db.Sorgu("UPDATE `urun` SET " + string.Join(", ", set) + " WHERE `id` = ?", p.ToArray());
        }
        FiyatGecmisiYaz(app, urun, yeni, kaynak, islemNo, aciklama);
    }

    /// <summary>
    /// The number is the highest history id plus one, so a max id of 41 gives FD-00042. It must be
    /// taken before the operation inserts its own rows.
    /// </summary>
    static string YeniIslemNo(Uygulama app) =>
        "FD-" + (app.Db.DegerTam("SELECT IFNULL(MAX(`id`), 0) + 1 FROM `fiyat_degisim`")).ToString("00000");

    // ─── Rounding steps ───
    public static KeyValuePair<string, string>[] Yuvarlamalar { get; } =
    [
        new("0.01", "Kuruş (0,01)"), new("0.1", "10 kuruş"), new("0.25", "25 kuruş"), new("0.5", "50 kuruş"),
        new("1", "1 ₺"), new("5", "5 ₺")];

    /// <summary>
    /// Unparseable, zero or negative input falls back to a step of 0.01.
    /// </summary>
    public static decimal AdimCoz(string? anahtar) =>
        decimal.TryParse(anahtar, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0 ? d : 0.01m;

    /// <summary>
    /// The reverse of AdimCoz: 0.50 gives "0.5", 5.00 gives "5", and a non-positive step gives
    /// "0.01".
    /// </summary>
    public static string AdimAnahtar(decimal adim) => (adim > 0 ? adim : 0.01m).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    // ─── Bulk price change ───
    public sealed class TopluFiltre
    {
        public long? TedarikciId { get; set; }
        public string? Kategori { get; set; }
        public string? Marka { get; set; }
        /// <summary>
        /// When set, only products with fiyat_kura_bagli = 1 are included.
        /// </summary>
        public bool SadeceKur { get; set; }
        /// <summary>
        /// Yontem chooses "kur", "marj", or any other value for a percentage change by Oran. Hedef
        /// limits the percentage change to "satis" or "alis" prices; any other value changes both.
        /// </summary>
        public string Yontem { get; set; } = "yuzde";
        public string Hedef { get; set; } = "satis";
        public decimal Oran { get; set; }
        /// <summary>
        /// Usd and Eur of 0 fall back to the rates stored in the sector settings.
        /// </summary>
        public decimal Usd { get; set; }
        public decimal Eur { get; set; }
        public decimal Adim { get; set; }
    }

    /// <summary>
    /// EskiAlis and YeniAlis hold the net purchase cost, not the list price.
    /// </summary>
    public sealed record TopluSatir(Kayit Urun, decimal EskiSatis, decimal YeniSatis, decimal EskiAlis, decimal YeniAlis, decimal YeniListe)
    {
        /// <summary>
        /// Example: a retail price going from 100 to 110 gives 10%. With 5 in stock, Etki is 50. An
        /// old price of 0 gives 0%.
        /// </summary>
        public decimal FarkYuzde => EskiSatis == 0 ? 0 : Yuvarla((YeniSatis - EskiSatis) / EskiSatis * 100, 2);
        public decimal Etki => Yuvarla((YeniSatis - EskiSatis) * Urun.Ondalik("mevcut_stok"), 2);
    }

    public static List<TopluSatir> TopluHesapla(Uygulama app, TopluFiltre f)
    {
        var k = new Kosul { ["aktif"] = 1 };
        if (f.TedarikciId > 0) k["tedarikci_id"] = f.TedarikciId;
        if (!string.IsNullOrEmpty(f.Kategori)) k["kategori"] = f.Kategori;
        if (f.SadeceKur) k["fiyat_kura_bagli"] = 1;
        string marka = Sadele(Metin(f.Marka));
        decimal usd = f.Usd > 0 ? f.Usd : app.SektorAyarOndalik("usd_kur", 44.1m);
        decimal eur = f.Eur > 0 ? f.Eur : app.SektorAyarOndalik("eur_kur", 51.4m);
        decimal carpan = 1 + f.Oran / 100;
        var sonuc = new List<TopluSatir>();
        foreach (var u in app.Listele("urun", k, "ad ASC"))
        {
            // The brand filter is a substring match after both sides are folded by Sadele.
            if (marka != "" && !Sadele(u.Metin("marka")).Contains(marka)) continue;
            decimal satis = u.Ondalik("perakende_fiyat"), liste = u.Ondalik("alis_liste_fiyati"), net = u.Ondalik("net_alis_maliyeti");
            decimal ySatis = satis, yListe = liste, yNet = net;
            switch (f.Yontem)
            {
                case "kur":
                    // Only USD and EUR products are repriced by rate. The continue skips other
                    // products entirely.
                    decimal kur = u.Metin("alis_doviz") switch { "USD" => usd, "EUR" => eur, _ => 0 };
                    if (kur == 0) continue;
                    // The net cost is rebuilt from the stored list price and both discounts at the
                    // new rate.
                    yNet = Yuvarla(liste * (1 - u.Ondalik("alis_iskonto1") / 100) * (1 - u.Ondalik("alis_iskonto2") / 100) * kur, NetBasamak);
                    // The retail price moves in proportion to the net cost and is left alone when
                    // there was no old net cost.
                    if (yNet != net && net > 0) ySatis = YukariYuvarla(satis * yNet / net, f.Adim);
                    break;
                case "marj":
                    if (net <= 0) continue;
                    // A positive Oran overrides each product's own kar_marji.
                    decimal m = f.Oran > 0 ? f.Oran : u.Ondalik("kar_marji");
                    ySatis = YukariYuvarla(net * (1 + m / 100) * (1 + u.Ondalik("kdv_orani") / 100), f.Adim);
                    break;
                default:
                    // Example: with Oran 10, a retail price of 50 becomes 55 before YukariYuvarla
                    // applies the Adim step.
                    if (f.Hedef != "alis") ySatis = YukariYuvarla(satis * carpan, f.Adim);
                    if (f.Hedef != "satis") { yListe = Yuvarla(liste * carpan, ListeBasamak); yNet = Yuvarla(net * carpan, NetBasamak); }
                    break;
            }
            // Products whose three prices are unchanged are left out of the preview.
            if (ySatis != satis || yListe != liste || yNet != net)
                sonuc.Add(new TopluSatir(u, satis, ySatis, net, yNet, yListe));
        }
        return sonuc;
    }

    public static string TopluUygula(Uygulama app, IEnumerable<TopluSatir> satirlar, string kaynak, string? aciklama) =>
        app.Db.KayitNoktasi(() =>
        {
            // One operation number covers the whole batch, so GeriAl can undo it as a unit.
            string no = YeniIslemNo(app);
            foreach (var s in satirlar)
            {
                var yeni = new Kayit();
                if (s.YeniSatis != s.EskiSatis) yeni["perakende_fiyat"] = s.YeniSatis;
                // The list price is compared with the product record, because TopluSatir does not
                // carry the old list price.
                if (s.YeniListe != s.Urun.Ondalik("alis_liste_fiyati")) yeni["alis_liste_fiyati"] = s.YeniListe;
                if (s.YeniAlis != s.EskiAlis) yeni["net_alis_maliyeti"] = s.YeniAlis;
                FiyatYaz(app, s.Urun, yeni, kaynak, no, aciklama);
            }
            return no;
        });

    public static int GeriAl(Uygulama app, string islemNo) =>
        app.Db.KayitNoktasi(() =>
        {
            // Undo rows and rows already undone are excluded. Newest-first order means that when
            // one product changed twice, its earliest old values are written last and remain.
            var satirlar = app.Db.Satirlar("SELECT * FROM `fiyat_degisim` WHERE `islem_no` = ? AND `kaynak` <> 'geri_alma' " +
                                           "AND IFNULL(`geri_alindi`, 0) = 0 ORDER BY `id` DESC", islemNo);
            if (satirlar.Count == 0) throw new Hata(islemNo + " işleminde geri alınacak fiyat değişikliği yok.");
            string no = YeniIslemNo(app);
            int n = 0;
            foreach (var r in satirlar)
            {
                // Each row is marked as undone even when its product no longer exists. The count
                // only includes products that were restored.
                app.Db.Sorgu("UPDATE `fiyat_degisim` SET `geri_alindi` = 1 WHERE `id` = ?", r.Id);
                var u = app.Bul("urun", r.Tam("urun_id"));
                if (u == null) continue;
                var yeni = new Kayit();
                // All 7 tracked fields are restored, including the currency and rate link that an
                // import may have switched.
                foreach (var a in GecmisAlanlari) yeni[a] = r["eski_" + a];
                // These rows are logged as geri_alma under a new number, so calling GeriAl on that
                // number finds nothing and throws.
                FiyatYaz(app, u, yeni, "geri_alma", no, islemNo + " geri alındı");
                n++;
            }
            return n;
        });

    // ─── Price-list import ───
    public static List<string[]> CsvCoz(string? metin)
    {
        var sonuc = new List<string[]>();
        metin ??= "";
        // The delimiter is chosen from the first non-blank line after quoted parts are removed, so
        // delimiters inside quotes are not counted. Tab wins over semicolon, and semicolon over
        // comma.
        string ilk = System.Text.RegularExpressions.Regex.Replace(metin.Split('\n').FirstOrDefault(s => s.Trim() != "") ?? "", "\"[^\"]*\"", "");
        char ayrac = ilk.Contains('\t') ? '\t' : ilk.Contains(';') ? ';' : ',';
        var hucreler = new List<string>();
        var h = new StringBuilder();
        bool tirnak = false;
        void SatirBitir()
        {
            hucreler.Add(h.ToString()); h.Clear();
            // A row is kept when it has more than one cell or a single non-blank cell, so blank
            // lines and a trailing newline produce no row.
            if (hucreler.Count > 1 || hucreler[0].Trim() != "") sonuc.Add(hucreler.ToArray());
            hucreler.Clear();
        }
        for (int i = 0; i < metin.Length; i++)
        {
            char c = metin[i];
            if (tirnak)
            {
                // Inside quotes, a doubled quote gives one literal quote and newlines stay in the
                // cell: "x""y" gives x"y.
                if (c != '"') h.Append(c);
                else if (i + 1 < metin.Length && metin[i + 1] == '"') { h.Append('"'); i++; }
                else tirnak = false;
            }
            else if (c == '"') tirnak = true;
            else if (c == ayrac) { hucreler.Add(h.ToString()); h.Clear(); }
            else if (c == '\n') SatirBitir();
            else if (c != '\r') h.Append(c);
        }
        // This flushes the last line when the text does not end with a newline.
        SatirBitir();
        return sonuc;
    }

    /// <summary>KdvDahil: list prices include VAT; EkIskonto: a second discount for every row (alis_iskonto2).</summary>
    public sealed record AktarimAyar(bool KdvDahil, string Doviz, decimal Kur, decimal EkIskonto, string SatisKurali, decimal Adim);

    public sealed class AktarimSatiri
    {
        public bool Onay { get; set; }
        public string Kod = "", Barkod = "", Ad = "";
        public decimal Fiyat, Iskonto;
        public Kayit? Urun;
        public string Eslesme = "";   // kod, barkod, ad (Puan < 85: suggestion) or "" (none)
        /// <summary>
        /// Puan is 100 for a code or barcode match, the Benzerlik score for a name match, and 0
        /// otherwise.
        /// </summary>
        public int Puan;
        public decimal EskiListe, YeniListe, EskiNet, YeniNet, EskiSatis, YeniSatis;
        public string? Not;
        public decimal FarkYuzde => EskiNet == 0 ? 0 : Yuvarla((YeniNet - EskiNet) / EskiNet * 100, 2);
    }

    public static List<AktarimSatiri> AktarimHazirla(Uygulama app, long tedarikciId, IEnumerable<IReadOnlyList<string>> satirlar,
        IReadOnlyDictionary<string, int> kolon, AktarimAyar ayar)
    {
        var urunler = app.Listele("urun", new Kosul { ["tedarikci_id"] = tedarikciId, ["aktif"] = 1 }, "ad ASC");
        // kolon maps a field to a 1-based column number. A missing or out-of-range column reads as
        // an empty string.
        string Hucre(IReadOnlyList<string> r, string ad) =>
            kolon.TryGetValue(ad, out int i) && i >= 1 && i <= r.Count ? r[i - 1].Trim() : "";
        var sonuc = new List<AktarimSatiri>();
        var kullanilan = new HashSet<long>();
        foreach (var r in satirlar)
        {
            var s = new AktarimSatiri { Kod = Hucre(r, "kod"), Barkod = Hucre(r, "barkod"), Ad = Hucre(r, "ad"),
                Fiyat = Sayi(Hucre(r, "fiyat")), Iskonto = Sayi(Hucre(r, "iskonto")) };
            if (s.Kod == "" && s.Barkod == "" && s.Ad == "") continue;
            // A code match compares the trimmed supplier code without regard to case. A barcode
            // match must be exact.
            s.Urun = s.Kod == "" ? null : urunler.FirstOrDefault(u => string.Equals(u.Metin("tedarikci_kodu").Trim(), s.Kod, StringComparison.OrdinalIgnoreCase));
            if (s.Urun != null) s.Eslesme = "kod";
            else if (s.Barkod != "" && (s.Urun = urunler.FirstOrDefault(u => u.Metin("barkod") == s.Barkod)) != null) s.Eslesme = "barkod";
            if (s.Urun != null) { s.Puan = 100; kullanilan.Add(s.Urun.Id); }
            sonuc.Add(s);
        }
        // Names are matched only against the products no code or barcode claimed.
        var adaylar = urunler.Where(u => !kullanilan.Contains(u.Id)).Select(u => (U: u, T: Tokenler(u.Metin("ad")), M: Tokenler(u.Metin("marka")))).ToList();
        foreach (var s in sonuc.Where(s => s.Urun == null && s.Ad != ""))
        {
            var t = Tokenler(s.Ad);
            var en = adaylar.Select(a => (a.U, P: Benzerlik(t, a.T, a.M))).OrderByDescending(a => a.P).FirstOrDefault();
            // The best-scoring product not yet claimed by code or barcode is accepted at a score
            // of 60 or more.
            if (en.U != null && en.P >= 60) { s.Urun = en.U; s.Eslesme = "ad"; s.Puan = en.P; }
        }
        // TRY uses a rate of 1. Otherwise a positive rate from the import settings is used, or
        // else the stored EUR or USD rate.
        decimal kur = ayar.Doviz == "TRY" ? 1 : ayar.Kur > 0 ? ayar.Kur : app.SektorAyarOndalik(ayar.Doviz == "EUR" ? "eur_kur" : "usd_kur", ayar.Doviz == "EUR" ? 51.4m : 44.1m);
        foreach (var s in sonuc)
        {
            var u = s.Urun;
            if (u == null) { s.Not = "Tedarikçinin ürünlerinde eşleşen yok."; continue; }
            decimal tc = u.Ondalik("tedarikci_carpan") > 0 ? u.Ondalik("tedarikci_carpan") : 1, kdv = 1 + u.Ondalik("kdv_orani") / 100;
            s.EskiListe = u.Ondalik("alis_liste_fiyati"); s.EskiNet = u.Ondalik("net_alis_maliyeti"); s.EskiSatis = u.Ondalik("perakende_fiyat");
            // Example: a price of 120 including VAT, with carpan 1 and 20% VAT, gives a list price
            // of 100.
            s.YeniListe = Yuvarla(s.Fiyat / tc / (ayar.KdvDahil ? kdv : 1), ListeBasamak);
            // Continuing the example: 100 × 0.9 × 0.95 at rate 1 gives a net cost of 85.5.
            s.YeniNet = Yuvarla(s.YeniListe * (1 - s.Iskonto / 100) * (1 - ayar.EkIskonto / 100) * kur, NetBasamak);
            decimal marj = YukariYuvarla(s.YeniNet * (1 + u.Ondalik("kar_marji") / 100) * kdv, ayar.Adim);
            s.YeniSatis = ayar.SatisKurali switch
            {
                "ayni_oranda_artir" => s.YeniNet == s.EskiNet ? s.EskiSatis : s.EskiNet > 0 ? YukariYuvarla(s.EskiSatis * s.YeniNet / s.EskiNet, ayar.Adim) : marj,
                "marj" => marj,
                _ => s.EskiSatis,
            };
            // Only confident matches with a readable price start out ticked. Lower-scored
            // suggestions need to be ticked by hand.
            s.Onay = s.Puan >= 85 && s.Fiyat > 0;
            s.Not = s.Fiyat <= 0 ? "Fiyat okunamadı." : s.Puan < 85 ? "Öneri: ad benzerliği %" + s.Puan + ", kontrol edip onaylayın."
                : s.Eslesme != "kod" && s.Kod != "" ? "Tedarikçi kodu karta yazılacak." : null;
        }
        return sonuc;
    }

    public static string AktarimUygula(Uygulama app, long tedarikciId, IEnumerable<AktarimSatiri> satirlar, AktarimAyar ayar) =>
        app.Db.KayitNoktasi(() =>
        {
            string no = YeniIslemNo(app), aciklama = "Fiyat listesi: " + app.GorunumAdi("cari", tedarikciId);
            // Every row that has a product is written, so the caller decides which rows to pass
            // in.
            foreach (var s in satirlar.Where(s => s.Urun != null))
            {
                var u = s.Urun!;
                var yeni = new Kayit
                {
                    ["alis_liste_fiyati"] = s.YeniListe, ["alis_iskonto1"] = s.Iskonto, ["alis_iskonto2"] = ayar.EkIskonto,
                    ["net_alis_maliyeti"] = s.YeniNet, ["perakende_fiyat"] = s.YeniSatis,
                };
                // A product with no currency counts as TRY. When the list's currency differs, the
                // currency and the rate link are switched and recorded for undo.
                if ((u.MetinVeyaNull("alis_doviz") ?? "TRY") != ayar.Doviz)
                {
                    yeni["alis_doviz"] = ayar.Doviz; yeni["fiyat_kura_bagli"] = ayar.Doviz == "TRY" ? 0 : 1;
                }
                FiyatYaz(app, u, yeni, "aktarim", no, aciklama);
                // When a row matched by barcode or name carries a supplier code, that code is
                // written to the product so the next import matches it by code.
                if (s.Eslesme != "kod" && s.Kod != "")
                    app.Db.Sorgu("UPDATE `urun` SET `tedarikci_kodu` = ? WHERE `id` = ?", s.Kod, u.Id);
            }
            return no;
        });

    // ─── Name similarity ───
    static readonly HashSet<string> BirimSozcukleri = ["mm", "cm", "m", "mt", "lt", "ml", "kg", "gr", "adet"];

    /// <summary>
    /// Turkish letters fold to ASCII and everything is lowercased: "ŞEKER" becomes "seker".
    /// </summary>
    static string Sadele(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            int i = "çğıöşüâîûÇĞİÖŞÜÂÎÛI".IndexOf(c);
            sb.Append(i >= 0 ? "cgiosuaiucgiosuaiui"[i] : char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>Folded, distinct tokens; dimensions joined (6 X 60 → 6x60, 2,5 → 2.5), bare units dropped.</summary>
    public static List<string> Tokenler(string? metin)
    {
        string s = Sadele(Metin(metin));
        // Example: "Vida 4,2 x 16 mm" becomes "vida 4.2x16 mm", which splits into the tokens vida
        // and 4.2x16.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"(\d)\s*[x*×]\s*(?=\d)", "$1x");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"(\d)[,.](?=\d)", "$1.");
        // The text is split on any character outside letters, digits, dot, x and slash, and on a
        // dot or slash that is not between digits.
        return System.Text.RegularExpressions.Regex.Split(s, @"[^a-z0-9.x/]+|(?<!\d)[./]|[./](?!\d)")
            .Where(t => t != "" && !BirimSozcukleri.Contains(t)).Distinct().ToList();
    }

    /// <summary>0–100 (Dice over tokens, a word matching its stem: vida ~ vidasi); differing dimensions give 0.
    /// Tokens in <paramref name="yoksay"/> (e.g. the brand) are left out on both sides.</summary>
    public static int Benzerlik(IReadOnlyList<string> a, IReadOnlyList<string> b, IEnumerable<string>? yoksay)
    {
        // Tokens from yoksay are removed from both lists before they are compared.
        var haric = new HashSet<string>(yoksay ?? []);
        var x = a.Where(t => !haric.Contains(t)).ToList();
        var y = b.Where(t => !haric.Contains(t)).ToList();
        if (x.Count == 0 || y.Count == 0) return 0;
        var olcuX = x.Where(t => t.Any(char.IsDigit)).ToHashSet();
        var olcuY = y.Where(t => t.Any(char.IsDigit)).ToHashSet();
        // Number-bearing tokens act as a veto only when both sides have them. If only one side
        // does, no veto applies.
        if (olcuX.Count > 0 && olcuY.Count > 0 && !olcuX.SetEquals(olcuY)) return 0;
        var kalan = new List<string>(y);
        int ortak = 0;
        foreach (var t in x)
        {
            // A token matches an equal one, or for words of 4 or more letters one that starts with
            // it. Each token on the other side is used at most once.
            int i = kalan.FindIndex(u => u == t || (!t.Any(char.IsDigit) && !u.Any(char.IsDigit) && Math.Min(t.Length, u.Length) >= 4
                                                    && (t.StartsWith(u, StringComparison.Ordinal) || u.StartsWith(t, StringComparison.Ordinal))));
            if (i >= 0) { ortak++; kalan.RemoveAt(i); }
        }
        // Example: [vida, 4.2x16, sunta] against [vidasi, 4.2x16] shares 2 tokens, giving 200 × 2
        // / 5 = 80.
        return (int)Math.Round(200m * ortak / (x.Count + y.Count), MidpointRounding.AwayFromZero);
    }
}
