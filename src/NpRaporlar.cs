/*
 * NalburiyePro raporları: kritik stok, vade yaşlandırma, çek vade analizi,
 * e-belge veri hazırlama ve İDİS inşaat demiri listesi bu dosyada.
 */
using System.Globalization;
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using static CY.Arayuz.UiBuilder;

namespace NalburiyePro;

/// <summary>
/// Builds five report pages: critical stock with reorder suggestions per supplier, receivables
/// aging per account, cheque and note maturity buckets, sales waiting for e-documents, and an İDİS
/// sales list in tonnes. Each page method reads records through app.Listele or raw SQL on app.Db,
/// turns them into object-array rows, and passes them to UiBuilder.Tablo inside cards stacked by
/// Dikey. The Excel buttons capture the record lists already loaded for the page, so an export
/// starts from the same set that was shown. The İDİS date range comes from page parameters; the
/// Listele button writes the chosen dates back and calls b.Yenile, which rebuilds the page through
/// TarihAraligi.
/// </summary>
public static class NpRaporlar
{
    /// <summary>
    /// Invariant culture keeps date strings and counts in a fixed format whatever the machine
    /// locale is.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Dates become yyyy-MM-dd text, which sorts the same way ordinally as chronologically;
    /// TarihAraligi and the SQL range filters depend on this.
    /// </summary>
    static string Tarih(DateTime t) => t.ToString("yyyy-MM-dd", Inv);

    /// <summary>bas/bit sorgu parametrelerini doğrular, ters verilmişse yer değiştirir.</summary>
    static (string bas, string bit) TarihAraligi(SayfaBaglami b, string bas, string bit)
    {
        // Each bound is read from the "bas"/"bit" parameter, and the given default is used when
        // TarihCoz returns null. The ordinal swap on the next line and the later ParseExact calls
        // assume both values end up in yyyy-MM-dd form.
        string a = Alan.TarihCoz(BusinessRules.Metin(b.Al("bas"))) ?? bas, c = Alan.TarihCoz(BusinessRules.Metin(b.Al("bit"))) ?? bit;
        return string.CompareOrdinal(a, c) <= 0 ? (a, c) : (c, a);
    }

    // ===== Kritik stok listesi =====
    sealed record KritikSatir(Kayit U, decimal Satis30, decimal Oneri, decimal Paket);

    /// <summary>
    /// Selects active products whose min_stok is positive and whose stock is at or below it, up to
    /// 5000 by name. Each product gets a suggested order and a pack size, and products are grouped
    /// by supplier id, with 0 meaning no supplier.
    /// </summary>
    static Dictionary<long, List<KritikSatir>> KritikGruplar(Uygulama app)
    {
        // The window start carries a time part because stok_hareket.tarih is compared as full
        // date-time text.
        string baslangic = Saat.Simdi.AddDays(-30).ToString("yyyy-MM-dd HH:mm:ss", Inv);
        var gruplar = new Dictionary<long, List<KritikSatir>>();
        foreach (var u in app.Listele("urun", new Kosul { ["aktif"] = 1 }.Ham("`min_stok` > 0 AND `mevcut_stok` <= `min_stok`"), "ad ASC", 5000))
        {
            // The sum is negated so that sale movements, stored with negative quantities, give a
            // positive 30-day sales figure.
            decimal sat30 = -app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar`), 0) FROM `stok_hareket` WHERE `urun_id` = ? AND `tur` = 'satis' AND `tarih` >= ?", u.Id, baslangic);
            decimal mevcut = u.Ondalik("mevcut_stok");
            // Example: max 50, stock 8, 60 sold in 30 days, lead 10 days. The first term is
            // 50−8=42 and the second is 60/30×10×1.2−8=16, so the result is 42. A lead time of 0
            // counts as 1 day, and a negative result is clamped to 0.
            decimal oneri = Math.Max(Math.Max(u.Ondalik("max_stok") - mevcut, sat30 / 30m * Math.Max(1, u.Tam("tedarik_gun")) * 1.2m - mevcut), 0);
            // The pack size is the supplier multiplier when it is above 1. Otherwise it is the
            // largest multiplier among the koli/kutu/paket/top/makara units, or 1 if there is
            // none.
            decimal paket = u.Ondalik("tedarikci_carpan") > 1 ? u.Ondalik("tedarikci_carpan") : (app.Db.DegerOndalik("SELECT COALESCE(MAX(`carpan`), 0) FROM `urun_birim` WHERE `urun_id` = ? AND `birim` IN ('koli', 'kutu', 'paket', 'top', 'makara')", u.Id) is var c && c != 0 ? c : 1);
            // Rounds up to whole packs. For example, 42 with a pack of 12 gives ceil(3.5)=4, which
            // is 48. The tiny subtraction stops a value that is already whole, plus a decimal
            // residue, from gaining an extra unit or pack.
            oneri = paket > 1 ? Math.Ceiling(oneri / paket - 0.0000001m) * paket : Math.Ceiling(oneri - 0.0000001m);
            long tedarikci = u.Tam("tedarikci_id");
            // The list is created the first time a supplier id is seen.
            if (!gruplar.TryGetValue(tedarikci, out var liste)) gruplar[tedarikci] = liste = [];
            liste.Add(new KritikSatir(u, sat30, oneri, paket));
        }
        return gruplar;
    }

    /// <summary>
    /// Renders one card per supplier group, or a single empty-state card when no product is
    /// critical.
    /// </summary>
    public static object Kritik(Uygulama app, SayfaBaglami b)
    {
        var gruplar = KritikGruplar(app);
        if (gruplar.Count == 0) return Kart(Bos("Kritik stokta ürün yok. Minimum stok tanımlı ürünlerin tümü yeterli seviyede."));
        var yigin = Dikey(16);
        // Without cost permission the row amounts show "—" and the footer total is blank, although
        // the totals are still calculated.
        bool maliyetle = BusinessRules.MaliyetGorur(app);
        foreach (var (tedarikci, urunler) in gruplar)
        {
            decimal toplam = 0;
            var satirlar = new List<object[]>();
            foreach (var s in urunler)
            {
                var u = s.U;
                // The estimated amount is the rounded suggestion times net_alis_maliyeti, summed
                // into the supplier card's footer.
                decimal tutar = s.Oneri * u.Ondalik("net_alis_maliyeti"); toplam += tutar;
                long uid = u.Id;
                // The second line appears only for packed items. For example, 48 with a pack of 12
                // shows "4 × 12".
                var oneri = NpArayuz.IkiSatir(TextFormat.SayiKisa(s.Oneri, 3) + " " + BusinessRules.BirimAdi(u.Metin("ana_birim")), s.Paket > 1 ? TextFormat.SayiKisa(s.Oneri / s.Paket, 4) + " × " + TextFormat.SayiKisa(s.Paket, 4) : null);
                oneri.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                satirlar.Add([Baglanti(u.Metin("kod") + " " + u.Metin("ad"), () => Gezgin.Ac("urun", uid)), u.Metin("tedarikci_kodu"), TextFormat.SayiKisa(u["mevcut_stok"], 3), TextFormat.SayiKisa(u["min_stok"], 3) + " / " + TextFormat.SayiKisa(u["max_stok"], 3), TextFormat.SayiKisa(s.Satis30, 3), u.Tam("tedarik_gun") + " gün", oneri, maliyetle ? TextFormat.ParaBicim(tutar, "₺") : "—"]);
            }
            // Column specs give the header, right alignment and width. The footer puts its label
            // under Öneri and the cost total in the last column.
            var tablo = UiBuilder.Tablo(
                [new("Ürün", false, "3*"), new("Tedarikçi kodu"), new("Mevcut", true), new("Min / max", true), new("30 gün satış", true), new("Tedarik"), new("Öneri", true), new("Tahmini tutar", true)],
                satirlar,
                [null, null, null, null, null, null, "Toplam", maliyetle ? TextFormat.ParaBicim(toplam, "₺") : ""]
            );
            // Supplier id 0 collects the products without a supplier under their own heading.
            yigin.Children.Add(UiBuilder.Kart(tablo, tedarikci != 0 ? app.GorunumAdi("cari", tedarikci) : "Tedarikçisi tanımsız ürünler"));
        }
        yigin.Children.Add(UiBuilder.Ipucu("Öneri = max(azami stok − mevcut, son 30 gün satış hızı × tedarik süresi × 1,2 − mevcut); tedarikçinin liste birimine (koli, paket, top) yukarı yuvarlanır."));
        // The export closure reuses the gruplar computed for this render instead of querying
        // again.
        return new SayfaIcerigi(yigin)
        {
            Aksiyonlar = { UiBuilder.Buton("Sipariş önerisi (Excel)", "ikincil", "indir", () => KritikAktar(app, gruplar)) }
        };
    }

    /// <summary>
    /// Flattens every supplier group into one row per product for the sheet; no cost column is
    /// written. The file name carries today's date.
    /// </summary>
    static void KritikAktar(Uygulama app, Dictionary<long, List<KritikSatir>> gruplar)
    {
        var satirlar = new List<IReadOnlyList<object>>();
        foreach (var (tedarikci, urunler) in gruplar)
            foreach (var s in urunler)
                satirlar.Add([tedarikci != 0 ? app.GorunumAdi("cari", tedarikci) : "Tedarikçisiz", s.U.Metin("kod"), s.U.Metin("tedarikci_kodu"), s.U.Metin("ad"), TextFormat.SayiKisa(s.U["mevcut_stok"], 3), TextFormat.SayiKisa(s.U["min_stok"], 3), TextFormat.SayiKisa(s.U["max_stok"], 3), TextFormat.SayiKisa(s.Satis30, 3), TextFormat.SayiKisa(s.Oneri, 3), BusinessRules.BirimAdi(s.U.Metin("ana_birim"))]);
        DisaAktar.Tablo(app, "siparis-onerisi-" + TextFormat.Bugun(), "Sipariş önerisi", ["Tedarikçi", "Stok kodu", "Tedarikçi kodu", "Ürün", "Mevcut", "Min", "Max", "Son 30 gün satış", "Önerilen sipariş", "Birim"], satirlar);
    }

    // ===== Vade yaşlandırma =====
    public static object Yaslandirma(Uygulama app, SayfaBaglami b)
    {
        // Amounts of half a kuruş or less show as a dash, so rounding residue never appears as
        // 0,00.
        object P(decimal x) => x > 0.005m ? TextFormat.ParaBicim(x, "₺") : NpArayuz.Tire();
        // Risk percentages of 100 and above are red, 90 up to 100 are orange, and anything lower
        // is green.
        const int kirmiziEsik = 100, turuncuEsik = 90;
        var satirlar = new List<object[]>();
        decimal bakiye = 0, gelmemis = 0, d1 = 0, d31 = 0, d61 = 0, d90 = 0;
        // Accounts owing at least 0.01, largest balance first, capped at 2000.
        foreach (var c in app.Listele("cari", new Kosul { ["bakiye >="] = 0.01m }, "bakiye DESC", 2000))
        {
            // Yaslandir supplies the aging buckets for one account; the footer totals add up its
            // values.
            var y = BusinessRules.Yaslandir(app, c.Id);
            bakiye += y.Bakiye; gelmemis += y.Gelmemis; d1 += y.D1_30; d31 += y.D31_60; d61 += y.D61_90; d90 += y.D90;
            // Example: a balance of 4500 against a limit of 5000 gives 90, which shows orange.
            // Accounts with no positive limit show "—".
            decimal? risk = c.Ondalik("risk_limiti") > 0 ? c.Ondalik("bakiye") / c.Ondalik("risk_limiti") * 100 : null;
            // A reminder link is built only for accounts whose whatsapp_onay is not empty; the
            // message text comes from the aging result.
            string? link = !c.Bos("whatsapp_onay") ? BusinessRules.WaLink(c.MetinVeyaNull("telefon"), NpArayuz.VadeMesaji(app, c, y)) : null;
            long cid = c.Id;
            satirlar.Add([
                Baglanti(c.Metin("unvan"), () => Gezgin.Ac("cari", cid)),
                UiBuilder.SecimRozeti(app, "cari", "tur", c["tur"]),
                NpArayuz.Kalin(TextFormat.ParaBicim(c["bakiye"], "₺")),
                risk is { } r ? UiBuilder.Rozet("%" + TextFormat.SayiKisa(r, 0), r >= kirmiziEsik ? "kirmizi" : r >= turuncuEsik ? "turuncu" : "yesil", true) : "—",
                P(y.Gelmemis), P(y.D1_30), P(y.D31_60), P(y.D61_90), P(y.D90),
                y.EnEski > 0 ? y.EnEski + " gün" : "—",
                link != null ? UiBuilder.SimgeButon("whatsapp", "WhatsApp ile vade hatırlatması gönder", () => Ileti.Baglanti(link)) : null
            ]);
        }
        // The check follows the loop because the rows are only known after every account has been
        // aged.
        if (satirlar.Count == 0) return Kart(Bos("Borçlu cari yok."));
        var tablo = UiBuilder.Tablo(
            [new("Cari", false, "2*", 190), new("Tür"), new("Bakiye", true), new("Risk"), new("Vadesi gelmemiş", true), new("1–30 gün", true), new("31–60", true), new("61–90", true), new("90+", true), new("En eski"), new("")],
            satirlar,
            ["Toplam", null, TextFormat.ParaBicim(bakiye, "₺"), null, TextFormat.ParaBicim(gelmemis, "₺"), TextFormat.ParaBicim(d1, "₺"), TextFormat.ParaBicim(d31, "₺"), TextFormat.ParaBicim(d61, "₺"), TextFormat.ParaBicim(d90, "₺"), null, null]
        );
        // The hint card stacked under the table explains the FIFO aging and the risk formula.
        return UiBuilder.Dikey(16,
            Kart(tablo),
            UiBuilder.Ipucu("Ödemeler en eski borcu kapatır (FIFO); kalan bakiye en yeni veresiye satışlara dağıtılıp vade tarihine göre gecikme hesaplanır. Risk = bakiye / risk limiti. WhatsApp bağlantısı yalnızca izin veren carilerde görünür ve hazır, kibar bir vade hatırlatma metni açar."));
    }

    // ===== Çek vade analizi =====
    public static object CekVade(Uygulama app, SayfaBaglami b)
    {
        // Today's date string is the reference for every maturity day count below.
        string bugun = TextFormat.Bugun();
        // Bucket keys paired with their labels; this array order is also the row order of the
        // summary table.
        var dilimler = new[] { ("gecikmis", "Vadesi geçmiş"), ("h1", "0–7 gün"), ("h2", "8–14 gün"), ("ay", "15–30 gün"), ("ay3", "31–90 gün"), ("uzun", "90 gün +") };
        var yigin = Dikey(16);
        // Two passes: received items still in the portfolio or sent for collection, then issued
        // items still outstanding.
        foreach (var (yon, durumlar, baslik) in new[] { ("alinan", new[] { "portfoyde", "tahsile_verildi" }, "Alınan çek / senet (tahsil edilecek)"), ("verilen", new[] { "verildi" }, "Verilen çek / senet (ödenecek)") })
        {
            var kayitlar = app.Listele("cek_senet", new Kosul { ["yon"] = yon, ["durum"] = durumlar }, "vade_tarihi ASC", 5000);
            var top = dilimler.ToDictionary(d => d.Item1, _ => 0m);
            var adet = dilimler.ToDictionary(d => d.Item1, _ => 0);
            foreach (var c in kayitlar)
            {
                int gun = BusinessRules.GunFarki(bugun, c.Metin("vade_tarihi"));
                // A negative day count means overdue. Day 0 and day 7 fall in h1, 8 in h2, 30 in
                // ay, 31 in ay3, and above 90 in uzun.
                string dilim = gun < 0 ? "gecikmis" : gun <= 7 ? "h1" : gun <= 14 ? "h2" : gun <= 30 ? "ay" : gun <= 90 ? "ay3" : "uzun";
                top[dilim] += c.Ondalik("tutar"); adet[dilim]++;
            }
            var ozet = UiBuilder.Tablo(
                ["Vade dilimi", new("Adet", true), new("Tutar", true)],
                dilimler.Select(d => new object[] { d.Item2, adet[d.Item1].ToString(Inv), NpArayuz.Kalin(TextFormat.ParaBicim(top[d.Item1], "₺")) }).ToList(),
                ["Toplam", kayitlar.Count.ToString(Inv), TextFormat.ParaBicim(top.Values.Sum(), "₺")],
                null, "Kayıt bulunamadı.", true, null, false);
            // The detail table shows only the 25 earliest maturities; the row-click lambda indexes
            // this same list.
            var detayListe = kayitlar.Take(25).ToList();
            var detay = UiBuilder.Tablo(
                ["Portföy no", new("Cari", false, "2*"), new("Banka / seri", false, "2*"), "Vade", "Durum", new("Tutar", true)],
                detayListe.Select(c => new object[] { c.Metin("portfoy_no"), app.GorunumAdi("cari", c.Tam("cari_id")), (c.Metin("banka") + " " + c.Metin("seri_no")).Trim(), TextFormat.TarihBicim(c["vade_tarihi"]), UiBuilder.SecimRozeti(app, "cek_senet", "durum", c["durum"]), TextFormat.ParaBicim(c["tutar"], "₺") }).ToList(),
                null, r => Gezgin.Ac("cek_senet", detayListe[r].Id), "Kayıt yok.");
            // OrtalamaVade can return null, which is shown as "—".
            var ortVade = BusinessRules.OrtalamaVade(kayitlar);
            var ozetIzgara = Izgara([ozet, Istatistik("Ortalama vade", ortVade is { } ov ? TextFormat.SayiKisa(ov, 1) + " gün" : "—", "takvim", "mavi", "Tutar ağırlıklı, bugünden")]);
            ozetIzgara.Margin = new System.Windows.Thickness(14, 12, 14, 12);
            yigin.Children.Add(Kart(Dikey(0, ozetIzgara, detay), baslik));
        }
        return yigin;
    }

    /// <summary>
    /// Converts a sale line's base quantity to tonnes: kg is divided by 1000 (2500 kg gives 2.5),
    /// and any other unit is taken as already in tonnes. A missing product also falls into the
    /// second case. Each call does its own product lookup.
    /// </summary>
    static decimal Ton(Uygulama app, Kayit r)
    {
        var urun = app.Bul("urun", r.Tam("urun_id"));
        decimal miktar = r.Ondalik("ana_birim_miktar");
        return BusinessRules.Yuvarla(urun?.Metin("ana_birim") == "kg" ? miktar / 1000 : miktar);
    }

    // ===== e-Belge veri hazırlama =====
    public static object Ebelge(Uygulama app, SayfaBaglami b)
    {
        // The default start is the first day of the month two months before the current one,
        // giving the current month plus the two before it.
        var varsayilanBas = new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1).AddMonths(-2);
        var (bas, bit) = TarihAraligi(b, Tarih(varsayilanBas), TextFormat.Bugun());
        // Sales waiting for e-documents are listed regardless of the selected date range.
        var bekleyen = app.Listele("satis", new Kosul { ["e_belge_durumu"] = "hazir" }, "tarih ASC", 2000);
        // Selects sale lines for İDİS-flagged products. The end date is padded to 23:59:59 so
        // sales on the last day are included.
        var idis = app.Db.Satirlar(
            "SELECT k.`id`, k.`urun_id`, k.`ana_birim_miktar`, k.`idis_etiket_no`, " +
            "s.`id` AS satis_id, s.`tarih`, s.`belge_no`, s.`cari_id`, s.`tur`, s.`e_belge_no` " +
            "FROM `satis_kalem` k JOIN `satis` s ON s.`id` = k.`satis_id` JOIN `urun` u ON u.`id` = k.`urun_id` " +
            "WHERE u.`idis_kapsaminda` = 1 AND s.`tarih` >= ? AND s.`tarih` <= ? ORDER BY s.`tarih` ASC, k.`id` ASC",
            bas + " 00:00:00", bit + " 23:59:59");

        var bekleyenSatirlar = bekleyen.Select(s =>
        {
            // The deadline is the sale day plus 7 days. A negative remaining count is overdue
            // (red), 0–2 days is orange, and more is green.
            string tarih = TextFormat.TarihEkle(BusinessRules.Gun(s.Metin("tarih")), 7, "day");
            int gun = BusinessRules.GunFarki(TextFormat.Bugun(), tarih);
            long sid = s.Id;
            return new object[] { Baglanti(s.Metin("belge_no"), () => Gezgin.Ac("satis", sid)), TextFormat.TarihBicim(s["tarih"]), !s.Bos("cari_id") ? app.GorunumAdi("cari", s.Tam("cari_id")) : "Perakende", app.Goster("satis", "e_belge_tur", s["e_belge_tur"]), TextFormat.ParaBicim(s["genel_toplam"], "₺"), UiBuilder.Rozet(gun >= 0 ? gun + " gün" : Math.Abs(gun) + " gün geçti", gun < 0 ? "kirmizi" : gun <= 2 ? "turuncu" : "yesil") };
        }).ToList();
        var bekleyenTablo = UiBuilder.Tablo([new("Belge"), new("Tarih"), new("Alıcı", false, "2*"), new("Tür"), new("Tutar", true), new("Son güne kalan")], bekleyenSatirlar, bosMesaji: "Düzenlenmeyi bekleyen e-belge yok.");

        var yigin = Dikey(16, Kart(bekleyenTablo, "e-Arşiv / e-Fatura bekleyen satışlar",
            UiBuilder.Buton("Entegratör taslağı (Excel)", "hayalet", "indir", () => EbelgeAktar(app, bekleyen))));

        // İDİS listesi
        var basG = UiBuilder.Tarih(null, DateTime.ParseExact(bas, "yyyy-MM-dd", Inv)); basG.Width = 150;
        var bitG = UiBuilder.Tarih(null, DateTime.ParseExact(bit, "yyyy-MM-dd", Inv)); bitG.Width = 150;
        // If a picker is cleared, the current bound is kept. Yenile then rebuilds the page, and
        // TarihAraligi re-reads and orders the new values.
        var getirDugme = UiBuilder.Buton("Listele", "ikincil", "filtre", () => { b.Parametreler["bas"] = Tarih(basG.Deger ?? DateTime.ParseExact(bas, "yyyy-MM-dd", Inv)); b.Parametreler["bit"] = Tarih(bitG.Deger ?? DateTime.ParseExact(bit, "yyyy-MM-dd", Inv)); b.Yenile(); });
        var filtreSatiri = new System.Windows.Controls.WrapPanel();
        var filtreElemanlari = new System.Windows.UIElement[] { UiBuilder.Yazi("İDİS dönemi", false, 13, true, false), basG, bitG, getirDugme };
        foreach (var eleman in filtreElemanlari)
        {
            // Only framework elements take a margin; the cast guards the loop.
            if (eleman is System.Windows.FrameworkElement fw) fw.Margin = new System.Windows.Thickness(0, 4, 10, 4);
            filtreSatiri.Children.Add(eleman);
        }
        ((System.Windows.FrameworkElement)filtreSatiri.Children[0]).VerticalAlignment = System.Windows.VerticalAlignment.Center;
        yigin.Children.Add(Kart(filtreSatiri));

        // Net tonnage: return lines subtract and sales add.
        decimal tonToplam = 0;
        var idisSatirlar = idis.Select(r =>
        {
            decimal ton = Ton(app, r); tonToplam += r.Metin("tur") == "iade" ? -ton : ton;
            long sid = r.Tam("satis_id");
            return new object[] { TextFormat.TarihBicim(r["tarih"]), Baglanti(r.Metin("belge_no"), () => Gezgin.Ac("satis", sid)), !r.Bos("cari_id") ? app.GorunumAdi("cari", r.Tam("cari_id")) : "Perakende", app.GorunumAdi("urun", r.Tam("urun_id")), TextFormat.SayiKisa(ton, 3), r.Bos("idis_etiket_no") ? UiBuilder.Rozet("Etiket yok", "kirmizi") : r.Metin("idis_etiket_no") };
        }).ToList();
        var idisTablo = UiBuilder.Tablo(
            [new("Tarih"), new("Belge"), new("Alıcı", false, "2*"), new("Ürün", false, "2*"), new("Ton", true), new("İDİS etiket no")],
            idisSatirlar,
            [null, null, null, "Net", TextFormat.SayiKisa(tonToplam, 3), null],
            bosMesaji: "Bu dönemde İDİS kapsamında satış yok."
        );
        // The export receives the same rows and date range that the table shows.
        yigin.Children.Add(Kart(idisTablo, "İDİS bildirim listesi (inşaat demiri)",
            UiBuilder.Buton("İDİS listesi (Excel)", "hayalet", "indir", () => IdisAktar(app, idis, bas, bit))));

        yigin.Children.Add(UiBuilder.Ipucu("Bu ekran veri hazırlama ve takip listesidir: e-belgeler entegratör portalına, İDİS kayıtları Darphane İDİS sistemine elle yüklenir. Belge kesilince satıştaki e-belge numarasını girin; durum \"Kesildi\" olur."));
        return yigin;
    }

    /// <summary>
    /// Two decimals in Turkish culture, so 1234.5 becomes "1234,50" with a comma separator and no
    /// grouping.
    /// </summary>
    static string Tutar(object? x) => Cevir.Ondalik(x).ToString("0.00", CultureInfo.GetCultureInfo("tr-TR"));

    /// <summary>
    /// Writes one row per İDIS line, looking up the buyer for the name and tax id; rows without an
    /// account are written as retail. The file name carries the date range.
    /// </summary>
    static void IdisAktar(Uygulama app, List<Kayit> idis, string bas, string bit)
    {
        var satirlar = idis.Select(r =>
        {
            var cari = !r.Bos("cari_id") ? app.Bul("cari", r.Tam("cari_id")) : null;
            return (IReadOnlyList<object>)new object[] { TextFormat.TarihBicim(r["tarih"]), r.Metin("belge_no"), r.Metin("e_belge_no"), r.Metin("tur") == "iade" ? "İade" : "Satış", cari?.Metin("unvan") ?? "Perakende", cari?.Metin("vkn_tckn") ?? "", app.GorunumAdi("urun", r.Tam("urun_id")), Ton(app, r).ToString("0.000", CultureInfo.GetCultureInfo("tr-TR")), r.Metin("idis_etiket_no") };
        }).ToList();
        DisaAktar.Tablo(app, "idis-bildirim-" + bas + "-" + bit, "İDİS bildirim", ["Tarih", "Belge no", "e-Belge no", "İşlem", "Alıcı", "Alıcı VKN/TCKN", "Ürün", "Miktar (ton)", "İDİS etiket no"], satirlar);
    }

    /// <summary>
    /// Writes one row per line item, repeating the header fields on each row. When there is no
    /// account, or the account has no vkn_tckn, a fixed identifier is written instead.
    /// </summary>
    static void EbelgeAktar(Uygulama app, List<Kayit> bekleyen)
    {
        var satirlar = new List<IReadOnlyList<object>>();
        foreach (var s in bekleyen)
        {
            var cari = !s.Bos("cari_id") ? app.Bul("cari", s.Tam("cari_id")) : null;
            foreach (var k in app.Kalemler("satis", s.Id))
                satirlar.Add([s.Metin("belge_no"), TextFormat.TarihBicim(s["tarih"]), s.Metin("e_belge_tur") == "e_fatura" ? "e-Fatura" : "e-Arşiv", cari?.Metin("unvan") ?? "Nihai tüketici", cari?.MetinVeyaNull("vkn_tckn") ?? "11111111111", cari?.Metin("vergi_dairesi") ?? "", cari?.Metin("adres") ?? "", cari?.Metin("il_ilce") ?? "", cari?.Metin("eposta") ?? "", app.GorunumAdi("urun", k.Tam("urun_id")), TextFormat.SayiKisa(k["miktar"], 3), BusinessRules.BirimAdi(k.MetinVeyaNull("birim")), Tutar(k["birim_fiyat"]), TextFormat.SayiKisa(k["iskonto_yuzde"], 4), TextFormat.SayiKisa(k["kdv_orani"], 4), Tutar(k["tutar"]), Tutar(s["genel_toplam"])]);
        }
        // If the pending sales have no line items, only a notification is shown and no file is
        // produced.
        if (satirlar.Count == 0) { app.Bildir("bilgi", "Düzenlenmeyi bekleyen e-belge yok."); return; }
        DisaAktar.Tablo(app, "e-belge-taslak-" + TextFormat.Bugun(), "e-Belge taslağı", ["Belge no", "Tarih", "Belge türü", "Alıcı", "VKN/TCKN", "Vergi dairesi", "Adres", "İl/ilçe", "E-posta", "Ürün", "Miktar", "Birim", "Birim fiyat (KDV dahil)", "İskonto %", "KDV %", "Satır tutarı", "Belge toplamı"], satirlar);
    }
}
