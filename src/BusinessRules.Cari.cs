/*
 * Holds the save and delete rules for purchase invoices, collections and payments, and cheques,
 * and keeps the stored balances in step with them. The *Once methods check a record and fill its
 * defaults before it is stored. The *Sonra methods then rewrite the rows that depend on it: stock
 * movements for a purchase, the linked cek_senet row for a collection, and product prices through
 * FiyatYaz. The after-save and after-delete steps end with CariYenile and KasaYenile, which
 * recompute the cari, santiye and kasa_banka balances from the source tables instead of adjusting
 * them. CariHareketleri builds the ledger that both CariYenile and Yaslandir sum.
 */
using CY.Veri;

namespace NalburiyePro;

// Part 3: purchases, collections, cheques, cash and customer balances, statement and ageing.
public static partial class BusinessRules
{
    // ---------------- Alış ----------------
    public static Kayit AlisOnce(Kayit a, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // A supplier is required because its vade_gun sets the default due date below.
        var ted = app.Bul("cari", a.Tam("tedarikci_id")) ?? throw new Hata("Alış faturası için tedarikçi seçilmeli.");
        if (a.Bos("doviz")) a["doviz"] = "TRY";
        if (a.Ondalik("kur") <= 0) a["kur"] = 1m;
        if (a.Bos("fatura_tarihi")) a["fatura_tarihi"] = TextFormat.Bugun();
        if (a.Bos("mal_kabul_durumu")) a["mal_kabul_durumu"] = "tamam";
        // The due date is the invoice date plus the supplier's vade_gun days, so fatura_tarihi has
        // to be defaulted first.
        if (a.Bos("vade_tarihi")) a["vade_tarihi"] = TextFormat.TarihEkle(Gun(a.Metin("fatura_tarihi")), (int)ted.Tam("vade_gun"), "day");
        decimal kur = a.Ondalik("kur"), ara = 0, kdv = 0;
        // Unsaved lines passed in by the caller take priority. Otherwise the saved lines of the
        // existing invoice are used, and a new invoice with no lines gives all-zero totals.
        var satirlar = kalemler ?? (eski != null ? app.Kalemler("alis", eski.Id) : new List<Kayit>());
        foreach (var k in satirlar)
        {
            var urun = app.Bul("urun", k.Tam("urun_id")) ?? throw new Hata("Alış satırında ürün seçilmeli.");
            if (k.Bos("birim")) k["birim"] = urun.MetinVeyaNull("ana_birim");
            if (k.Bos("kdv_orani")) k["kdv_orani"] = urun.Ondalik("kdv_orani");
            // carpan comes from Carpan for the chosen birim; it converts the line quantity and
            // cost into the product's ana_birim.
            decimal carpan = Carpan(app, urun, k.MetinVeyaNull("birim")), miktar = k.Ondalik("miktar");
            // Both discounts compound: a list price of 100 with 10% and 5% gives 100 × 0.9 × 0.95
            // = 85.5.
            decimal net = k.Ondalik("liste_fiyati") * (1 - k.Ondalik("iskonto1") / 100) * (1 - k.Ondalik("iskonto2") / 100);
            // The line amount is in the local currency: 85.5 net × quantity 2 × kur 1 gives 171.
            decimal tutar = Yuvarla(net * miktar * kur, 2);
            k["ana_birim_miktar"] = Yuvarla(miktar * carpan, 3);
            // The unit cost per ana_birim in local currency, kept to 4 places, is what AlisSonra
            // writes into stock movements and product costs.
            k["birim_maliyet"] = Yuvarla(net / carpan * kur, 4);
            k["tutar"] = tutar;
            ara += tutar;
            // VAT is summed unrounded per line and rounded only once on the total.
            kdv += tutar * k.Ondalik("kdv_orani") / 100;
            // Saved lines are written back here because no caller will store them. Lines passed in
            // only get their fields set in memory.
            if (kalemler == null)
                app.Db.Sorgu("UPDATE `alis_kalem` SET `birim` = ?, `kdv_orani` = ?, `ana_birim_miktar` = ?, `birim_maliyet` = ?, `tutar` = ? WHERE `id` = ?",
                    k["birim"], k["kdv_orani"], k["ana_birim_miktar"], k["birim_maliyet"], tutar, k.Id);
        }
        a["ara_toplam"] = Yuvarla(ara, 2);
        a["kdv_toplam"] = Yuvarla(kdv, 2);
        // The grand total adds the two rounded parts, so it always equals the subtotal plus VAT as
        // shown.
        a["genel_toplam"] = Yuvarla(ara, 2) + Yuvarla(kdv, 2);
        return a;
    }

    public static void AlisSonra(Kayit a, Kayit? eski, Uygulama app)
    {
        // The invoice's old stock movements are removed first, and the affected product ids are
        // kept so that products dropped from the invoice are also recounted.
        var urunler = AlisHareketSil(app, a.Id);
        var kalemler = app.Kalemler("alis", a.Id);
        string tarih = Gun(a.Metin("fatura_tarihi")) + " 00:00:00";
        // Stock enters only when goods receipt is "tamam". Any other state leaves the invoice with
        // no movements.
        if (a.Metin("mal_kabul_durumu") == "tamam")
            foreach (var k in kalemler)
                app.Db.Sorgu("INSERT INTO `stok_hareket` (`tarih`, `urun_id`, `tur`, `miktar`, `birim_maliyet`, `aciklama`, `kaynak_tur`, `kaynak_id`) VALUES (?, ?, 'alis', ?, ?, ?, 'alis', ?)",
                    tarih, k.Tam("urun_id"), k.Ondalik("ana_birim_miktar"), k.Ondalik("birim_maliyet"), "Alış " + a.Metin("fatura_no"), a.Id);
        // The union of old and new product ids makes every product that gained or lost a movement
        // get StokYenile.
        foreach (var id in urunler.Union(kalemler.Select(k => k.Tam("urun_id")))) StokYenile(app, id);
        CariYenile(app, a.Tam("tedarikci_id"));
        // When the supplier changed, the previous supplier's balance is recomputed too, because it
        // no longer carries this invoice.
        if (eski != null && eski.Tam("tedarikci_id") != a.Tam("tedarikci_id")) CariYenile(app, eski["tedarikci_id"]);
        // The product price update runs only when the fiyatlari_guncelle flag is set on the
        // invoice.
        if (a.Bos("fiyatlari_guncelle")) return;
        string doviz = a.Metin("doviz");
        foreach (var k in kalemler)
        {
            var u = app.Bul("urun", k.Tam("urun_id"));
            if (u == null) continue;
            string udoviz = u.MetinVeyaNull("alis_doviz") ?? "TRY";
            // List prices stay in the product's currency; a TL product bought in foreign currency is converted.
            if (udoviz != doviz && udoviz != "TRY") continue;
            // Each line is converted back to the product's own unit, so the list price is stored
            // per ana_birim.
            decimal carpan = Carpan(app, u, k.MetinVeyaNull("birim"));
            // Example: a TRY product bought in USD at kur 40 with a list price of 10 per unit and
            // carpan 1 stores 400. Same-currency lines keep 10.
            decimal liste = Yuvarla(k.Ondalik("liste_fiyati") / carpan * (udoviz == doviz ? 1 : a.Ondalik("kur")), 4);
            decimal net = k.Ondalik("birim_maliyet"), eskiNet = u.Ondalik("net_alis_maliyeti"), perakende = u.Ondalik("perakende_fiyat");
            // Sale price follows the net cost in proportion; without an old cost, through kar_marji.
            decimal satis = eskiNet > 0 && perakende > 0 ? YukariYuvarla(perakende * net / eskiNet, 0.01m)
                : u.Ondalik("kar_marji") > 0 ? YukariYuvarla(net * (1 + u.Ondalik("kar_marji") / 100) * (1 + u.Ondalik("kdv_orani") / 100), 0.01m) : perakende;
            // Lines that would change nothing are skipped, so no empty history row is written.
            if (liste == u.Ondalik("alis_liste_fiyati") && net == eskiNet && satis == perakende
                && k.Ondalik("iskonto1") == u.Ondalik("alis_iskonto1") && k.Ondalik("iskonto2") == u.Ondalik("alis_iskonto2")) continue;
            FiyatYaz(app, u, new Kayit
            {
                ["alis_liste_fiyati"] = liste, ["alis_iskonto1"] = k.Ondalik("iskonto1"), ["alis_iskonto2"] = k.Ondalik("iskonto2"),
                ["net_alis_maliyeti"] = net, ["perakende_fiyat"] = satis,
            }, "alis", null, "Alış faturası " + a.Metin("fatura_no"));
        }
    }

    public static void AlisSilOnce(Kayit a, Uygulama app)
    {
        // Stock movements must be removed and recounted while the invoice row still exists.
        foreach (var id in AlisHareketSil(app, a.Id)) StokYenile(app, id);
    }

    static List<long> AlisHareketSil(Uygulama app, long alisId)
    {
        // The product ids are read before the DELETE, because once it runs those rows are gone.
        var urunler = app.Db.Satirlar("SELECT DISTINCT `urun_id` FROM `stok_hareket` WHERE `kaynak_tur` = 'alis' AND `kaynak_id` = ?", alisId)
            .Select(r => r.Tam("urun_id")).ToList();
        app.Db.Sorgu("DELETE FROM `stok_hareket` WHERE `kaynak_tur` = 'alis' AND `kaynak_id` = ?", alisId);
        return urunler;
    }

    // ---------------- Tahsilat / ödeme ----------------
    public static Kayit TahsilatOnce(Kayit t, Kayit? eski, Uygulama app)
    {
        // A collection marked otomatik belongs to a sale and can only change through that sale.
        if (eski != null && !eski.Bos("otomatik"))
            throw new Hata("Satıştan oluşan otomatik tahsilat elle değiştirilemez; satışı düzenleyin.");
        if (t.Metin("yon") is not ("tahsilat" or "odeme")) throw new Hata("Yön tahsilat ya da ödeme olmalı.");
        string sekil = t.Metin("odeme_sekli");
        if (sekil is not ("nakit" or "havale_eft" or "kredi_karti" or "cek" or "senet")) throw new Hata("Geçerli bir ödeme şekli seçilmeli.");
        if (t.Ondalik("tutar") <= 0) throw new Hata("Tutar sıfırdan büyük olmalı.");
        // A missing approval state becomes "onaylandi", matching how KasaYenile reads a null
        // state.
        if (t.Bos("onay_durumu")) t["onay_durumu"] = "onaylandi";
        if (t.Bos("kullanici_id")) t["kullanici_id"] = app.Kimlik.Id;
        if (t.Bos("tarih")) t["tarih"] = TextFormat.Bugun();
        // Cheques and notes need a due date instead of an account, because money reaches an
        // account only when the cheque itself is collected or paid.
        if (sekil is "cek" or "senet")
        {
            if (t.Bos("cs_vade")) throw new Hata("Çek / senet için vade tarihi girilmeli.");
        }
        else if (t.Bos("kasa_banka_id")) throw new Hata("Kasa ya da banka hesabı seçilmeli.");
        return t;
    }

    public static void TahsilatSonra(Kayit t, Kayit? eski, Uygulama app)
    {
        // An existing cheque row linked to this collection is looked up by tahsilat_id. A result
        // of 0 means there is none.
        long id = t.Id, cs = app.Db.DegerTam("SELECT `id` FROM `cek_senet` WHERE `tahsilat_id` = ?", id);
        string sekil = t.Metin("odeme_sekli");
        // A linked cheque that has moved past portfoyde or verildi aborts the save here, before
        // anything is rewritten.
        if (cs != 0) CekSerbestMi(app, id);
        if (sekil is "cek" or "senet")
        {
            bool alinan = t.Metin("yon") == "tahsilat";
            // These ten values fill the shared columns of both the INSERT and the UPDATE. The
            // state is reset to portfoyde for a received cheque or verildi for a given one, which
            // CekSerbestMi has already required.
            var p = new object?[] { sekil, alinan ? "alinan" : "verilen", t["cari_id"], t.Ondalik("tutar"), t["cs_vade"], t["cs_banka"], t["cs_seri_no"], t["cs_kesideci"], t["santiye_id"], alinan ? "portfoyde" : "verildi" };
            if (cs == 0)
            {
                // The INSERT adds the date and this collection's id for its last two of twelve
                // placeholders.
                app.Db.Sorgu("INSERT INTO `cek_senet` (`tur`, `yon`, `cari_id`, `tutar`, `vade_tarihi`, `banka`, `seri_no`, `kesideci`, `santiye_id`, `durum`, `tarih`, `tahsilat_id`) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    p.Concat(new object?[] { Gun(t.Metin("tarih")), id }).ToArray());
                cs = app.Db.DegerTam("SELECT last_insert_rowid()");
                // The portfolio number is built from the new row id, so id 42 becomes CS-00042.
                app.Db.Sorgu("UPDATE `cek_senet` SET `portfoy_no` = ? WHERE `id` = ?", "CS-" + cs.ToString("00000"), cs);
            }
            else
                app.Db.Sorgu("UPDATE `cek_senet` SET `tur` = ?, `yon` = ?, `cari_id` = ?, `tutar` = ?, `vade_tarihi` = ?, `banka` = ?, `seri_no` = ?, `kesideci` = ?, `santiye_id` = ?, `durum` = ? WHERE `id` = ?",
                    p.Append(cs).ToArray());
        }
        else if (cs != 0)
        {
            // When the payment method is no longer a cheque or note, the linked cheque row is
            // deleted.
            app.Db.Sorgu("DELETE FROM `cek_senet` WHERE `id` = ?", cs);
            cs = 0;
        }
        app.Db.Sorgu("UPDATE `tahsilat` SET `cek_senet_id` = ? WHERE `id` = ?", cs == 0 ? null : cs, id);
        t["cek_senet_id"] = cs == 0 ? null : cs;
        // Both the new and the old record are refreshed, so moving a payment to another customer
        // or account updates both sides.
        foreach (var k in new[] { t, eski })
        {
            if (k == null) continue;
            CariYenile(app, k["cari_id"]);
            if (!k.Bos("kasa_banka_id")) KasaYenile(app, k.Tam("kasa_banka_id"));
        }
    }

    public static void TahsilatSilOnce(Kayit t, Uygulama app)
    {
        if (!t.Bos("otomatik")) throw new Hata("Satıştan oluşan otomatik tahsilat silinemez; satışı düzenleyin ya da silin.");
        CekSerbestMi(app, t.Id);
        // All cheque rows linked to the collection are deleted only after CekSerbestMi confirms
        // that none has been processed.
        app.Db.Sorgu("DELETE FROM `cek_senet` WHERE `tahsilat_id` = ?", t.Id);
    }

    static void CekSerbestMi(Uygulama app, long tahsilatId)
    {
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `cek_senet` WHERE `tahsilat_id` = ? AND `durum` NOT IN ('portfoyde', 'verildi')", tahsilatId) > 0)
            throw new Hata("Çeki / senedi işlem görmüş (tahsil, ciro, karşılıksız…) tahsilat değiştirilemez ya da silinemez.");
    }

    public static void TahsilatSilSonra(Kayit t, Uygulama app)
    {
        CariYenile(app, t["cari_id"]);
        if (!t.Bos("kasa_banka_id")) KasaYenile(app, t.Tam("kasa_banka_id"));
    }

    // ---------------- Çek / senet ----------------
    static readonly string[] AlinanDurumlar = { "portfoyde", "tahsile_verildi", "tahsil_edildi", "karsiliksiz", "protestolu", "ciro_edildi", "iade_edildi" };

    public static Kayit CekOnce(Kayit c, Kayit? eski, Uygulama app)
    {
        // Unset fields default to a received cheque in the portfolio, dated today.
        if (c.Bos("tur")) c["tur"] = "cek";
        if (c.Bos("yon")) c["yon"] = "alinan";
        if (c.Bos("tarih")) c["tarih"] = TextFormat.Bugun();
        bool alinan = c.Metin("yon") == "alinan";
        if (c.Bos("durum")) c["durum"] = alinan ? "portfoyde" : "verildi";
        string durum = c.Metin("durum");
        // A received cheque may take any state in AlinanDurumlar. A given one may only be verildi
        // or odendi.
        if (!(alinan ? AlinanDurumlar : new[] { "verildi", "odendi" }).Contains(durum))
            throw new Hata((alinan ? "Alınan" : "Verilen") + " çek / senet \"" + app.Goster("cek_senet", "durum", durum) + "\" durumuna alınamaz.");
        if (durum is ("tahsil_edildi" or "odendi") && c.Bos("kasa_banka_id"))
            throw new Hata("Tahsil edilen ya da ödenen çek / senet için kasa veya banka hesabı seçilmeli.");
        if (durum == "ciro_edildi" && c.Bos("ciro_cari_id")) throw new Hata("Ciro edilen çek için ciro edilen cari seçilmeli.");
        return c;
    }

    public static void CekSonra(Kayit c, Kayit? eski, Uygulama app)
    {
        var kayitlar = new[] { c, eski }.OfType<Kayit>().ToList();
        // For both the new and old versions, the drawer and the endorsee are refreshed; an id of 0
        // is ignored inside CariYenile.
        foreach (var id in kayitlar.SelectMany(k => new[] { k.Tam("cari_id"), k.Tam("ciro_cari_id") }).Distinct()) CariYenile(app, id);
        foreach (var id in kayitlar.Select(k => k.Tam("kasa_banka_id")).Where(x => x != 0).Distinct()) KasaYenile(app, id);
    }

    // ---------------- Kasa / banka ----------------
    public static void KasaYenile(Uygulama app, long id)
    {
        // Cheque collections reach an account only when the cheque itself is collected or paid.
        decimal bakiye = app.Db.DegerOndalik("SELECT `acilis_bakiyesi` FROM `kasa_banka` WHERE `id` = ?", id)
            + app.Db.DegerOndalik("SELECT SUM(CASE WHEN `yon` = 'odeme' THEN -`tutar` ELSE `tutar` END) FROM `tahsilat` WHERE `kasa_banka_id` = ? AND COALESCE(`onay_durumu`, 'onaylandi') = 'onaylandi' AND `odeme_sekli` NOT IN ('cek', 'senet')", id)
            + app.Db.DegerOndalik("SELECT SUM(CASE WHEN `durum` = 'odendi' THEN -`tutar` ELSE `tutar` END) FROM `cek_senet` WHERE `kasa_banka_id` = ? AND `durum` IN ('tahsil_edildi', 'odendi')", id);
        // The account balance is the opening balance plus approved non-cheque collections minus
        // payments, plus collected cheques minus paid ones.
        app.Db.Sorgu("UPDATE `kasa_banka` SET `bakiye` = ? WHERE `id` = ?", Yuvarla(bakiye, 2), id);
    }

    // ---------------- Cari bakiye, ekstre, yaşlandırma ----------------
    public sealed class CariHareket
    {
        /// <summary>
        /// Zaman holds the raw date text, which CariHareketleri sorts through Gun.
        /// </summary>
        public string Zaman = "", Belge = "", Aciklama = "";
        public long? SantiyeId;
        public decimal Borc, Alacak;
        internal string Vade = "";   // due date used by the ageing
        internal decimal Yas;        // part of the debit that ages (a sale's veresiye part)
    }

    public static void CariYenile(Uygulama app, object? cariId) => CariYenile(app, Cevir.Tam(cariId));

    public static void CariYenile(Uygulama app, long cariId)
    {
        // An id of 0 is ignored, so callers can pass an empty cari_id or ciro_cari_id without
        // filtering it.
        if (cariId == 0) return;
        var h = CariHareketleri(app, cariId);
        // The balance is total debit minus total credit, so a positive value means the customer
        // owes.
        app.Db.Sorgu("UPDATE `cari` SET `bakiye` = ? WHERE `id` = ?", Yuvarla(h.Sum(x => x.Borc - x.Alacak), 2), cariId);
        // Each site of this customer gets the sum of only the ledger lines tagged with its id.
        // Lines without a site count only toward the customer total.
        foreach (var s in app.Db.Satirlar("SELECT `id` FROM `santiye` WHERE `cari_id` = ?", cariId))
            app.Db.Sorgu("UPDATE `santiye` SET `bakiye` = ? WHERE `id` = ?", Yuvarla(h.Where(x => x.SantiyeId == s.Id).Sum(x => x.Borc - x.Alacak), 2), s.Id);
    }

    public static List<CariHareket> CariHareketleri(Uygulama app, long cariId)
    {
        var l = new List<CariHareket>();
        // A site id is null when the row has none.
        long? Sant(Kayit r) => r.Bos("santiye_id") ? null : r.Tam("santiye_id");
        foreach (var s in app.Db.Satirlar("SELECT * FROM `satis` WHERE `cari_id` = ? ORDER BY `id`", cariId))
        {
            // A return becomes a credit. A sale is a debit whose veresiye part, not the whole
            // total, is what ages.
            bool iade = s.Metin("tur") == "iade";
            decimal g = s.Ondalik("genel_toplam");
            l.Add(new CariHareket
            {
                Zaman = s.Metin("tarih"), Belge = s.Metin("belge_no"), SantiyeId = Sant(s),
                Aciklama = app.Goster("satis", "tur", s["tur"]) + " — " + OdemeAdi(s.Metin("odeme_tipi")),
                Borc = iade ? 0 : g, Alacak = iade ? g : 0,
                Vade = Gun(s.MetinVeyaNull("vade_tarihi") ?? s.Metin("tarih")), Yas = iade ? 0 : s.Ondalik("veresiye_tutar"),
            });
        }
        // The LEFT JOINs bring in the sale's document number or the cheque's portfolio number to
        // use as the document reference.
        foreach (var t in app.Db.Satirlar("SELECT t.*, c.`portfoy_no`, s.`belge_no` FROM `tahsilat` t LEFT JOIN `cek_senet` c ON c.`id` = t.`cek_senet_id` LEFT JOIN `satis` s ON s.`id` = t.`satis_id` WHERE t.`cari_id` = ? ORDER BY t.`id`", cariId))
        {
            bool odeme = t.Metin("yon") == "odeme";
            string not = t.Metin("aciklama");
            l.Add(new CariHareket
            {
                Zaman = t.Metin("tarih"), Belge = t.MetinVeyaNull("belge_no") ?? t.Metin("portfoy_no"), SantiyeId = Sant(t),
                Aciklama = app.Goster("tahsilat", "yon", t["yon"]) + " — " + app.Goster("tahsilat", "odeme_sekli", t["odeme_sekli"]) + (not.Length > 0 ? ": " + not : ""),
                Borc = odeme ? t.Ondalik("tutar") : 0, Alacak = odeme ? 0 : t.Ondalik("tutar"),
                Vade = Gun(t.Metin("tarih")), Yas = odeme && t.Bos("otomatik") ? t.Ondalik("tutar") : 0,
            });
        }
        // A purchase invoice credits the supplier with its grand total, has no site and never
        // ages.
        foreach (var a in app.Db.Satirlar("SELECT * FROM `alis` WHERE `tedarikci_id` = ? ORDER BY `id`", cariId))
            l.Add(new CariHareket { Zaman = a.Metin("fatura_tarihi"), Belge = a.Metin("fatura_no"), Aciklama = "Alış faturası", Alacak = a.Ondalik("genel_toplam") });
        // A returned or bounced cheque puts its amount back on the drawer; an endorsed one debits the endorsee.
        foreach (var c in app.Db.Satirlar("SELECT * FROM `cek_senet` WHERE (`cari_id` = ? AND `durum` IN ('karsiliksiz', 'protestolu', 'iade_edildi')) OR (`ciro_cari_id` = ? AND `durum` = 'ciro_edildi') ORDER BY `id`", cariId, cariId))
        {
            // A bounced or endorsed cheque is dated at its due date, or at its entry date if no
            // due date is set.
            string zaman = c.MetinVeyaNull("vade_tarihi") ?? c.Metin("tarih");
            bool ciro = c.Metin("durum") == "ciro_edildi";
            l.Add(new CariHareket
            {
                Zaman = zaman, Belge = c.Metin("portfoy_no"), SantiyeId = ciro ? null : Sant(c),
                Aciklama = app.Goster("cek_senet", "tur", c["tur"]) + " — " + app.Goster("cek_senet", "durum", c["durum"])
                    + (ciro ? " (" + app.GorunumAdi("cari", c.Tam("cari_id")) + ")" : ""),
                Borc = c.Ondalik("tutar"), Vade = Gun(zaman), Yas = c.Ondalik("tutar"),
            });
        }
        // The sort is by day only and is stable, so lines on the same day keep the order sales,
        // collections, purchases, then cheques.
        return l.OrderBy(x => Gun(x.Zaman), StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Holds the balance and its split into not-yet-due and overdue buckets; EnEski is the largest
    /// overdue day count seen.
    /// </summary>
    public sealed class Yaslandirma
    {
        public decimal Bakiye, Gelmemis, D1_30, D31_60, D61_90, D90, Gecen;
        public int EnEski;
    }

    public static Yaslandirma Yaslandir(Uygulama app, long cariId, string? bugun = null)
    {
        var h = CariHareketleri(app, cariId);
        // The list is rebuilt here the same way CariYenile builds it, so Bakiye matches the stored
        // customer balance.
        var y = new Yaslandirma { Bakiye = Yuvarla(h.Sum(x => x.Borc - x.Alacak), 2) };
        decimal kalan = y.Bakiye;
        // A zero or credit balance has nothing to age, so only Bakiye is set.
        if (kalan <= 0) return y;
        string gun = Gun(bugun ?? TextFormat.Bugun());
        // FIFO: payments closed the oldest debts, so the balance sits on the newest ones.
        for (int i = h.Count - 1; i >= 0 && kalan > 0; i--)
        {
            if (h[i].Yas <= 0) continue;
            decimal pay = Math.Min(kalan, h[i].Yas);
            kalan -= pay;
            int gec = GunFarki(h[i].Vade, gun);
            // A result of zero or less from GunFarki, from the due date to today, counts as not
            // yet due.
            if (gec <= 0) { y.Gelmemis += pay; continue; }
            if (gec <= 30) y.D1_30 += pay; else if (gec <= 60) y.D31_60 += pay; else if (gec <= 90) y.D61_90 += pay; else y.D90 += pay;
            y.Gecen += pay;
            y.EnEski = Math.Max(y.EnEski, gec);
        }
        // Balance left over after all ageing debits are used up cannot be dated, so it is treated
        // as not yet due.
        y.Gelmemis += kalan;
        return y;
    }

    /// <summary>
    /// Returns the amount-weighted average number of days from today to the due dates. Example:
    /// 1000 due in 10 days and 3000 due in 30 gives (10000 + 90000) / 4000 = 25.
    /// </summary>
    public static decimal? OrtalamaVade(IEnumerable<Kayit> cekler)
    {
        string bugun = TextFormat.Bugun();
        decimal toplam = 0, agirlik = 0;
        foreach (var c in cekler.Where(c => !c.Bos("vade_tarihi")))
        {
            toplam += c.Ondalik("tutar");
            agirlik += c.Ondalik("tutar") * GunFarki(bugun, Gun(c.Metin("vade_tarihi")));
        }
        // null is returned when no cheque has a due date or their amounts sum to zero.
        return toplam == 0 ? null : Yuvarla(agirlik / toplam, 2);
    }
}
