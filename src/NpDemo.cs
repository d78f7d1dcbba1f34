/*
 * Loads a demo dataset for a building-supplies store through the app's save calls. Settings,
 * users, cash and bank accounts, price groups, suppliers, customers, sites and products with
 * opening stock are saved straight away, and each returned id is kept in a keyed dictionary for
 * later lookups. Purchases, sales, returns, dispatches, quotes, payments, cheque updates and stock
 * corrections over the last 120 days are not saved immediately. They are queued as closures tagged
 * with a day offset and an insertion number, then run in that order, so an event can read ids that
 * earlier events stored in refler. After the timeline runs, one price is corrected, a 6% increase
 * is applied to the paint category and a supplier catalog is imported from CSV text.
 */
namespace NalburiyePro;

using System.Globalization;

using CY.Veri;

/// <summary>
/// Demo verisi.
/// </summary>
public static class NpDemo {

    /// <summary>
    /// Used for every ToString in this class, so dates come out as yyyy-MM-dd and numbers as
    /// zero-padded ASCII digits whatever the machine's regional settings are.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Demir kalemlerine yazilacak IDIS etiket numarasi.</summary>
    internal static string CreateIdisLabelNo() => "KRD-" + Saat.Simdi.ToString("yy", Inv)
        + "-" + Demo.Sayi(100000, 999999).ToString(Inv);

    /// <summary>Toplu faturalara ortak baslik: toptan, acik hesap, sevkli.</summary>
    internal static Kayit WithSaleDefaults(Kayit ek) => new Kayit {
        ["tur"] = "toptan_fatura",
        ["odeme_tipi"] = "veresiye",
        ["teslim_sekli"] = "sevk"
    }.Birlestir(ek);

    /// <summary>
    /// One catalog row, read by position in the product loop. Alis is the purchase list price in
    /// Doviz, I1 and I2 map to alis_iskonto1/2, Fiyat to perakende_fiyat, Min/Max to the stock
    /// bounds, and Acilis is the opening stock quantity. Each Birimler entry is an extra unit with
    /// its multiplier to the main unit and a special price, where 0 means none.
    /// </summary>
    private sealed record UrunTanimi(
        string Anahtar, string Ad, string Marka, string Kategori, string Birim, string Raf,
        string Tedarikci, string TedKod, string Doviz,
        decimal Alis, decimal I1, decimal I2, decimal Marj, decimal Fiyat,
        decimal Min, decimal Max, int TedarikGun, decimal Acilis,
        (string Birim, decimal Carpan, decimal OzelFiyat)[] Birimler);

    /// <summary>
    /// Saves master data in dependency order, because each step reads ids returned by earlier ones:
    /// price groups and plasiyer before customers, customers before sites, suppliers before
    /// products. A misspelled key in any of the dictionaries throws KeyNotFoundException. If that
    /// happens inside a queued event, it throws while the timeline loop runs, after earlier events
    /// are already saved.
    /// </summary>
    public static void Yukle(Uygulama app) {
        // Called before any other Demo helper in this method, so every Demo.Sayi, Iban, Telefon,
        // Vkn, Plaka and Sec call below comes after it and its fixed argument 42.
        Demo.Tohum(42);
        // Only setting written here; it is stored before any record is saved.
        app.AyarYaz("firma_adi", "Yıldız Yapı Market ve Nalbur");

        // -- Kullanicilar (sifre Demo1234) --
        app.KullaniciOlustur("Emre Kaya", "tezgah@demo.local", "Demo1234", "tezgahtar");
        // The ids returned for the tezgahtar, depo and muhasebe users are discarded; none of them
        // is referenced again in this method.
        app.KullaniciOlustur("Murat Şahin", "depo@demo.local", "Demo1234", "depo");
        app.KullaniciOlustur("Zeynep Aydın", "muhasebe@demo.local", "Demo1234", "muhasebe");
        // plasiyerId is reused as plasiyer_id on five customers, as hazirlayan on three quotes and
        // as kullanici_id on the last cash collection.
        long plasiyerId = app.KullaniciOlustur("Serkan Demir", "plasiyer@demo.local", "Demo1234", "plasiyer");

        // One option value passed to every save in this method, including saves inside queued
        // events, the cheque updates and the final price fix.
        KaydetSecenek sessiz = KaydetSecenek.SessizSecenek;
        // Builds a date relative to today, with an optional time. Gun(-15, "16:40:00") gives the
        // date 15 days before Saat.Bugun followed by " 16:40:00"; Gun(3) gives only the date three
        // days ahead, with no trailing space.
        static string Gun(int g, string saat = "") => Saat.Bugun.AddDays(g).ToString("yyyy-MM-dd", Inv)
            + (saat.Length > 0 ? " " + saat : string.Empty);
        // Produces "HH:mm:00" from two Demo.Sayi draws, for example 9 and 5 give "09:05:00". It is
        // used only for the first eleven retail receipts.
        static string RastgeleSaat() => Demo.Sayi(8, 18).ToString("00", Inv) + ":"
            + Demo.Sayi(0, 59).ToString("00", Inv) + ":00";
        // Shorthand for a new-record save: the id argument is null here, while the later cheque
        // and price-fix calls pass an existing id in that position. Returns the id of the saved
        // record, which callers store in the key dictionaries.
        long SaveRecord(string tablo, Kayit veri, List<Kayit>? kalemler = null) =>
            app.Kaydet(tablo, veri, null, kalemler, sessiz);

        // -- Kasa ve banka --
        long kasaM = SaveRecord("kasa_banka", new Kayit { ["ad"] = "Merkez kasa", ["tur"] = "kasa", ["acilis_bakiyesi"] = 18500 });
        // The two bank accounts (zir, gar) and the cash box (kasaM) keep their ids as
        // kasa_banka_id targets for later payments and for the cheque marked collected.
        long zir = SaveRecord("kasa_banka", new Kayit { ["ad"] = "Ziraat Bankası ticari hesap", ["tur"] = "banka",
            ["banka_adi"] = "Ziraat Bankası", ["iban"] = Demo.Iban(), ["acilis_bakiyesi"] = 185000 });
        long gar = SaveRecord("kasa_banka", new Kayit { ["ad"] = "Garanti BBVA ticari hesap", ["tur"] = "banka",
            ["banka_adi"] = "Garanti BBVA", ["iban"] = Demo.Iban(), ["acilis_bakiyesi"] = 64000 });
        // The POS account's id is not kept. It is read back later with a query on tur = 'pos', and
        // this is the only kasa_banka record saved here with that type.
        SaveRecord("kasa_banka", new Kayit { ["ad"] = "Ziraat POS (yazar kasa)", ["tur"] = "pos",
            ["banka_adi"] = "Ziraat Bankası", ["pos_komisyon"] = 1.89m, ["pos_valor_gun"] = 1 });

        // -- Fiyat gruplari --
        SaveRecord("fiyat_grubu", new Kayit { ["ad"] = "Perakende", ["hesap_yontemi"] = "liste_iskonto", ["oran"] = 0,
            ["yuvarlama_adimi"] = 0.01m, ["varsayilan"] = 1, ["aciklama"] = "Raf fiyatı; carisiz tezgah satışında kullanılır." });
        // List-discount group: 8% by default, rounded to 0.25 steps. Each line gives a different
        // rate for one kategori or one marka.
        long grUsta = SaveRecord("fiyat_grubu", new Kayit { ["ad"] = "Usta", ["hesap_yontemi"] = "liste_iskonto",
            ["oran"] = 8, ["yuvarlama_adimi"] = 0.25m, ["aciklama"] = "Boyacı, tesisatçı, elektrikçi ustalar." }, new List<Kayit> {
            new() { ["kategori"] = "boya", ["oran"] = 12, ["aciklama"] = "Boya ustalarına ek indirim" },
            new() { ["marka"] = "Bosch", ["oran"] = 4, ["aciklama"] = "Elektrikli alette marj düşük" },
            new() { ["kategori"] = "demir", ["oran"] = 3 }
        });
        // Cost-plus group at 14% with 0.5 rounding steps. Its lines give demir 6% and insaat 9%.
        long grMut = SaveRecord("fiyat_grubu", new Kayit { ["ad"] = "Müteahhit", ["hesap_yontemi"] = "maliyet_ustu",
            ["oran"] = 14, ["yuvarlama_adimi"] = 0.5m, ["aciklama"] = "Ortalama maliyet üstü kâr; perakende fiyatı aşmaz." }, new List<Kayit> {
            new() { ["kategori"] = "demir", ["oran"] = 6, ["aciklama"] = "Demirde rekabet" },
            new() { ["kategori"] = "insaat", ["oran"] = 9 }
        });
        // Corporate group with a flat 10% list discount and no per-category lines.
        long grKurum = SaveRecord("fiyat_grubu", new Kayit { ["ad"] = "Kurumsal / site yönetimi", ["hesap_yontemi"] = "liste_iskonto",
            ["oran"] = 10, ["yuvarlama_adimi"] = 0.25m });

        // -- Tedarikciler --
        var supplierIds = new Dictionary<string, long>();
        (string Anahtar, string Ad, string Il, int Vade)[] tedarikciler = {
            ("uludag", "Uludağ Yapı Malzemeleri San. ve Tic. Ltd. Şti.", "Bursa / Osmangazi", 45),
            ("demir", "Osmangazi Demir Çelik Ticaret A.Ş.", "Bursa / Osmangazi", 30),
            ("hirdavat", "Marmara Hırdavat Toptan A.Ş.", "Bursa / Yıldırım", 60),
            ("boya", "Nilüfer Boya Kimya Dağıtım Ltd. Şti.", "Bursa / Nilüfer", 60),
            ("elektrik", "Bursa Elektrik Tesisat Malzemeleri Ltd. Şti.", "Bursa / Yıldırım", 45)
        };
        // Each supplier's id is stored under its short key. Products, purchases, supplier
        // payments, the cheque endorsement and the catalog import all look suppliers up through
        // that key.
        for (int i = 0; i < tedarikciler.Length; i++) {
            var (anahtar, ad, il, vade) = tedarikciler[i];
            // All suppliers get the same tax office and the 224 area-code landline; only the city
            // district and vade_gun differ per row.
            supplierIds[anahtar] = SaveRecord("cari", new Kayit {
                ["unvan"] = ad, ["tur"] = "tedarikci", ["telefon"] = Demo.SabitTelefon("224"),
                ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Osmangazi", ["il_ilce"] = il,
                ["adres"] = Demo.Adres("Bursa"), ["e_fatura_mukellefi"] = 1, ["vade_gun"] = vade,
                ["iban"] = Demo.Iban(), ["kvkk_onay"] = 1
            });
        }

        // -- Cari hesaplar --
        var customerIds = new Dictionary<string, long>();
        (string Anahtar, string Unvan, string Tur, string? Meslek, long? Grup, decimal Risk, int Vade, (long? Pls, int Wa) pl)[] cariler = {
            ("hasan", "Hasan Çelik (Boya ustası)", "usta", "boyaci", grUsta, 40000m, 30, (plasiyerId, 1)),
            ("mehmet", "Mehmet Arslan Tesisat", "usta", "tesisatci", grUsta, 30000m, 30, (null, 1)),
            ("ali", "Ali Yıldırım Elektrik", "usta", "elektrikci", grUsta, 25000m, 30, (null, 0)),
            ("recep", "Recep Koç (Fayans ustası)", "usta", "fayansci", grUsta, 15000m, 30, (null, 1)),
            ("kilic", "Kılıç İnşaat Taahhüt Ltd. Şti.", "muteahhit", "insaatci", grMut, 450000m, 60, (plasiyerId, 1)),
            ("ozkan", "Özkan Yapı Müteahhitlik", "muteahhit", "insaatci", grMut, 250000m, 45, (plasiyerId, 1)),
            ("site", "Nilüfer Kent Sitesi Yöneticiliği", "kurumsal", "diger", grKurum, 20000m, 30, (plasiyerId, 0)),
            ("ayse", "Ayşe Yılmaz", "perakende", null, null, 5000m, 15, (null, 1)),
            ("burak", "Burak Aydın", "perakende", null, null, 0m, 0, (null, 0))
        };
        // The pl tuple carries the optional plasiyer id and the WhatsApp consent flag. Both
        // perakende rows have a null group, so they are saved without fiyat_grubu_id. The last row
        // has risk 0 and vade 0.
        foreach (var (anahtar, unvan, tur, meslek, grup, risk, vade, pl) in cariler) {
            // muteahhit and kurumsal customers get a VKN, a tax office and an e-mail address.
            // Every other type gets a TCKN and nulls for those two fields.
            bool kurumlu = tur is "muteahhit" or "kurumsal";
            // Only the "kilic" customer is saved as e-invoice registered.
            customerIds[anahtar] = SaveRecord("cari", new Kayit {
                ["unvan"] = unvan, ["tur"] = tur, ["meslek"] = meslek, ["fiyat_grubu_id"] = grup,
                ["risk_limiti"] = risk, ["vade_gun"] = vade, ["plasiyer_id"] = pl.Pls, ["whatsapp_onay"] = pl.Wa,
                ["telefon"] = Demo.Telefon(), ["il_ilce"] = Demo.Sec(new[] { "Bursa / Nilüfer", "Bursa / Osmangazi", "Bursa / Yıldırım" }),
                ["adres"] = Demo.Adres("Bursa"), ["vkn_tckn"] = kurumlu ? Demo.Vkn() : Demo.Tckn(),
                ["vergi_dairesi"] = kurumlu ? "Nilüfer" : null,
                ["e_fatura_mukellefi"] = anahtar == "kilic" ? 1 : 0, ["eposta"] = kurumlu ? Demo.Eposta(unvan) : null,
                ["kvkk_onay"] = 1
            });
        }

        // -- Santiyeler --
        var siteIds = new Dictionary<string, long> {
            ["gorukle"] = SaveRecord("santiye", new Kayit { ["cari_id"] = customerIds["kilic"], ["ad"] = "Görükle 24 Konut Projesi",
                ["adres"] = "Görükle Mah. Kayalı Cad. No: 41", ["il_ilce"] = "Bursa / Nilüfer",
                ["sorumlu"] = "İnş. Müh. Okan Kılıç", ["sorumlu_telefon"] = Demo.Telefon(), ["baslangic_tarihi"] = Gun(-150) }),
            ["ihlamur"] = SaveRecord("santiye", new Kayit { ["cari_id"] = customerIds["kilic"], ["ad"] = "Ihlamur Sitesi B Blok",
                ["adres"] = "Ihlamur Mah. 1. Sok. No: 7", ["il_ilce"] = "Bursa / Nilüfer",
                ["sorumlu"] = "Şantiye şefi Cem Ateş", ["sorumlu_telefon"] = Demo.Telefon(), ["baslangic_tarihi"] = Gun(-60) }),
            ["besevler"] = SaveRecord("santiye", new Kayit { ["cari_id"] = customerIds["ozkan"], ["ad"] = "Beşevler Villa İnşaatı",
                ["adres"] = "Beşevler Mah. Akasya Sok. No: 12", ["il_ilce"] = "Bursa / Nilüfer",
                ["sorumlu"] = "Yusuf Özkan", ["sorumlu_telefon"] = Demo.Telefon(), ["baslangic_tarihi"] = Gun(-90) }),
            ["fethiye"] = SaveRecord("santiye", new Kayit { ["cari_id"] = customerIds["hasan"], ["ad"] = "Fethiye Mah. Demir Apt. boya işi",
                ["adres"] = "Fethiye Mah. Gül Sok. No: 3", ["il_ilce"] = "Bursa / Nilüfer", ["durum"] = "tamamlandi", ["baslangic_tarihi"] = Gun(-35) })
        };

        // -- Urunler ve acilis stogu --
        var productIds = new Dictionary<string, long>();
        // Barcodes are derived from each row's position in this array (see productCounter), so
        // reordering or inserting rows changes every later product's barcodes.
        UrunTanimi[] urunTanimlari = {
            new("dubel", "Plastik dübel 6x60", "Fischer", "baglanti", "adet", "D-01", "hirdavat", "FSC-0660", "TRY",
                0.42m, 0m, 0m, 140m, 1.25m, 2000m, 20000m, 4, 12000m, new[] {
                    ("paket", 100m, 95m), ("koli", 2000m, 1600m) }),
            new("cimento", "Portland kompoze çimento CEM II/B-M 42,5 R 50 kg", "Bursa Çimento", "insaat", "torba", "Depo A-1", "uludag", "BC-4250", "TRY",
                228m, 0m, 0m, 15m, 315m, 80m, 400m, 2, 320m, new[] { ("palet", 64m, 0m) }),
            new("alci", "Saten alçı 25 kg", "Dalsan", "insaat", "torba", "Depo A-2", "uludag", "DLS-ST25", "TRY",
                118m, 0m, 0m, 20m, 175m, 40m, 200m, 2, 150m, new[] { ("palet", 50m, 0m) }),
            new("yapistirici", "Seramik yapıştırıcısı C1 25 kg", "Kalekim", "yapi_kimyasali", "torba", "Depo A-3", "uludag", "KLK-1001", "TRY",
                182m, 10m, 0m, 20m, 235m, 30m, 160m, 3, 90m, new[] { ("palet", 48m, 0m) }),
            new("tasyunu", "Taş yünü levha 50 mm", "İzocam", "izolasyon", "m2", "Depo B-1", "uludag", "IZO-TY50", "TRY",
                128m, 0m, 0m, 20m, 189m, 120m, 600m, 4, 420m, new[] { ("paket", 6m, 1080m) }),
            new("demir12", "İnşaat demiri Ø12 nervürlü B420C", "Kardemir", "demir", "kg", "Saha (demir)", "demir", "NV12", "TRY",
                21.40m, 0m, 0m, 8m, 27.90m, 2000m, 12000m, 1, 9000m, new[] { ("ton", 1000m, 0m), ("boy", 10.66m, 0m) }),
            new("demir8", "İnşaat demiri Ø8 nervürlü B420C", "Kardemir", "demir", "kg", "Saha (demir)", "demir", "NV08", "TRY",
                21.90m, 0m, 0m, 8m, 28.50m, 1000m, 6000m, 1, 4200m, new[] { ("ton", 1000m, 0m), ("boy", 4.74m, 0m) }),
            new("nya", "NYA kablo 2,5 mm² kırmızı", "Öznur Kablo", "elektrik", "metre", "C-01", "elektrik", "NYA-25-K", "TRY",
                14.20m, 15m, 0m, 30m, 21.50m, 200m, 1000m, 3, 450m, new[] { ("top", 100m, 1650m) }),
            new("ttr", "TTR kablo 3x1,5 mm²", "Öznur Kablo", "elektrik", "metre", "C-02", "elektrik", "TTR-3X15", "TRY",
                31.50m, 15m, 0m, 30m, 46m, 100m, 500m, 3, 280m, new[] { ("top", 100m, 4200m) }),
            new("hortum", "Bahçe hortumu 1/2\" örgülü", "Ekoplast", "bahce", "metre", "E-04", "elektrik", "EKP-12", "TRY",
                18m, 0m, 0m, 30m, 29.50m, 50m, 300m, 5, 135m, new[] { ("top", 50m, 1300m) }),
            new("zincir", "Galvaniz zincir 6 mm", "Kale", "hirdavat", "metre", "D-07", "hirdavat", "KZ-06", "TRY",
                62m, 0m, 0m, 30m, 95m, 25m, 100m, 5, 60m, new[] { ("makara", 25m, 2250m) }),
            new("vida", "Sunta vidası 4x40 sarı", "Norm", "baglanti", "adet", "D-02", "hirdavat", "NRM-440", "TRY",
                0.55m, 0m, 0m, 110m, 1.40m, 1000m, 10000m, 4, 6000m, new[] { ("kutu", 200m, 220m) }),
            new("somun", "Somun M8 galvaniz", "Norm", "baglanti", "adet", "D-03", "hirdavat", "NRM-M8S", "TRY",
                1.10m, 0m, 0m, 100m, 2.75m, 300m, 3000m, 4, 1500m, new[] { ("paket", 50m, 110m) }),
            new("boya25", "Silikonlu iç cephe boyası 2,5 lt beyaz", "Filli Boya", "boya", "adet", "B-10", "boya", "FB-IC-25", "USD",
                9.80m, 10m, 5m, 35m, 599m, 20m, 120m, 3, 60m, new[] { ("koli", 4m, 2290m) }),
            new("boya15", "Silikonlu iç cephe boyası 15 lt beyaz", "Filli Boya", "boya", "adet", "B-11", "boya", "FB-IC-15", "USD",
                46.50m, 10m, 5m, 35m, 2850m, 8m, 40m, 3, 10m, Array.Empty<(string, decimal, decimal)>()),
            new("tavan", "Tavan boyası 20 kg", "Marshall", "boya", "adet", "B-12", "boya", "MRS-TV20", "USD",
                14.90m, 10m, 0m, 30m, 925m, 10m, 60m, 3, 30m, Array.Empty<(string, decimal, decimal)>()),
            new("silikon", "Şeffaf silikon 280 ml", "Akfix", "yapi_kimyasali", "adet", "B-02", "boya", "AKF-100E", "TRY",
                62m, 0m, 0m, 40m, 115m, 48m, 240m, 3, 144m, new[] { ("koli", 24m, 2500m) }),
            new("kopuk", "Poliüretan köpük 750 ml", "Akfix", "yapi_kimyasali", "adet", "B-03", "boya", "AKF-805", "TRY",
                118m, 0m, 0m, 40m, 210m, 24m, 120m, 3, 60m, new[] { ("koli", 12m, 2350m) }),
            new("matkap", "Darbeli matkap 650 W", "Bosch", "elektrikli_alet", "adet", "Vitrin 1", "hirdavat", "BSH-GSB650", "EUR",
                46m, 8m, 0m, 30m, 3299m, 2m, 8m, 5, 6m, Array.Empty<(string, decimal, decimal)>()),
            new("terazi", "Su terazisi 60 cm alüminyum", "İzeltaş", "el_aletleri", "adet", "F-05", "hirdavat", "IZL-ST60", "TRY",
                210m, 0m, 0m, 40m, 345m, 4m, 20m, 5, 14m, Array.Empty<(string, decimal, decimal)>()),
            new("cekic", "Çekiç 500 gr fiber saplı", "İzeltaş", "el_aletleri", "adet", "F-06", "hirdavat", "IZL-C500", "TRY",
                185m, 0m, 0m, 40m, 310m, 5m, 25m, 5, 18m, Array.Empty<(string, decimal, decimal)>()),
            new("pprc", "PPRC boru 20 mm", "Fırat", "tesisat", "metre", "Depo C", "elektrik", "FRT-B20", "TRY",
                13.50m, 0m, 0m, 35m, 22m, 200m, 1200m, 3, 640m, new[] { ("boy", 4m, 84m) }),
            new("dirsek", "PPRC dirsek 20 mm 90°", "Fırat", "tesisat", "adet", "C-10", "elektrik", "FRT-D20", "TRY",
                4.20m, 0m, 0m, 50m, 9.50m, 100m, 800m, 3, 400m, new[] { ("paket", 10m, 85m) }),
            new("eldiven", "Nitril kaplı iş eldiveni", "Beybi", "is_guvenligi", "cift", "F-01", "hirdavat", "BYB-NTR", "TRY",
                28m, 0m, 0m, 45m, 55m, 60m, 360m, 4, 240m, new[] { ("paket", 12m, 600m) })
        };
        // Roll lengths for products sold by cutting. A key listed here also sets kesimli_satis to
        // 1, and each value equals that product's top or makara multiplier in the catalog (nya
        // 100, hortum 50, zincir 25).
        var topBoyu = new Dictionary<string, decimal> { ["nya"] = 100, ["ttr"] = 100, ["hortum"] = 50, ["zincir"] = 25 };
        // Package content for unit-price labels, for example boya25 holds 2.5 lt. Products not
        // listed get null for both label fields.
        var etiketIcerik = new Dictionary<string, (decimal Icerik, string Birim)> {
            ["boya25"] = (2.5m, "lt"), ["boya15"] = (15m, "lt"), ["tavan"] = (20m, "kg"),
            ["silikon"] = (0.28m, "lt"), ["kopuk"] = (0.75m, "lt")
        };
        // Incremented before use, so the first product gets 001. With 24 rows the three-digit
        // format never overflows.
        int productCounter = 0;
        foreach (var (anahtar, ad, marka, kategori, birim, raf, tedarikci, tedKod, doviz,
                alis, i1, i2, marj, fiyat, min, max, tedarikGun, acilis, birimler) in urunTanimlari) {
            // Must stay before the barcode lines; the main and variant barcodes of one product
            // share this number.
            productCounter++;
            // Variant barcodes use prefix 8691, the product number and the unit's 1-based index.
            // For dubel (product 001) the paket unit gets 8691001000001 and koli gets
            // 8691001000002. A zero special price becomes null.
            var varyant = birimler.Select((x, j) => new Kayit {
                ["birim"] = x.Birim, ["carpan"] = x.Carpan,
                ["barkod"] = "8691" + productCounter.ToString("000", Inv) + (j + 1).ToString("000000", Inv),
                ["ozel_satis_fiyati"] = x.OzelFiyat != 0m ? x.OzelFiyat : null
            }).ToList();
            // The main barcode is 8690 + number + six zeros, for example 8690001000000. USD and
            // EUR products are flagged fiyat_kura_bagli. Keys starting with "demir" (demir12 and
            // demir8) are marked idis_kapsaminda, which is why only their sale lines carry IDIS
            // label numbers. VAT is fixed at 20 for every product.
            productIds[anahtar] = SaveRecord("urun", new Kayit {
                ["ad"] = ad, ["marka"] = marka, ["kategori"] = kategori, ["ana_birim"] = birim, ["raf_yeri"] = raf,
                ["barkod"] = "8690" + productCounter.ToString("000", Inv) + "000000", ["tedarikci_id"] = supplierIds[tedarikci],
                ["tedarikci_kodu"] = tedKod, ["tedarikci_carpan"] = 1, ["alis_doviz"] = doviz,
                ["alis_liste_fiyati"] = alis, ["alis_iskonto1"] = i1, ["alis_iskonto2"] = i2, ["kdv_orani"] = 20,
                ["kar_marji"] = marj, ["perakende_fiyat"] = fiyat, ["fiyat_kura_bagli"] = doviz != "TRY" ? 1 : 0,
                ["min_stok"] = min, ["max_stok"] = max, ["tedarik_gun"] = tedarikGun,
                ["top_boyu"] = topBoyu.TryGetValue(anahtar, out decimal tb) ? tb : null,
                ["etiket_icerik"] = etiketIcerik.TryGetValue(anahtar, out var ic) ? ic.Icerik : null,
                ["etiket_icerik_birimi"] = etiketIcerik.TryGetValue(anahtar, out var ic2) ? ic2.Birim : null,
                ["kesimli_satis"] = topBoyu.ContainsKey(anahtar) ? 1 : 0,
                ["idis_kapsaminda"] = anahtar.StartsWith("demir", StringComparison.Ordinal) ? 1 : 0,
                ["etiket_bekliyor"] = 0, ["aktif"] = 1
            }, varyant);
            // Opening stock is saved immediately rather than queued, dated 120 days back at 08:00.
            // That is earlier than every queued event, the earliest being at day -88.
            SaveRecord("stok_hareket", new Kayit {
                ["tarih"] = Gun(-120, "08:00:00"), ["urun_id"] = productIds[anahtar], ["tur"] = "acilis",
                ["miktar"] = acilis, ["aciklama"] = "Açılış sayımı"
            });
        }

        // ---------------------------------------------------------------
        // 120 gunluk islem akisi: tarih sirali olaylar
        // ---------------------------------------------------------------
        var olaylar = new List<(int G, int Sira, Action Fn)>();
        // Tie-breaker shared by all queued events: among events on the same day, the one scheduled
        // first in this method runs first.
        int sira = 0;
        // Ids passed between events: S0 to S5 for site sales, T1 for the accepted quote, C_ names
        // for cheque payments. A reader must be scheduled on a later day, or on the same day after
        // the writer; otherwise the lookup throws.
        var refler = new Dictionary<string, long>();
        // Only queues the action; nothing is saved until the loop near the end of the method runs
        // the list.
        void ScheduleEvent(int g, Action fn) => olaylar.Add((g, sira++, fn));
        // birim stays null when no unit is given. The IDIS label key is added only when a label
        // number is passed, so non-demir lines never carry it.
        Kayit CreateSaleLine(string anahtar, decimal miktar, string? birim = null, string? idis = null) {
            var kalem = new Kayit {
                ["urun_id"] = productIds[anahtar], ["miktar"] = miktar, ["birim"] = birim
            };
            if (idis != null) kalem["idis_etiket_no"] = idis;
            return kalem;
        }
        // The list price is per the line's unit. For example, demir12 bought at 21400 per ton
        // matches its 21.40 per kg catalog price times the ton multiplier of 1000.
        Kayit CreatePurchaseLine(string anahtar, decimal miktar, string birim, decimal liste, decimal i1 = 0m, decimal i2 = 0m) => new() {
            ["urun_id"] = productIds[anahtar], ["birim"] = birim, ["miktar"] = miktar,
            ["liste_fiyati"] = liste, ["iskonto1"] = i1, ["iskonto2"] = i2, ["kdv_orani"] = 20
        };

        // -- Alislar --
        void AddPurchase(int dayOffset, string supplierKey, string faturaNo, List<Kayit> kalemler, Kayit? ek = null) => ScheduleEvent(dayOffset, () => {
            // Defaults for every purchase: prices are not updated and the invoice counts as paid.
            // The invoice date is the event's day with no time.
            var veri = new Kayit {
                ["tedarikci_id"] = supplierIds[supplierKey], ["fatura_no"] = faturaNo, ["fatura_tarihi"] = Gun(dayOffset),
                ["fiyatlari_guncelle"] = 0, ["odeme_durumu"] = "odendi"
            };
            // Extra fields such as currency, exchange rate or a different payment state are merged
            // in after the defaults.
            if (ek != null) veri.Birlestir(ek);
            // The line list is built when AddPurchase is called and is reused as is when the event
            // runs.
            SaveRecord("alis", veri, kalemler);
        });
        // Earliest purchase, at day -85, three days after the first retail receipt and before the
        // first site sale of cement is dispatched.
        AddPurchase(-85, "uludag", "ULD2026000412", new() {
            CreatePurchaseLine("cimento", 200, "torba", 228), CreatePurchaseLine("alci", 100, "torba", 118),
            CreatePurchaseLine("yapistirici", 48, "torba", 182, 10)
        });
        AddPurchase(-70, "demir", "ODC2026001877", new() {
            CreatePurchaseLine("demir12", 5, "ton", 21400), CreatePurchaseLine("demir8", 2, "ton", 21900)
        });
        AddPurchase(-60, "hirdavat", "MHT2026005521", new() {
            CreatePurchaseLine("dubel", 5, "koli", 840), CreatePurchaseLine("vida", 10, "kutu", 110),
            CreatePurchaseLine("eldiven", 10, "paket", 336), CreatePurchaseLine("cekic", 6, "adet", 185)
        }, new Kayit { ["odeme_durumu"] = "acik" });
        // Priced in USD at rate 43.62, with two stacked discounts on boya25 (10 and 5), matching
        // the catalog's purchase discounts.
        AddPurchase(-45, "boya", "NBK2026003390", new() {
            CreatePurchaseLine("boya25", 40, "adet", 9.80m, 10, 5), CreatePurchaseLine("tavan", 20, "adet", 14.90m, 10)
        }, new Kayit { ["doviz"] = "USD", ["kur"] = 43.62m, ["odeme_durumu"] = "kismi" });
        AddPurchase(-40, "elektrik", "BET2026000955", new() {
            CreatePurchaseLine("nya", 3, "top", 1420, 15), CreatePurchaseLine("ttr", 2, "top", 3150, 15),
            CreatePurchaseLine("pprc", 50, "boy", 54)
        });
        // The only purchase that sets fiyatlari_guncelle. Its 15104 per palet equals 236 per torba
        // times the palet multiplier of 64.
        AddPurchase(-20, "uludag", "ULD2026000588", new() {
            CreatePurchaseLine("cimento", 3, "palet", 15104)
        }, new Kayit { ["fiyatlari_guncelle"] = 1, ["odeme_durumu"] = "acik" });
        AddPurchase(-12, "hirdavat", "MHT2026005740", new() {
            CreatePurchaseLine("zincir", 2, "makara", 1550), CreatePurchaseLine("somun", 20, "paket", 55),
            CreatePurchaseLine("kopuk", 2, "koli", 1416)
        }, new Kayit { ["odeme_durumu"] = "acik" });
        // Saved with goods receipt still pending, three days before today.
        AddPurchase(-3, "elektrik", "BET2026001102", new() {
            CreatePurchaseLine("hortum", 2, "top", 900), CreatePurchaseLine("dirsek", 30, "paket", 42)
        }, new Kayit { ["mal_kabul_durumu"] = "bekliyor", ["odeme_durumu"] = "acik" });

        // Returns the new sale id. The header is copied so the caller's Kayit never gets tarih or
        // the approval fields. The first attempt runs inside app.Db.KayitNoktasi with Kopya of
        // each line. If it throws Hata whose message contains "Risk" or "Vadesi" (ordinal,
        // case-sensitive), the sale is saved again with approval. Any other exception propagates
        // out of the timeline loop.
        long SaveSale(string zaman, Kayit ust, List<Kayit> kalemler) {
            var veri = ust.Kopya();
            veri["tarih"] = zaman;
            try {
                return app.Db.KayitNoktasi(() => app.Kaydet("satis", veri, null, kalemler.Select(x => x.Kopya()).ToList(), sessiz));
            } catch (Hata h) when (h.Message.Contains("Risk", StringComparison.Ordinal)
                || h.Message.Contains("Vadesi", StringComparison.Ordinal)) {
                // The retry starts again from the original header rather than from veri. It adds
                // risk_onayi = 1 and a note, and passes the caller's own line list.
                var onayli = ust.Kopya();
                onayli["tarih"] = zaman;
                onayli["risk_onayi"] = 1;
                onayli["notlar"] = "Risk aşımı yönetici onayıyla";
                return app.Kaydet("satis", onayli, null, kalemler, sessiz);
            }
        }

        // -- Perakende fisleri (son uc fis bugune yazilir) --
        (string, decimal, string?)[][] fisler = {
            new[] { ("dubel", 2m, "paket"), ("vida", 1m, "kutu"), ("cekic", 1m, (string?)null) },
            new[] { ("silikon", 3m, (string?)null), ("kopuk", 1m, (string?)null) },
            new[] { ("boya25", 2m, (string?)null), ("eldiven", 2m, (string?)null) },
            new[] { ("nya", 12.5m, (string?)null), ("dubel", 50m, (string?)null) },
            new[] { ("hortum", 25m, (string?)null), ("dirsek", 6m, (string?)null) },
            new[] { ("somun", 30m, (string?)null), ("zincir", 3.5m, (string?)null) },
            new[] { ("terazi", 1m, (string?)null), ("silikon", 2m, (string?)null) },
            new[] { ("boya25", 1m, (string?)null), ("tavan", 1m, (string?)null), ("eldiven", 4m, (string?)null) },
            new[] { ("nya", 30m, (string?)null), ("ttr", 8m, (string?)null) },
            new[] { ("dirsek", 2m, "paket"), ("pprc", 3m, "boy") },
            new[] { ("kopuk", 2m, (string?)null), ("silikon", 1m, "koli") },
            new[] { ("vida", 2m, "kutu"), ("dubel", 1m, "paket") },
            new[] { ("cekic", 1m, (string?)null), ("terazi", 1m, (string?)null) },
            new[] { ("eldiven", 1m, "paket"), ("hortum", 15m, (string?)null) }
        };
        // The first eleven receipts (i = 0 to 10) fall on days -84, -76, … -4, eight days apart.
        // The last three are dated today at 09:20, 10:20 and 11:20.
        for (int i = 0; i < fisler.Length; i++) {
            int dayOffset = i < 11 ? -84 + i * 8 : 0;
            // A copy of i is needed because all closures created in a for loop share the loop
            // variable. Capturing i directly would make every queued event see 14 when it finally
            // runs.
            int index = i;
            var saleLines = fisler[i];
            ScheduleEvent(dayOffset, () => {
                // Index 12, for example, gets today at "10:20:00"; earlier receipts get a random
                // time of day.
                string saat = Gun(dayOffset, index >= 11 ? (9 + index - 11).ToString("00", Inv) + ":20:00" : RastgeleSaat());
                var kalemler = saleLines.Select(satir => CreateSaleLine(satir.Item1, satir.Item2, satir.Item3)).ToList();
                // Receipts 1, 4, 7, 10 and 13 are paid by card; all others are cash.
                SaveSale(saat, new Kayit { ["tur"] = "perakende_fis", ["odeme_tipi"] = index % 3 == 1 ? "kart" : "nakit" }, kalemler);
            });
        }

        // -- Iadeler --
        ScheduleEvent(-15, () => SaveSale(Gun(-15, "16:40:00"), new Kayit {
            ["tur"] = "iade", ["odeme_tipi"] = "nakit", ["notlar"] = "Kullanılmamış ürün iadesi"
        }, new List<Kayit> { CreateSaleLine("terazi", 1) }));

        // -- Carili satislar --
        ScheduleEvent(-70, () => SaveSale(Gun(-70, "08:45:00"), new Kayit { ["cari_id"] = customerIds["hasan"], ["odeme_tipi"] = "veresiye" }, new List<Kayit> {
            CreateSaleLine("boya15", 1), CreateSaleLine("tavan", 1), CreateSaleLine("eldiven", 6)
        }));
        // Credit sale tied to the customer's completed painting site.
        ScheduleEvent(-45, () => SaveSale(Gun(-45, "09:10:00"), new Kayit { ["cari_id"] = customerIds["hasan"], ["odeme_tipi"] = "veresiye", ["santiye_id"] = siteIds["fethiye"] }, new List<Kayit> {
            CreateSaleLine("boya25", 2), CreateSaleLine("silikon", 6)
        }));
        // Mixed payment: 500 in cash, with the rest left to the app's karma handling.
        ScheduleEvent(-6, () => SaveSale(Gun(-6, "08:30:00"), new Kayit { ["cari_id"] = customerIds["hasan"], ["odeme_tipi"] = "karma", ["nakit_tutar"] = 500 }, new List<Kayit> {
            CreateSaleLine("boya25", 1, "koli"), CreateSaleLine("eldiven", 4)
        }));
        ScheduleEvent(-55, () => SaveSale(Gun(-55, "10:20:00"), new Kayit { ["cari_id"] = customerIds["mehmet"], ["odeme_tipi"] = "veresiye" }, new List<Kayit> {
            CreateSaleLine("pprc", 20, "boy"), CreateSaleLine("dirsek", 4, "paket")
        }));
        // Mixed payment in which the card portion is 1000.
        ScheduleEvent(-18, () => SaveSale(Gun(-18, "11:05:00"), new Kayit { ["cari_id"] = customerIds["mehmet"], ["odeme_tipi"] = "karma", ["kart_tutar"] = 1000 }, new List<Kayit> {
            CreateSaleLine("pprc", 12, "boy"), CreateSaleLine("kopuk", 2)
        }));
        ScheduleEvent(-35, () => SaveSale(Gun(-35, "14:00:00"), new Kayit { ["cari_id"] = customerIds["ali"], ["odeme_tipi"] = "veresiye" }, new List<Kayit> {
            CreateSaleLine("nya", 2, "top"), CreateSaleLine("ttr", 40), CreateSaleLine("dubel", 2, "paket")
        }));
        ScheduleEvent(-9, () => SaveSale(Gun(-9, "15:30:00"), new Kayit { ["cari_id"] = customerIds["ali"], ["odeme_tipi"] = "veresiye" }, new List<Kayit> {
            CreateSaleLine("nya", 1, "top"), CreateSaleLine("matkap", 1)
        }));
        ScheduleEvent(-80, () => SaveSale(Gun(-80, "09:00:00"), new Kayit { ["cari_id"] = customerIds["recep"], ["odeme_tipi"] = "veresiye" }, new List<Kayit> {
            CreateSaleLine("yapistirici", 30), CreateSaleLine("silikon", 6)
        }));
        ScheduleEvent(-10, () => SaveSale(Gun(-10, "10:00:00"), new Kayit { ["cari_id"] = customerIds["recep"], ["odeme_tipi"] = "veresiye" }, new List<Kayit> {
            CreateSaleLine("yapistirici", 10)
        }));
        ScheduleEvent(-25, () => SaveSale(Gun(-25, "13:15:00"), new Kayit { ["cari_id"] = customerIds["ayse"], ["odeme_tipi"] = "karma", ["nakit_tutar"] = 1000 }, new List<Kayit> {
            CreateSaleLine("boya25", 3), CreateSaleLine("silikon", 2)
        }));
        // The only customer sale outside the site sales that sets tur to toptan_fatura explicitly.
        ScheduleEvent(-28, () => SaveSale(Gun(-28, "11:40:00"), new Kayit { ["cari_id"] = customerIds["site"], ["tur"] = "toptan_fatura", ["odeme_tipi"] = "veresiye" }, new List<Kayit> {
            CreateSaleLine("hortum", 1, "top"), CreateSaleLine("dirsek", 3, "paket"), CreateSaleLine("eldiven", 2, "paket")
        }));

        // -- Santiyeye sevkli toptan satislar --
        ScheduleEvent(-88, () => refler["S0"] = SaveSale(Gun(-88, "08:05:00"), WithSaleDefaults(new Kayit {
            ["cari_id"] = customerIds["ozkan"], ["santiye_id"] = siteIds["besevler"],
            ["notlar"] = "Kalan torbalar şantiye hazır olunca istenecek."
        }), new List<Kayit> { CreateSaleLine("cimento", 100), CreateSaleLine("alci", 20) }));
        // The line list is built inside the event, so CreateIdisLabelNo draws its random number
        // when the timeline runs rather than at scheduling time.
        ScheduleEvent(-50, () => {
            // The order of these lines matters: the dispatches for S1 give amounts by position,
            // cement first and demir12 second.
            var kalemler = new List<Kayit> { CreateSaleLine("cimento", 200), CreateSaleLine("demir12", 3, "ton", CreateIdisLabelNo()) };
            refler["S1"] = SaveSale(Gun(-50, "08:15:00"), WithSaleDefaults(new Kayit {
                ["cari_id"] = customerIds["kilic"], ["santiye_id"] = siteIds["gorukle"] }), kalemler);
        });
        ScheduleEvent(-20, () => refler["S2"] = SaveSale(Gun(-20, "09:40:00"), WithSaleDefaults(new Kayit {
            ["cari_id"] = customerIds["kilic"], ["santiye_id"] = siteIds["ihlamur"]
        }), new List<Kayit> { CreateSaleLine("tasyunu", 20, "paket"), CreateSaleLine("yapistirici", 40) }));
        ScheduleEvent(-12, () => refler["S3"] = SaveSale(Gun(-12, "10:30:00"), WithSaleDefaults(new Kayit {
            ["cari_id"] = customerIds["ozkan"], ["santiye_id"] = siteIds["besevler"]
        }), new List<Kayit> { CreateSaleLine("cimento", 3, "palet") }));
        // Each demir line gets its own label number in the form KRD-yy-nnnnnn, with a two-digit
        // year and the number from Demo.Sayi.
        ScheduleEvent(-4, () => {
            var demir8 = CreateSaleLine("demir8", 1.5m, "ton", CreateIdisLabelNo());
            var demir12 = CreateSaleLine("demir12", 2, "ton", CreateIdisLabelNo());
            refler["S4"] = SaveSale(Gun(-4, "08:50:00"), WithSaleDefaults(new Kayit {
                ["cari_id"] = customerIds["kilic"], ["santiye_id"] = siteIds["gorukle"] }), new List<Kayit> { demir8, demir12 });
        });
        // Sold at day -1; its dispatch at day 0 is still only planned.
        ScheduleEvent(-1, () => refler["S5"] = SaveSale(Gun(-1, "16:10:00"), WithSaleDefaults(new Kayit {
            ["cari_id"] = customerIds["ozkan"], ["santiye_id"] = siteIds["besevler"]
        }), new List<Kayit> { CreateSaleLine("alci", 40), CreateSaleLine("dubel", 2, "koli") }));

        // -- Santiye sevkiyatlari (teslim satisa baglanir) --
        void AddDispatch(int dayOffset, string satisRef, decimal[] miktarlar, string durum, Kayit? extra = null) => ScheduleEvent(dayOffset, () => {
            // Amounts are paired with the sale's lines by position as app.Kalemler returns them.
            // Missing or zero amounts are skipped, so { 80, 0 } for S1 dispatches 80 cement and
            // nothing of demir12.
            var kalemler = new List<Kayit>();
            var satisKalem = app.Kalemler("satis", refler[satisRef]);
            // The figures in the dispatch calls below match the sale quantity times the unit
            // multiplier. S1's 3 ton of demir12 dispatches as 3000, and S5's 2 koli of dubel as
            // 4000.
            for (int j = 0; j < satisKalem.Count; j++) {
                if (j < miktarlar.Length && miktarlar[j] > 0m) {
                    kalemler.Add(new Kayit { ["satis_kalem_id"] = satisKalem[j].Id, ["miktar"] = miktarlar[j] });
                }
            }
            var veri = new Kayit {
                ["satis_id"] = refler[satisRef], ["tarih"] = Gun(dayOffset, "07:30:00"), ["durum"] = durum,
                ["arac_plaka"] = Demo.Plaka("16"), ["sofor"] = Demo.Sec(new[] { "Kemal Usta", "Yaşar Doğan", "İsmail Kara" }),
                ["sofor_telefon"] = Demo.Telefon()
            };
            // Extra fields are assigned through the indexer after the defaults, so they replace
            // any default with the same key.
            if (extra != null) {
                foreach (var (k, v) in extra) veri[k] = v;
            }
            SaveRecord("sevkiyat", veri, kalemler);
        });
        // S0 sold 100 cement and 20 plaster. Only 60 cement leaves here, which leaves 40
        // undelivered, in line with the sale note.
        AddDispatch(-87, "S0", new decimal[] { 60, 20 }, "teslim_edildi",
            new Kayit { ["teslim_alan"] = "Yusuf Özkan", ["teslim_saati"] = "10:40" });
        AddDispatch(-49, "S1", new decimal[] { 120, 3000 }, "teslim_edildi",
            new Kayit { ["teslim_alan"] = "Okan Kılıç", ["teslim_saati"] = "09:10" });
        // Second part delivery for S1: the remaining 80 of its 200 cement. 120 + 80 equals the
        // amount sold.
        AddDispatch(-30, "S1", new decimal[] { 80, 0 }, "teslim_edildi",
            new Kayit { ["teslim_alan"] = "Okan Kılıç", ["teslim_saati"] = "10:25" });
        AddDispatch(-18, "S2", new decimal[] { 60, 40 }, "teslim_edildi",
            new Kayit { ["teslim_alan"] = "Cem Ateş", ["teslim_saati"] = "08:40" });
        // S3 sold 3 palet, which is 192 torba. This delivery and the one at day -2 cover 64 each,
        // and the second stays in transit.
        AddDispatch(-11, "S3", new decimal[] { 64 }, "teslim_edildi",
            new Kayit { ["teslim_alan"] = "Yusuf Özkan", ["teslim_saati"] = "11:00" });
        AddDispatch(-2, "S3", new decimal[] { 64 }, "yolda");
        // Today's planned dispatch for S5, with a note but no receiver or delivery time.
        AddDispatch(0, "S5", new decimal[] { 40, 4000 }, "planlandi",
            new Kayit { ["notlar"] = "Öğleden sonra teslim; şantiyede vinç yok, elle indirme." });

        // -- Teklifler --
        void AddQuote(int dayOffset, string cari, string? santiye, string durum, List<Kayit> kalemler, Kayit? ek = null) => ScheduleEvent(dayOffset, () => {
            // A quote is valid for 15 days from its date by default, for example day -30 gives
            // Gun(-15). The site is null when no site key is given.
            var veri = new Kayit {
                ["tarih"] = Gun(dayOffset), ["gecerlilik_tarihi"] = Gun(dayOffset + 15), ["cari_id"] = customerIds[cari],
                ["santiye_id"] = santiye != null ? siteIds[santiye] : null, ["durum"] = durum
            };
            // Keys in ek replace the defaults through the indexer; this is how hazirlayan, notes
            // or a different validity date are set.
            if (ek != null) {
                foreach (var (k, v) in ek) veri[k] = v;
            }
            SaveRecord("teklif", veri, kalemler);
        });
        AddQuote(-3, "kilic", "gorukle", "gonderildi", new List<Kayit> { CreateSaleLine("cimento", 400), CreateSaleLine("demir12", 6, "ton") },
            new Kayit { ["hazirlayan"] = plasiyerId });
        AddQuote(-6, "ozkan", "besevler", "kabul", new List<Kayit> { CreateSaleLine("tasyunu", 30, "paket"), CreateSaleLine("yapistirici", 60) },
            new Kayit { ["hazirlayan"] = plasiyerId });
        AddQuote(-1, "site", null, "taslak", new List<Kayit> { CreateSaleLine("hortum", 50), CreateSaleLine("dirsek", 20), CreateSaleLine("terazi", 2) },
            new Kayit { ["hazirlayan"] = plasiyerId });
        // The override Gun(2) equals the default -13 + 15, so this quote's validity is the same
        // either way.
        AddQuote(-13, "mehmet", null, "gonderildi", new List<Kayit> { CreateSaleLine("pprc", 30, "boy"), CreateSaleLine("dirsek", 4, "paket") },
            new Kayit { ["gecerlilik_tarihi"] = Gun(2) });
        AddQuote(-30, "ali", null, "red", new List<Kayit> { CreateSaleLine("nya", 3, "top"), CreateSaleLine("ttr", 1, "top") },
            new Kayit { ["notlar"] = "Fiyat yüksek bulundu." });
        AddQuote(-40, "recep", null, "gonderildi", new List<Kayit> { CreateSaleLine("yapistirici", 40) },
            new Kayit { ["gecerlilik_tarihi"] = Gun(-25) });
        AddQuote(-2, "ayse", null, "taslak", new List<Kayit> { CreateSaleLine("boya25", 3), CreateSaleLine("silikon", 4) });
        // The accepted quote's id is stored as T1 so that the conversion event one day later can
        // find it.
        ScheduleEvent(-21, () => {
            refler["T1"] = SaveRecord("teklif", new Kayit { ["tarih"] = Gun(-21), ["gecerlilik_tarihi"] = Gun(-6),
                ["cari_id"] = customerIds["hasan"], ["durum"] = "kabul" },
                new List<Kayit> { CreateSaleLine("boya15", 4), CreateSaleLine("tavan", 3) });
        });
        // Converts quote T1 into a credit invoice delivered at once. risk_onayi is set up front
        // here, since this call does not go through SaveSale's retry.
        ScheduleEvent(-20, () => BusinessRules.TekliftenSatis(app, refler["T1"], new Kayit {
            ["tarih"] = Gun(-20, "12:00:00"), ["tur"] = "toptan_fatura", ["odeme_tipi"] = "veresiye",
            ["teslim_sekli"] = "hemen", ["risk_onayi"] = 1 }));

        // -- Tahsilat ve odemeler --
        long posId = app.Db.DegerTam("SELECT `id` FROM `kasa_banka` WHERE `tur` = 'pos'");
        // Looks among customers first, then suppliers, so one helper serves both collections and
        // supplier payments. The two key sets do not overlap; an unknown key throws.
        long ResolveCustomerId(string anahtar) => customerIds.TryGetValue(anahtar, out long c) ? c : supplierIds[anahtar];
        // kasaId is null for cheque and note payments, which carry cs_ fields instead of a cash or
        // bank account. refAd stores the new collection's id for a later cheque status change.
        void AddPayment(int dayOffset, string cari, string yon, string sekil, decimal tutar, long? kasaId,
            Kayit? veri = null, string? refAd = null) => ScheduleEvent(dayOffset, () => {
            // A copy of veri is filled, so the caller's Kayit stays unchanged.
            var kayit = veri?.Kopya() ?? new Kayit();
            foreach (var (anahtar, deger) in new (string, object?)[] {
                ("tarih", Gun(dayOffset)), ("cari_id", cari != null ? ResolveCustomerId(cari) : null), ("yon", yon),
                ("odeme_sekli", sekil), ("tutar", tutar), ("kasa_banka_id", kasaId) }) {
                // Keys already present in veri win; the call's own date, party, direction, method,
                // amount and account only fill the gaps.
                if (!kayit.ContainsKey(anahtar)) kayit[anahtar] = deger;
            }
            long id = SaveRecord("tahsilat", kayit);
            // Only the three cheque collections that are later updated pass a name here.
            if (refAd != null) refler[refAd] = id;
        });
        // The status change is saved on the cek_senet record linked to the referenced collection,
        // not on the collection itself.
        void UpdateChequeStatus(int g, string tahsilatRef, Kayit veri) => ScheduleEvent(g, () => {
            // The referenced collection must run first. C_mehmet is written at day -60 and updated
            // at day -4, for example.
            long csId = app.Db.DegerTam("SELECT `cek_senet_id` FROM `tahsilat` WHERE `id` = ?", refler[tahsilatRef]);
            // A zero result means no linked cheque, and then nothing is saved. Otherwise the
            // existing cheque record is updated by passing its id to app.Kaydet.
            if (csId != 0) app.Kaydet("cek_senet", veri, csId, null, sessiz);
        });

        // Advance payment tied to the customer's site, with an explanatory note.
        AddPayment(-87, "ozkan", "tahsilat", "havale_eft", 30000m, zir, new Kayit { ["santiye_id"] = siteIds["besevler"], ["aciklama"] = "Beşevler ön ödeme" });
        AddPayment(-55, "uludag", "odeme", "havale_eft", 60000m, zir);
        // Outgoing cheque to a supplier, due 18 days from today, with a random serial prefixed ZR.
        AddPayment(-50, "demir", "odeme", "cek", 100000m, null, new Kayit {
            ["cs_vade"] = Gun(18), ["cs_banka"] = "Ziraat Bankası Nilüfer", ["cs_seri_no"] = "ZR" + Demo.Sayi(1000000, 9999999).ToString(Inv) });
        // Incoming cheque due two days ago. It is stored as C_ozkan1 and marked collected into the
        // zir account at day -2.
        AddPayment(-11, "ozkan", "tahsilat", "cek", 25000m, null, new Kayit {
            ["cs_vade"] = Gun(-2), ["cs_banka"] = "İş Bankası Beşevler", ["cs_seri_no"] = "IS" + Demo.Sayi(1000000, 9999999).ToString(Inv), ["santiye_id"] = siteIds["besevler"] }, "C_ozkan1");
        AddPayment(-40, "kilic", "tahsilat", "havale_eft", 150000m, zir, new Kayit { ["santiye_id"] = siteIds["gorukle"], ["aciklama"] = "Görükle hakedişinden" });
        AddPayment(-35, "boya", "odeme", "havale_eft", 30000m, gar);
        AddPayment(-30, "hasan", "tahsilat", "nakit", 5000m, kasaM);
        AddPayment(-60, "mehmet", "tahsilat", "cek", 3000m, null, new Kayit {
            ["cs_vade"] = Gun(-5), ["cs_banka"] = "Halkbank Gürsu", ["cs_seri_no"] = "HB" + Demo.Sayi(1000000, 9999999).ToString(Inv) }, "C_mehmet");
        AddPayment(-25, "kilic", "tahsilat", "cek", 60000m, null, new Kayit {
            ["cs_vade"] = Gun(25), ["cs_banka"] = "Garanti BBVA Nilüfer", ["cs_seri_no"] = "GR" + Demo.Sayi(1000000, 9999999).ToString(Inv), ["santiye_id"] = siteIds["gorukle"] }, "C_kilic");
        AddPayment(-25, "elektrik", "odeme", "havale_eft", 12000m, zir);
        AddPayment(-20, "hirdavat", "odeme", "nakit", 8000m, kasaM);
        AddPayment(-20, "mehmet", "tahsilat", "havale_eft", 1500m, gar);
        AddPayment(-7, "ozkan", "tahsilat", "cek", 30000m, null, new Kayit {
            ["cs_vade"] = Gun(3), ["cs_banka"] = "Yapı Kredi Nilüfer", ["cs_seri_no"] = "YK" + Demo.Sayi(1000000, 9999999).ToString(Inv), ["santiye_id"] = siteIds["besevler"] });
        AddPayment(-14, "ali", "tahsilat", "senet", 6000m, null, new Kayit {
            ["cs_vade"] = Gun(40), ["cs_kesideci"] = "Ali Yıldırım" });
        // Card collection booked to the POS account found by the query above.
        AddPayment(-10, "hasan", "tahsilat", "kredi_karti", 3500m, posId);
        AddPayment(-7, "site", "tahsilat", "havale_eft", 2000m, gar);
        // Collection by the plasiyer, left waiting for cashier approval; kullanici_id records who
        // took the money.
        AddPayment(-1, "site", "tahsilat", "nakit", 2500m, kasaM,
            new Kayit { ["onay_durumu"] = "kasa_onayi_bekliyor", ["kullanici_id"] = plasiyerId, ["aciklama"] = "Plasiyer tahsilatı — kasaya teslim edilecek" });

        // -- Cek durum guncellemeleri --
        UpdateChequeStatus(-2, "C_ozkan1", new Kayit { ["durum"] = "tahsil_edildi", ["kasa_banka_id"] = zir });
        // The cheque that fell due at day -5 is marked as bounced at day -4.
        UpdateChequeStatus(-4, "C_mehmet", new Kayit { ["durum"] = "karsiliksiz", ["notlar"] = "Bankadan karşılıksız döndü; müşteriyle görüşülecek." });
        // The customer's cheque is marked as endorsed on to the demir supplier, whose id is read
        // directly from supplierIds.
        UpdateChequeStatus(-10, "C_kilic", new Kayit { ["durum"] = "ciro_edildi", ["ciro_cari_id"] = supplierIds["demir"] });

        // -- Stok duzeltmeleri --
        ScheduleEvent(-25, () => SaveRecord("stok_hareket", new Kayit { ["tarih"] = Gun(-25, "17:00:00"), ["urun_id"] = productIds["cimento"],
            ["tur"] = "fire", ["miktar"] = 3, ["aciklama"] = "Patlak torba (forklift)" }));
        ScheduleEvent(-12, () => SaveRecord("stok_hareket", new Kayit { ["tarih"] = Gun(-12, "18:00:00"), ["urun_id"] = productIds["boya25"],
            ["tur"] = "fire", ["miktar"] = 1, ["aciklama"] = "Ezik kutu, satılamaz" }));
        // A count difference with a negative quantity, 14 fewer nuts. The fire entries use
        // positive quantities.
        ScheduleEvent(-30, () => SaveRecord("stok_hareket", new Kayit { ["tarih"] = Gun(-30, "19:00:00"), ["urun_id"] = productIds["somun"],
            ["tur"] = "sayim_farki", ["miktar"] = -14, ["aciklama"] = "Bağlantı elemanları rafı sayımı" }));
        // A positive correction of 100 dowels, two days after the day -10 sales.
        ScheduleEvent(-8, () => SaveRecord("stok_hareket", new Kayit { ["tarih"] = Gun(-8, "19:00:00"), ["urun_id"] = productIds["dubel"],
            ["tur"] = "duzeltme", ["miktar"] = 100, ["aciklama"] = "Açık paket sayım düzeltmesi" }));

        // Sorting by day first and insertion number second turns the scattered schedule calls into
        // one date-ordered history. Stock movements, sales and references therefore happen in
        // calendar order; for example the purchase queued for day -20 runs before the S2 sale
        // queued later for the same day.
        foreach (var (_, _, fn) in olaylar.OrderBy(x => x.G).ThenBy(x => x.Sira)) {
            fn();
        }

        // -- Fiyat duzeltmesi --
        app.Kaydet("urun", new Kayit { ["perakende_fiyat"] = 325 }, productIds["cekic"], null, sessiz);

        // -- Boya grubuna toplu zam --
        var degisen = BusinessRules.TopluHesapla(app, new BusinessRules.TopluFiltre {
            Kategori = "boya", Yontem = "yuzde", Hedef = "satis", Oran = 6m, Adim = 1m
        });
        // The increase is applied only if the calculation returned changed rows. With Oran 6,
        // boya25's 599 becomes 634.94 before the step of 1 is applied.
        if (degisen.Count > 0) BusinessRules.TopluUygula(app, degisen, "toplu", "+%6 satış (boya zammı)");

        // -- Tedarikci katalogundan toplu aktarim --
        var katCsv = BusinessRules.CsvCoz("Kod;Barkod;Ürün adı;Fiyat;İsk\n"
            + "FSC-0660;;PLASTİK DÜBEL 6X60;0,45;\nNRM-440;;SUNTA VİDA 4X40 SARI;0,58;\n"
            + "NRM-0808;;SOMUN M8 GALVANİZ;1,18;\nBYB-NTR;;NİTRİL İŞ ELDİVENİ;36,50;\n"
            + "IZL-ST60;;SU TERAZİSİ 60 CM;224,00;\nYENI-001;;KABLO KANALI 40X40;95,00;");
        // Drops the first row, which holds the header text "Kod;Barkod;…" rather than a product.
        katCsv.RemoveAt(0);
        var katAyar = new BusinessRules.AktarimAyar(false, "TRY", 1m, 0m, "ayni_oranda_artir", 0.25m);
        // Column numbers are 1-based over the five CSV fields, Kod being 1. Of the six codes, four
        // equal tedarikci_kodu values in the catalog; NRM-0808 and YENI-001 do not. Prices use a
        // decimal comma, for example 0,45.
        var katSatirlari = BusinessRules.AktarimHazirla(app, supplierIds["hirdavat"],
            katCsv,
            new Dictionary<string, int> { ["kod"] = 1, ["barkod"] = 2, ["ad"] = 3, ["fiyat"] = 4, ["iskonto"] = 5 }, katAyar);
        // Only prepared rows with Onay set are passed on; the rest of the prepared list is not
        // applied.
        BusinessRules.AktarimUygula(app, supplierIds["hirdavat"], katSatirlari.Where(r => r.Onay), katAyar);
    }
}
