/*
 * Prices document lines and turns sales, quotes and shipments into stored totals and derived rows.
 * BelgeKalemleri is the shared pricer: it resolves each line's product, unit, unit price and base
 * quantity, and returns the VAT-included subtotal and the VAT inside it. SatisOnce and TeklifOnce
 * use that result to validate a document and fill its header totals before it is stored.
 * SatisSonra then rebuilds the sale's stock movements and automatic collections from the stored
 * rows and refreshes stock, registers and customer balances. SevkOnce checks shipment quantities
 * against what is left on each sale line, and TeslimYenile recomputes delivered quantities and the
 * sale's delivery status whenever a shipment is saved or is about to be deleted.
 */
using CY.Veri;

namespace NalburiyePro;

/// <summary>Nalburiye Pro's own rules, part 2: document pricing, sales, quotes and site deliveries.</summary>
public static partial class BusinessRules
{
    // ---------------- Document pricing ----------------
    public sealed class BelgeSatiri
    {
        /// <summary>
        /// The line's product record; BelgeKalemleri sets it for every line it builds.
        /// </summary>
        public Kayit Urun = null!;
        /// <summary>
        /// Birim is the line's own unit, or the product's ana_birim when the line has none, so it
        /// can still be null.
        /// </summary>
        public string? Birim, IdisEtiketNo;
        /// <summary>
        /// AnaBirimMiktar is Miktar times the unit factor, rounded to 3 decimals. Tutar is the
        /// VAT-included line amount after the line discount, rounded to 2 decimals.
        /// </summary>
        public decimal Miktar, AnaBirimMiktar, BirimFiyat, IskontoYuzde, Tutar;
    }

    /// <summary>
    /// Result of BelgeKalemleri. It holds the totals before any document-level discount is applied.
    /// </summary>
    public sealed class BelgeHesabi
    {
        /// <summary>
        /// Ara is the sum of the line amounts, with VAT included. Kdv is the VAT contained in them,
        /// rounded once at the end rather than per line.
        /// </summary>
        public decimal Ara, Kdv;
        /// <summary>
        /// The lines come in the same order as the input list, and SatisOnce relies on that when it
        /// indexes them alongside its own records.
        /// </summary>
        public List<BelgeSatiri> Satirlar = [];
    }

    /// <summary>Prices the lines (VAT-included) in the document's group; `yaz` writes the results back into the lines.</summary>
    public static BelgeHesabi BelgeKalemleri(Uygulama app, string tablo, Kayit ust, List<Kayit> kalemler, bool yaz)
    {
        // An explicit fiyat_grubu_id on the header wins, and if it points to no record the group
        // is null, which means plain retail. Without one, Grup picks the customer's group or the
        // default group.
        Kayit? grup = !ust.Bos("fiyat_grubu_id") ? app.Bul("fiyat_grubu", ust.Tam("fiyat_grubu_id"))
            : Grup(app, ust.Bos("cari_id") ? null : ust.Tam("cari_id"));
        var h = new BelgeHesabi();
        decimal kdv = 0;
        foreach (var k in kalemler)
        {
            // A missing product aborts the whole document. The message gives the line's 1-based
            // position, taken from how many lines were priced before it.
            var u = app.Bul("urun", k.Tam("urun_id")) ?? throw new Hata((h.Satirlar.Count + 1) + ". kalemin ürünü bulunamadı.");
            string? birim = k.MetinVeyaNull("birim") ?? u.MetinVeyaNull("ana_birim");
            // A non-empty birim_fiyat already on the line is kept as entered; this is how quote
            // prices survive conversion to a sale. Otherwise the price comes from the group via
            // BirimFiyat.
            var r = new BelgeSatiri
            {
                Urun = u, Birim = birim, Miktar = k.Ondalik("miktar"), IskontoYuzde = k.Ondalik("iskonto_yuzde"),
                BirimFiyat = k.MetinVeyaNull("birim_fiyat") != null ? k.Ondalik("birim_fiyat") : BirimFiyat(app, u, birim, grup),
                IdisEtiketNo = k.MetinVeyaNull("idis_etiket_no"),
            };
            // For example, 2 koli with a factor of 12 gives 24 in the base unit. An undefined unit
            // throws here through BirimSatiri.
            r.AnaBirimMiktar = Yuvarla(r.Miktar * Carpan(app, u, birim));
            // For example, 3 × 100 with a 10% discount gives 270.00.
            r.Tutar = Yuvarla(r.Miktar * r.BirimFiyat * (1 - r.IskontoYuzde / 100), 2);
            decimal oran = u.Ondalik("kdv_orani");
            // The VAT is extracted from the VAT-included amount, so 118 at 18% gives 18. It is
            // summed unrounded and rounded only once, after the loop.
            kdv += r.Tutar * oran / (100 + oran);
            h.Ara += r.Tutar;
            h.Satirlar.Add(r);
            // With yaz false the caller's records are left untouched and only the computed result
            // is returned.
            if (!yaz) continue;
            // kdv_orani is copied from the product as it stands at pricing time.
            k["birim"] = birim; k["ana_birim_miktar"] = r.AnaBirimMiktar; k["birim_fiyat"] = r.BirimFiyat;
            k["iskonto_yuzde"] = r.IskontoYuzde; k["kdv_orani"] = oran; k["tutar"] = r.Tutar;
        }
        h.Kdv = Yuvarla(kdv, 2);
        return h;
    }

    // Same split as the counter page: cash first, card takes what cash left, the rest is credit.
    static (decimal Nakit, decimal Kart, decimal Veresiye) OdemeBol(string tip, decimal genel, decimal nakitTutar, decimal kartTutar)
    {
        // Cash takes the whole total for "nakit" and at most the entered cash for "karma". The
        // types "veresiye" and any unknown type get neither cash nor card, so the whole total
        // becomes credit.
        decimal nakit = tip == "nakit" ? genel : tip == "karma" ? Math.Min(genel, nakitTutar) : 0m;
        // Example for karma with a total of 500, cash 200 and card 400: cash is 200, card is
        // capped at 500 − 200 = 300, and credit is 0.
        decimal kart = tip == "kart" ? genel : tip == "karma" ? Math.Min(genel - nakit, kartTutar) : 0m;
        // The Max keeps credit from going negative when cash and card together cover more than the
        // total.
        return (nakit, kart, Yuvarla(Math.Max(0m, genel - nakit - kart), 2));
    }

    /// <summary>
    /// Result of RiskDurumuHesapla, used by SatisOnce to block credit sales.
    /// </summary>
    public sealed class RiskDurumu
    {
        /// <summary>
        /// Bakiye and Limit are read from the customer record.
        /// </summary>
        public decimal Bakiye, Limit;
        public bool Asim;
        /// <summary>
        /// Doluluk is the percentage of the limit used, including the extra credit; it is null when
        /// there is no limit.
        /// </summary>
        public decimal? Doluluk;
        /// <summary>
        /// A Turkish message for the user, to which SatisOnce appends its approval note.
        /// </summary>
        public string Mesaj = "";
    }

    /// <summary>The customer's balance against the risk limit after adding ekVeresiye; a limit of 0 means none.</summary>
    public static RiskDurumu RiskDurumuHesapla(Uygulama app, long cariId, decimal ekVeresiye)
    {
        var c = app.Bul("cari", cariId);
        // An unknown customer reads as balance 0 and limit 0, so it can never exceed.
        var r = new RiskDurumu { Bakiye = c?.Ondalik("bakiye") ?? 0m, Limit = c?.Ondalik("risk_limiti") ?? 0m };
        decimal toplam = r.Bakiye + ekVeresiye;
        // Example: balance 8000, extra 3000 and limit 10000 give a total of 11000, so Asim is true
        // and Doluluk is 110.
        r.Asim = r.Limit > 0 && toplam > r.Limit;
        r.Doluluk = r.Limit > 0 ? toplam / r.Limit * 100 : null;
        // Both outcomes produce a message; only the opening phrase changes with Asim.
        r.Mesaj = (r.Asim ? "Risk limiti aşılıyor: " : "Risk limiti içinde: ") + "bakiye " + TextFormat.ParaBicim(r.Bakiye, "₺")
            + " + veresiye " + TextFormat.ParaBicim(ekVeresiye, "₺") + " = " + TextFormat.ParaBicim(toplam, "₺")
            + (r.Limit > 0 ? ", limit " + TextFormat.ParaBicim(r.Limit, "₺") : ", limit yok") + ".";
        return r;
    }

    /// <summary>The lowest-id active account of the type ("kasa" or "pos").</summary>
    public static long? VarsayilanKasa(Uygulama app, string tur)
        => app.Db.DegerTam("SELECT `id` FROM `kasa_banka` WHERE `tur` = ? AND IFNULL(`aktif`, 1) <> 0 ORDER BY `id` LIMIT 1", tur) is > 0 and var id ? id : null;

    // ---------------- Sales ----------------
    static long SevkSayisi(Uygulama app, long satisId)
        => app.Db.DegerTam("SELECT COUNT(*) FROM `sevkiyat` WHERE `satis_id` = ? AND IFNULL(`durum`, '') <> 'iptal'", satisId);

    /// <summary>
    /// Before-save hook for a sale. eski is the stored version, or null for a new sale. kalemler
    /// holds the submitted lines, or is null when only header fields are saved. It fills defaults,
    /// prices the lines, checks credit and returns s with its totals.
    /// </summary>
    public static Kayit SatisOnce(Kayit s, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        if (s.Bos("tarih")) s["tarih"] = TextFormat.Simdi();
        if (s.Bos("tur")) s["tur"] = "perakende_fis";
        if (s.Bos("teslim_sekli")) s["teslim_sekli"] = "hemen";
        string tur = s.Metin("tur"), tarih = s.Metin("tarih");
        // A return is never shipped, even when teslim_sekli says "sevk".
        bool iade = tur == "iade", sevk = s.Metin("teslim_sekli") == "sevk" && !iade;
        long? cariId = s.Bos("cari_id") ? null : s.Tam("cari_id");
        Kayit? cari = cariId is long cid ? app.Bul("cari", cid) : null;
        // The price group is stored on the sale, so later repricing of its stored lines uses the
        // same group.
        if (s.Bos("fiyat_grubu_id")) s["fiyat_grubu_id"] = Grup(app, cariId)?.Id;
        // A site requires a customer, and its cari_id must equal the sale's customer.
        if (!s.Bos("santiye_id") && (cariId is null || app.Db.DegerTam("SELECT `cari_id` FROM `santiye` WHERE `id` = ?", s.Tam("santiye_id")) != cariId))
            throw new Hata("Seçilen şantiye bu cariye ait değil.");

        // Without new lines (a field-only update) the stored lines are kept and only the totals recomputed.
        var satirlar = kalemler ?? (eski == null ? [] : app.Kalemler("satis", eski.Id));
        // This also rejects a header-only save of a sale whose stored lines are empty.
        if (satirlar.Count == 0) throw new Hata("Satışta en az bir kalem olmalı.");
        // Priced values are written into the lines only when new lines were submitted; stored
        // lines are priced just for the totals.
        var h = BelgeKalemleri(app, "satis", s, satirlar, kalemler != null);
        // A stored line with the same id, product and base quantity is unchanged: it keeps its cost.
        var eskiK = kalemler != null && eski != null ? app.Kalemler("satis", eski.Id) : [];
        // Lines are matched by id, so a submitted line without a stored counterpart never matches.
        Kayit? Ayni(Kayit k) => eskiK.FirstOrDefault(e => e.Id == k.Id && e.Tam("urun_id") == k.Tam("urun_id")
            && e.Ondalik("ana_birim_miktar") == k.Ondalik("ana_birim_miktar"));
        // Once a non-cancelled shipment exists, the submitted lines must equal the stored ones in
        // count and each must match by id, product and base quantity. Header-only saves skip this
        // check.
        if (kalemler != null && eski != null && SevkSayisi(app, eski.Id) > 0 && (eskiK.Count != kalemler.Count || kalemler.Any(k => Ayni(k) == null)))
            throw new Hata("Sevkiyatı olan satışın kalemleri değiştirilemez; önce sevkiyatları iptal edin.");
        decimal maliyet = 0;
        for (int i = 0; i < satirlar.Count; i++)
        {
            var k = satirlar[i];
            if (kalemler != null)
            {
                // h.Satirlar[i] belongs to satirlar[i] because BelgeKalemleri keeps the input
                // order.
                var r = h.Satirlar[i];
                // An unchanged line keeps its stored cost even if the product's cost has moved
                // since. A new or changed line takes the current Maliyet × base quantity, e.g.
                // 4.25 × 24 = 102.00.
                k["maliyet"] = Ayni(k)?["maliyet"] ?? Yuvarla(Maliyet(r.Urun) * r.AnaBirimMiktar, 2);
                // Shipped sales start undelivered, and SatisSonra then sets the delivered amounts
                // from the shipments. Sales handed over at once count as fully delivered.
                k["teslim_edilen"] = sevk ? 0m : r.AnaBirimMiktar;
            }
            // When the save is header-only, each stored line contributes its stored cost.
            maliyet += k.Ondalik("maliyet");
        }

        // Example: a subtotal of 1000 and a discount of 100 give a total of 900. A discount larger
        // than the subtotal leaves the total at 0.
        decimal ara = h.Ara, iskonto = s.Ondalik("iskonto_tutari"), genel = Math.Max(0m, Yuvarla(ara - iskonto, 2));
        // The document discount reduces the VAT in proportion; VAT of 180 × 900 / 1000 gives 162.
        decimal kdv = ara > 0 ? Yuvarla(h.Kdv * genel / ara, 2) : 0m;
        var (nakit, kart, veresiye) = OdemeBol(s.Metin("odeme_tipi"), genel, s.Ondalik("nakit_tutar"), s.Ondalik("kart_tutar"));
        if (veresiye > 0 && cari == null) throw new Hata("Veresiye satış için cari seçilmeli.");
        // Risk and overdue checks only when this save adds credit; risk_onayi passes both.
        decimal eskiVeresiye = eski != null && eski.Tam("cari_id") == cariId && eski.Metin("tur") != "iade" ? eski.Ondalik("veresiye_tutar") : 0m;
        // A non-empty risk_onayi skips both the limit check and the overdue check.
        if (!iade && cari != null && s.Bos("risk_onayi") && veresiye > eskiVeresiye)
        {
            var r = RiskDurumuHesapla(app, cari.Id, veresiye - eskiVeresiye);
            if (r.Asim) throw new Hata(r.Mesaj + " Kaydetmek için yönetici risk onayı gerekir.");
            // Yaslandir is run for the sale's date part, and a Gecen amount above 0.005 blocks the
            // save.
            var y = Yaslandir(app, cari.Id, Gun(tarih));
            if (y.Gecen > 0.005m)
                throw new Hata("Vadesi geçmiş borç var: " + TextFormat.ParaBicim(y.Gecen, "₺") + " (en eski " + y.EnEski
                    + " gün). Veresiye satış için yönetici risk onayı gerekir.");
        }

        s["ara_toplam"] = ara; s["iskonto_tutari"] = iskonto; s["genel_toplam"] = genel; s["kdv_toplam"] = kdv;
        // Example: a total of 900, VAT of 162 and cost of 500 give a gross profit of 238.
        s["maliyet_toplam"] = Yuvarla(maliyet, 2); s["brut_kar"] = Yuvarla(genel - kdv - maliyet, 2);
        s["nakit_tutar"] = nakit; s["kart_tutar"] = kart; s["veresiye_tutar"] = veresiye;
        // A default register or POS is filled only when the sale carries that kind of payment and
        // none was chosen.
        if (nakit > 0 && s.Bos("kasa_id")) s["kasa_id"] = VarsayilanKasa(app, "kasa");
        if (kart > 0 && s.Bos("pos_id")) s["pos_id"] = VarsayilanKasa(app, "pos");
        // The due date is the sale day plus the customer's vade_gun. A customer is present here
        // because credit without a customer was rejected above.
        s["vade_tarihi"] = veresiye > 0 && !iade ? TextFormat.TarihEkle(Gun(tarih), (int)cari!.Tam("vade_gun"), "day") : null;
        s["teslim_durumu"] = sevk ? "sevk_bekliyor" : "teslim_edildi";
        // A customer registered for e-invoices gets e_fatura. A wholesale invoice, or a retail
        // receipt at or above the fatura_siniri setting, gets e_arsiv. Anything else gets "yok".
        string eTur = cari != null && !cari.Bos("e_fatura_mukellefi") ? "e_fatura"
            : tur == "toptan_fatura" || (tur == "perakende_fis" && genel >= app.SektorAyarOndalik("fatura_siniri", 9900m)) ? "e_arsiv" : "yok";
        s["e_belge_tur"] = eTur;
        // An existing e_belge_no marks the e-document as issued, and a pending type marks it
        // ready.
        s["e_belge_durumu"] = !s.Bos("e_belge_no") ? "kesildi" : eTur != "yok" ? "hazir" : null;
        return s;
    }

    /// <summary>Rebuilds the sale's stock movements and automatic collections, then stock, registers and balances.</summary>
    public static void SatisSonra(Kayit s, Kayit? eski, Uygulama app)
    {
        long id = s.Id;
        // The sale is re-read by id, so the rest of the method works from the stored values.
        s = app.Bul("satis", id)!;
        bool iade = s.Metin("tur") == "iade";
        string tarih = s.Metin("tarih"), belge = s.Metin("belge_no");
        // Products from the old movements are collected before the delete, so products removed
        // from the sale also get their stock recomputed.
        var urunler = app.Db.Satirlar("SELECT DISTINCT `urun_id` FROM `stok_hareket` WHERE `kaynak_tur` = 'satis' AND `kaynak_id` = ?", id)
            .Select(r => r.Tam("urun_id")).ToHashSet();
        // Delete-then-insert rebuilds the movements from scratch on every save.
        app.Db.Sorgu("DELETE FROM `stok_hareket` WHERE `kaynak_tur` = 'satis' AND `kaynak_id` = ?", id);
        foreach (var k in app.Kalemler("satis", id))
        {
            decimal ana = k.Ondalik("ana_birim_miktar");
            // A sale moves stock out as a negative quantity and a return moves it in as a positive
            // one. The unit cost is line cost / base quantity at 4 decimals, and null for a zero
            // quantity.
            app.Db.Sorgu("INSERT INTO `stok_hareket` (`tarih`, `urun_id`, `tur`, `miktar`, `birim_maliyet`, `aciklama`, `kaynak_tur`, `kaynak_id`) " +
                "VALUES (?, ?, ?, ?, ?, ?, 'satis', ?)", tarih, k.Tam("urun_id"), iade ? "iade" : "satis", iade ? ana : -ana,
                ana != 0 ? Yuvarla(k.Ondalik("maliyet") / ana, 4) : null, belge, id);
            urunler.Add(k.Tam("urun_id"));
        }
        // For shipped sales this overwrites the zeros that SatisOnce set with the amounts actually
        // shipped, and adds the sale's products.
        if (s.Metin("teslim_sekli") == "sevk" && !iade) urunler.UnionWith(TeslimYenile(app, id));
        foreach (long u in urunler) StokYenile(app, u);

        // The same rebuild pattern applies to collections; only rows with otomatik = 1 are
        // replaced, and manual ones stay.
        var kasalar = app.Db.Satirlar("SELECT DISTINCT `kasa_banka_id` FROM `tahsilat` WHERE `satis_id` = ? AND `otomatik` = 1", id)
            .Select(r => r.Tam("kasa_banka_id")).ToHashSet();
        app.Db.Sorgu("DELETE FROM `tahsilat` WHERE `satis_id` = ? AND `otomatik` = 1", id);
        // Cash goes to kasa_id and card goes to pos_id. Credit creates no collection row.
        foreach (var (tutar, sekil, alan) in new[] { (s.Ondalik("nakit_tutar"), "nakit", "kasa_id"), (s.Ondalik("kart_tutar"), "kredi_karti", "pos_id") })
        {
            if (tutar <= 0) continue;
            // A return is recorded as a payment (odeme) rather than a collection, dated by the day
            // part of the sale date.
            app.Db.Sorgu("INSERT INTO `tahsilat` (`tarih`, `cari_id`, `santiye_id`, `yon`, `odeme_sekli`, `tutar`, `kasa_banka_id`, `aciklama`, " +
                "`onay_durumu`, `kullanici_id`, `satis_id`, `otomatik`) VALUES (?, ?, ?, ?, ?, ?, ?, ?, 'onaylandi', ?, ?, 1)",
                Gun(tarih), s["cari_id"], s["santiye_id"], iade ? "odeme" : "tahsilat", sekil, tutar, s[alan],
                iade ? "İade ödemesi (otomatik)" : "Satıştan otomatik tahsilat", app.Kimlik.Id, id);
            // An unset register gives 0 here, and the refresh loop below skips ids that are not
            // positive.
            kasalar.Add(s.Tam(alan));
        }
        foreach (long k in kasalar) if (k > 0) KasaYenile(app, k);
        if (!s.Bos("cari_id")) CariYenile(app, s.Tam("cari_id"));
        // When the sale moved to another customer, the previous customer's balance is refreshed
        // too.
        if (eski != null && !eski.Bos("cari_id") && eski.Tam("cari_id") != s.Tam("cari_id")) CariYenile(app, eski.Tam("cari_id"));
    }

    /// <summary>Removes the sale's derived rows (and its lines, so emanet is right at once).</summary>
    public static void SatisSilOnce(Kayit s, Uygulama app)
    {
        // Deletion is blocked while any non-cancelled shipment exists.
        if (SevkSayisi(app, s.Id) > 0) throw new Hata("Sevkiyatı olan satış silinemez; önce sevkiyatları iptal edin.");
        // Products from both movements and lines are collected before the deletes that remove
        // them.
        var urunler = app.Db.Satirlar("SELECT `urun_id` FROM `stok_hareket` WHERE `kaynak_tur` = 'satis' AND `kaynak_id` = ? " +
            "UNION SELECT `urun_id` FROM `satis_kalem` WHERE `satis_id` = ?", s.Id, s.Id).Select(r => r.Tam("urun_id")).ToList();
        app.Db.Sorgu("DELETE FROM `stok_hareket` WHERE `kaynak_tur` = 'satis' AND `kaynak_id` = ?", s.Id);
        app.Db.Sorgu("DELETE FROM `tahsilat` WHERE `satis_id` = ? AND `otomatik` = 1", s.Id);
        // The lines go now so that the emanet part of StokYenile no longer counts them.
        app.Db.Sorgu("DELETE FROM `satis_kalem` WHERE `satis_id` = ?", s.Id);
        foreach (long u in urunler) StokYenile(app, u);
    }

    /// <summary>
    /// Runs after the sale row is gone. The automatic collections were removed in SatisSilOnce, so
    /// the registers refresh without them.
    /// </summary>
    public static void SatisSilSonra(Kayit s, Uygulama app)
    {
        if (!s.Bos("cari_id")) CariYenile(app, s.Tam("cari_id"));
        foreach (string a in new[] { "kasa_id", "pos_id" }) if (!s.Bos(a)) KasaYenile(app, s.Tam(a));
    }

    // ---------------- Quotes ----------------
    public static Kayit TeklifOnce(Kayit t, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // A converted quote is frozen.
        if (eski?.Metin("durum") == "satisa_donustu") throw new Hata("Satışa dönüşmüş teklif değiştirilemez.");
        // Quotes store only the date, while sales take the full timestamp.
        if (t.Bos("tarih")) t["tarih"] = TextFormat.Bugun();
        if (t.Bos("hazirlayan")) t["hazirlayan"] = app.Kimlik.Id;
        if (t.Bos("durum")) t["durum"] = "taslak";
        if (t.Bos("fiyat_grubu_id")) t["fiyat_grubu_id"] = Grup(app, t.Bos("cari_id") ? null : t.Tam("cari_id"))?.Id;
        // yaz is false, so the quote's lines are not written here; KalemYaz does that after the
        // save.
        var h = BelgeKalemleri(app, "teklif", t, kalemler ?? (eski == null ? [] : app.Kalemler("teklif", eski.Id)), false);
        decimal genel = Math.Max(0m, Yuvarla(h.Ara - t.Ondalik("iskonto_tutari"), 2));
        t["ara_toplam"] = h.Ara; t["iskonto_tutari"] = t.Ondalik("iskonto_tutari"); t["genel_toplam"] = genel;
        // The document discount reduces the VAT in proportion, the same way as for sales.
        t["kdv_toplam"] = h.Ara > 0 ? Yuvarla(h.Kdv * genel / h.Ara, 2) : 0m;
        return t;
    }

    /// <summary>After the save: prices the record's stored lines (unit, base quantity, price, discount, VAT, amount) and writes them.</summary>
    public static void KalemYaz(Uygulama app, string tablo, long id)
    {
        // Stored lines are re-read after the save and priced with yaz true, which fills the
        // records that are then written back.
        var kalemler = app.Kalemler(tablo, id);
        BelgeKalemleri(app, tablo, app.Bul(tablo, id)!, kalemler, true);
        // The line table's name comes from app.Varlik(tablo).Kalem, and each line is updated by
        // its id.
        foreach (var k in kalemler)
            app.Db.Sorgu("UPDATE `" + app.Varlik(tablo).Kalem + "` SET `birim` = ?, `ana_birim_miktar` = ?, `birim_fiyat` = ?, `iskonto_yuzde` = ?, `kdv_orani` = ?, `tutar` = ? WHERE `id` = ?",
                k["birim"], k["ana_birim_miktar"], k["birim_fiyat"], k["iskonto_yuzde"], k["kdv_orani"], k["tutar"], k.Id);
    }

    /// <summary>Turns the quote into a sale at the quote's prices; the quote becomes "satisa_donustu".</summary>
    public static long TekliftenSatis(Uygulama app, long teklifId, Kayit ust, IDictionary<long, string?>? idis = null)
    {
        var t = app.Bul("teklif", teklifId) ?? throw new Hata("Teklif bulunamadı.");
        // Only quotes in draft, sent or accepted state convert. The message shows the display
        // label of the current state.
        if (t.Metin("durum") is not ("taslak" or "gonderildi" or "kabul"))
            throw new Hata("Bu teklif satışa dönüştürülemez (" + app.Goster("teklif", "durum", t["durum"]) + ").");
        // Header fields come from the quote, and the notes record the quote number.
        var satis = new Kayit
        {
            ["cari_id"] = t["cari_id"], ["santiye_id"] = t["santiye_id"], ["fiyat_grubu_id"] = t["fiyat_grubu_id"],
            ["iskonto_tutari"] = t["iskonto_tutari"], ["notlar"] = t.Metin("teklif_no") + " teklifinden",
        };
        // Only these keys are copied from ust, and only when present, so payment, delivery and
        // approval choices come from the counter.
        foreach (string a in new[] { "tur", "odeme_tipi", "nakit_tutar", "kart_tutar", "teslim_sekli", "risk_onayi", "tarih" })
            if (ust.ContainsKey(a)) satis[a] = ust[a];
        // birim_fiyat is copied so that BelgeKalemleri keeps the quote's prices instead of
        // repricing. The label is looked up by quote line id, and a blank entry becomes null.
        var kalemler = app.Kalemler("teklif", teklifId).Select(k => new Kayit
        {
            ["urun_id"] = k["urun_id"], ["birim"] = k["birim"], ["miktar"] = k["miktar"], ["birim_fiyat"] = k["birim_fiyat"],
            ["iskonto_yuzde"] = k["iskonto_yuzde"], ["kdv_orani"] = k["kdv_orani"],
            ["idis_etiket_no"] = idis != null && idis.TryGetValue(k.Id, out var e) && Metin(e).Length > 0 ? Metin(e) : null,
        }).ToList();
        // The sale is saved with its lines and then the quote is marked converted, both inside
        // KayitNoktasi; the new sale's id is returned.
        return app.Db.KayitNoktasi(() =>
        {
            long id = app.Kaydet("satis", satis, null, kalemler);
            app.Db.Sorgu("UPDATE `teklif` SET `durum` = 'satisa_donustu' WHERE `id` = ?", teklifId);
            return id;
        });
    }

    // ---------------- Deliveries ----------------
    /// <summary>Per sale line: Σ shipped quantity (base unit) over the sale's non-cancelled shipments, or only those on the way or delivered.</summary>
    public static Dictionary<long, decimal> SevkPlanli(Uygulama app, long satisId, long haricSevkId = 0, bool sadeceCikan = false)
        => app.Db.Satirlar("SELECT k.`satis_kalem_id` AS kid, SUM(k.`miktar`) AS m FROM `sevkiyat_kalem` k JOIN `sevkiyat` s ON s.`id` = k.`sevkiyat_id` " +
                "WHERE s.`satis_id` = ? AND s.`id` <> ? AND " + (sadeceCikan ? "s.`durum` IN ('yolda', 'teslim_edildi')" : "IFNULL(s.`durum`, '') <> 'iptal'") +
                " GROUP BY k.`satis_kalem_id`", satisId, haricSevkId)
            .ToDictionary(r => r.Tam("kid"), r => r.Ondalik("m"));

    // Delivered quantities and the sale's delivery status from the shipments; returns the products to refresh.
    static List<long> TeslimYenile(Uygulama app, long satisId, long haricSevkId = 0)
    {
        // Only shipments on the way or delivered count as delivered. haricSevkId leaves out one
        // shipment, which lets a deletion recompute before its row is gone.
        var cikan = SevkPlanli(app, satisId, haricSevkId, true);
        var kalemler = app.Kalemler("satis", satisId);
        bool tam = true, biraz = false;
        foreach (var k in kalemler)
        {
            decimal m = cikan.GetValueOrDefault(k.Id);
            // Every line is overwritten, with 0 when nothing has shipped for it.
            app.Db.Sorgu("UPDATE `satis_kalem` SET `teslim_edilen` = ? WHERE `id` = ?", m, k.Id);
            // The 0.0005 tolerance absorbs the 3-decimal rounding of base quantities.
            tam &= m >= k.Ondalik("ana_birim_miktar") - 0.0005m;
            biraz |= m > 0;
        }
        // All lines complete gives teslim_edildi, any quantity shipped gives kismi, and otherwise
        // sevk_bekliyor. A sale with no lines counts as delivered.
        app.Db.Sorgu("UPDATE `satis` SET `teslim_durumu` = ? WHERE `id` = ?", tam ? "teslim_edildi" : biraz ? "kismi" : "sevk_bekliyor", satisId);
        // The list may contain repeats, and callers de-duplicate it before refreshing stock.
        return kalemler.Select(k => k.Tam("urun_id")).ToList();
    }

    public static Kayit SevkOnce(Kayit s, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        if (s.Bos("satis_id")) throw new Hata("Sevkiyat için satış seçilmeli.");
        long satisId = s.Tam("satis_id");
        var satis = app.Bul("satis", satisId) ?? throw new Hata("Satış bulunamadı.");
        // Shipments are allowed only for sales marked "sevk" that are not returns.
        if (satis.Metin("teslim_sekli") != "sevk" || satis.Metin("tur") == "iade")
            throw new Hata(satis.Metin("belge_no") + " sevkiyatlı bir satış değil; sevkiyat oluşturulamaz.");
        // The customer and site always come from the sale and override any input.
        s["cari_id"] = satis["cari_id"];
        s["santiye_id"] = satis["santiye_id"];
        var cari = satis.Bos("cari_id") ? null : app.Bul("cari", satis.Tam("cari_id"));
        if (s.Bos("teslim_adresi"))
        {
            // The address comes from the sale's site when one is set, else from the customer.
            // Empty parts are dropped, and an empty result stays null.
            var yer = satis.Bos("santiye_id") ? cari : app.Bul("santiye", satis.Tam("santiye_id"));
            string adres = string.Join(", ", new[] { yer?.Metin("adres"), yer?.Metin("il_ilce") }.Where(x => !string.IsNullOrEmpty(x)));
            s["teslim_adresi"] = adres.Length > 0 ? adres : null;
        }
        if (s.Bos("durum")) s["durum"] = "planlandi";
        if (s.Bos("tarih")) s["tarih"] = TextFormat.Simdi();
        // An existing e_irsaliye_no marks the waybill as issued; a customer registered for
        // e-invoices marks it ready.
        s["e_irsaliye_durumu"] = !s.Bos("e_irsaliye_no") ? "kesildi" : cari != null && !cari.Bos("e_fatura_mukellefi") ? "hazir" : null;
        // A header-only save skips the quantity checks.
        if (kalemler == null) return s;

        var satisKalem = app.Kalemler("satis", satisId).ToDictionary(k => k.Id);
        // Planned quantities include planned shipments but leave out this shipment's stored
        // version, so an edit is not counted twice.
        var planli = SevkPlanli(app, satisId, eski?.Id ?? 0);
        var bu = new Dictionary<long, decimal>();
        foreach (var k in kalemler)
        {
            // A shipment line must point to a line of this very sale.
            if (!satisKalem.TryGetValue(k.Tam("satis_kalem_id"), out var sk))
                throw new Hata("Sevkiyat kalemi bu satışın bir kalemine bağlı olmalı.");
            // The product is always taken from the sale line.
            k["urun_id"] = sk["urun_id"];
            if (k.Ondalik("miktar") <= 0) throw new Hata("Sevk miktarı sıfırdan büyük olmalı.");
            // Several shipment lines for the same sale line add up.
            bu[sk.Id] = bu.GetValueOrDefault(sk.Id) + k.Ondalik("miktar");
            // Example: a base quantity of 100 with 60 planned elsewhere leaves 40, so entering 25
            // and 20 gives 45 and fails.
            decimal kalan = Yuvarla(sk.Ondalik("ana_birim_miktar") - planli.GetValueOrDefault(sk.Id));
            if (bu[sk.Id] > kalan + 0.0005m)
            {
                var u = app.Bul("urun", sk.Tam("urun_id"));
                // The remaining amount shown is floored at 0 when other shipments already exceed
                // the line.
                throw new Hata(u?.Metin("ad") + ": sevk edilebilecek kalan " + TextFormat.SayiKisa(Math.Max(0, kalan), 3) + " "
                    + BirimAdi(u?.Metin("ana_birim")) + ", girilen " + TextFormat.SayiKisa(bu[sk.Id], 3) + ".");
            }
        }
        return s;
    }

    public static void SevkSonra(Kayit s, Kayit? eski, Uygulama app)
    {
        var urunler = TeslimYenile(app, s.Tam("satis_id"));
        // When the shipment moved to another sale, the previous sale is recomputed too.
        if (eski != null && !eski.Bos("satis_id") && eski.Tam("satis_id") != s.Tam("satis_id")) urunler.AddRange(TeslimYenile(app, eski.Tam("satis_id")));
        foreach (long u in urunler.Distinct()) StokYenile(app, u);
    }

    /// <summary>There is no after-delete hook: the recalculation runs here without this shipment.</summary>
    public static void SevkSilOnce(Kayit s, Uygulama app)
    {
        // A delivered shipment cannot be deleted.
        if (s.Metin("durum") == "teslim_edildi") throw new Hata("Teslim edilmiş sevkiyat silinemez.");
        // This shipment is excluded from the recompute, because its row still exists at this
        // point.
        foreach (long u in TeslimYenile(app, s.Tam("satis_id"), s.Id).Distinct()) StokYenile(app, u);
    }
}
