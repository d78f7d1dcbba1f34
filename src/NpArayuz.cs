/*
 * Builds the WPF summary sections shown on the product, customer account, sale and quote detail
 * screens, plus a finance block for a dashboard. Each method reads field values by name from Kayit
 * records and pulls related rows through Uygulama (Listele, Kalemler, Bul, Say, Topla). From those
 * values it derives figures such as margin, risk fill and days remaining. It packs them into stat
 * tiles in a grid, then appends tables, warnings and action buttons to a vertical stack and wraps
 * it in a titled section. Buttons hand off to Gezgin or Ileti through closures, and the only
 * shared state is the invariant culture field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace NalburiyePro;

/// <summary>Ekran parçaları (özetler) — detay sayfasına gömülenler ve detayın kendisi.</summary>
public static class NpArayuz
{
    /// <summary>
    /// Used where numbers or dates are turned into text directly, so the pending-sale count and the
    /// yyyy-MM-dd cutoff date do not depend on the machine's regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    #region Yazı

    /// <summary>
    /// Kalin and IkiSatir are thin pass-throughs to UiBuilder so callers can use the short names
    /// from this class.
    /// </summary>
    public static TextBlock Kalin(string metin) => UiBuilder.Kalin(metin);

    public static StackPanel IkiSatir(string ust, string alt, bool kalin = false, string? altRengi = null) =>
        UiBuilder.IkiSatir(ust, alt, kalin, altRengi);

    /// <summary>
    /// Right-aligned text at the 12.8 size, suited to numeric cells in tables.
    /// </summary>
    public static TextBlock Sag(string metin, bool kalin = false)
    {
        var yazi = UiBuilder.Yazi(metin, false, 12.8, kalin, false);
        yazi.HorizontalAlignment = HorizontalAlignment.Right;
        return yazi;
    }

    /// <summary>
    /// An em dash placeholder for cells or tiles that have no value.
    /// </summary>
    public static TextBlock Tire() => UiBuilder.Yazi("—", true, 13, false, false);

    #endregion

    #region Detaylar (Nalburiye özetleri)

    /// <summary>Ürün özeti: stok paneli (normal/emanet), fiyat paneli, birim ve grup fiyat tablosu.</summary>
    public static UIElement UrunDetay(Kayit u, Uygulama app)
    {
        // Each tuple is one stat tile: title, icon key, shown value, colour key, optional
        // subtitle. The stock tile turns red only when a positive minimum exists and current stock
        // is at or below it, so with min_stok 0 an empty stock stays blue. Shelf stock adds system
        // stock and emanet stock: 40 in stock plus 5 sold but undelivered gives 45 expected at a
        // count.
        var panolar = new List<(string Baslik, string Ikon, string Deger, string Renk, string? Alt)>
        {
            ("Mevcut stok", "kutu", TextFormat.SayiKisa(u.Ondalik("mevcut_stok"), 3) + " " + BusinessRules.BirimAdi(u.Metin("ana_birim")),
                u.Ondalik("min_stok") > 0 && u.Ondalik("mevcut_stok") <= u.Ondalik("min_stok") ? "kirmizi" : "mavi",
                u.Ondalik("min_stok") > 0 ? "En az " + TextFormat.SayiKisa(u["min_stok"], 3) + (u.Ondalik("mevcut_stok") <= u.Ondalik("min_stok") ? " — kritik" : "") : null),
            ("Emanet (teslim bekleyen)", "kamyon", TextFormat.SayiKisa(u.Ondalik("emanet_stok"), 3) + " " + BusinessRules.BirimAdi(u.Metin("ana_birim")),
                u.Ondalik("emanet_stok") > 0 ? "turuncu" : "gri", "Satılmış, müşteriye teslim edilmemiş"),
            ("Raftaki fiziksel stok", "depo", TextFormat.SayiKisa(u.Ondalik("mevcut_stok") + u.Ondalik("emanet_stok"), 3) + " " + BusinessRules.BirimAdi(u.Metin("ana_birim")),
                "mor", "Sayımda beklenen = sistem + emanet"),
            ("Perakende fiyat", "etiket", TextFormat.ParaBicim(u["perakende_fiyat"], "₺"), "yesil",
                BusinessRules.EtiketBirimFiyat(u))
        };
        // The cost tile is added only for users that BusinessRules.MaliyetGorur allows to see
        // costs.
        if (BusinessRules.MaliyetGorur(app))
        {
            var maliyet = BusinessRules.Maliyet(u);
            // Removes VAT from the retail price, for example 118 at an 18 percent rate gives 118 /
            // 1.18 = 100.
            var net = u.Ondalik("perakende_fiyat") / (1 + u.Ondalik("kdv_orani") / 100m);
            // Gross margin over cost, left null when cost is zero or negative so there is no
            // division by zero. Net 100 and cost 80 gives (100 - 80) / 80 * 100 = 25.
            decimal? brutPct = maliyet > 0 ? (net - maliyet) / maliyet * 100 : null;
            const decimal dusukKar = 10;
            // Red when the margin is below 10, including negative margins. A null margin does not
            // match the pattern, so a product with no cost stays gray and its subtitle omits the
            // margin part.
            panolar.Add(("Ortalama maliyet", "hesap", TextFormat.ParaBicim(maliyet, "₺"),
                brutPct is < dusukKar ? "kirmizi" : "gri",
                "Net alış " + TextFormat.ParaBicim(u["net_alis_maliyeti"], "₺") + (brutPct.HasValue ? " · perakende brüt kâr %" + TextFormat.SayiKisa(brutPct.Value, 1) : "")));
        }
        var tab = UiBuilder.Dikey(10, UiBuilder.Izgara(panolar.Select(p => UiBuilder.Istatistik(p.Baslik, p.Deger, p.Ikon, p.Renk, p.Alt)), 2, 10, 0));
        // A non-null result marks a cut-to-length product and adds an information note; null adds
        // nothing.
        var kesim = BusinessRules.TopDurumu(u);
        if (kesim != null)
            tab.Children.Add(UiBuilder.Uyari("Kesimli satış: " + kesim + ". Tezgahta metreyle satılır, stok metre olarak düşer.",
                "bilgi"));
        // Up to 20 active price groups in id order, each becoming one price column.
        var gruplar = app.Listele("fiyat_grubu", new Kosul { ["aktif"] = 1 }, "id ASC", 20);
        // The first row is built by hand for the main unit with multiplier 1 and the product's own
        // barcode. The product's extra unit rows from Kalemler follow it.
        var birimler = new List<Kayit> { new() { ["birim"] = u["ana_birim"], ["carpan"] = 1, ["barkod"] = u["barkod"] } };
        birimler.AddRange(app.Kalemler("urun", u.Id));
        var sutunlar = new List<TabloSutunu> { new("Birim"), new("Çarpan", true), new("Barkod") };
        sutunlar.AddRange(gruplar.Select(g => new TabloSutunu(g.Metin("ad"), true)));
        var satirlar = birimler.Select(b =>
        {
            var satir = new List<object?> { BusinessRules.BirimAdi(b.Metin("birim")), TextFormat.SayiKisa(b["carpan"], 4), b.Metin("barkod") };
            // Both sutunlar and each row enumerate gruplar in the same order, so every price cell
            // lands under its group column after the three fixed cells.
            satir.AddRange(gruplar.Select(g => (object?)TextFormat.ParaBicim(BusinessRules.BirimFiyat(app, u, b.MetinVeyaNull("birim"), g), "₺")));
            return (IEnumerable<object?>)satir;
        }).ToList();
        tab.Children.Add(UiBuilder.UstBaslik("Birim ve fiyat grubu fiyatları (KDV dahil)"));
        tab.Children.Add(UiBuilder.Tablo(sutunlar, satirlar, null, null, "Kayıt bulunamadı.", true, null, true));
        return UiBuilder.Bolum("Stok ve fiyat özeti", tab);
    }
    /// <summary>
    /// The reminder text mentions the overdue part only when it exceeds 0.005, which keeps rounding
    /// leftovers from reading as a debt. Otherwise it just states the balance. The company name
    /// appears in the body and again as the signature.
    /// </summary>
    public static string VadeMesaji(Uygulama app, Kayit c, BusinessRules.Yaslandirma y)
    {
        var v = y.Gecen;
        return $"Sayın {c.Metin("unvan")}, {BusinessRules.Firma(app)} nezdindeki cari hesap bakiyeniz {TextFormat.ParaBicim(c["bakiye"], "₺")}" +
               (v > 0.005m ? $" olup {TextFormat.ParaBicim(v, "₺")} tutarındaki kısmının vadesi geçmiştir. Uygun olduğunuzda ödemenizi rica eder, iyi çalışmalar dileriz."
                           : "’dir. Bilgilerinize sunar, iyi çalışmalar dileriz.") + " — " + BusinessRules.Firma(app);
    }

    #endregion

    /// <summary>Cari özeti: bakiye/risk/teslim bekleyen panoları + şantiye bazlı bakiye tablosu.</summary>
    public static UIElement CariDetay(Kayit c, Uygulama app)
    {
        // Sign convention: a positive balance means the customer owes (red), a negative one means
        // the firm owes, and zero reads as a closed account.
        var bakiye = c.Ondalik("bakiye");
        var panolar = new List<(string, string, string, string, string?)>
        {
            ("Bakiye", "cuzdan", TextFormat.ParaBicim(bakiye, "₺"), bakiye > 0 ? "kirmizi" : "yesil",
                bakiye < 0 ? "Firma borçlu (cari alacaklı)" : bakiye > 0 ? "Cari borçlu" : "Hesap kapalı")
        };
        // The aging is computed once and reused for the overdue tile and the WhatsApp message.
        var yas = BusinessRules.Yaslandir(app, c.Id);
        // Risk fill is shown only for a positive limit, which avoids dividing by zero. A balance
        // of 9500 against 10000 gives 95, which is orange. 100 or more is red, and a negative
        // balance yields a negative, green figure.
        if (c.Ondalik("risk_limiti") > 0)
        {
            var doluluk = bakiye / c.Ondalik("risk_limiti") * 100;
            panolar.Add(("Risk doluluğu", "kalkan", "%" + TextFormat.SayiKisa(doluluk, 1),
                doluluk >= 100 ? "kirmizi" : doluluk >= 90 ? "turuncu" : "yesil",
                "Limit " + TextFormat.ParaBicim(c["risk_limiti"], "₺")));
        }
        var vadesi = yas.Gecen;
        // The oldest-delay subtitle appears only when EnEski is above zero.
        panolar.Add(("Vadesi geçen", "saat", TextFormat.ParaBicim(vadesi, "₺"), vadesi > 0 ? "turuncu" : "gri",
            yas.EnEski > 0 ? "En eski " + yas.EnEski + " gün gecikme" : null));
        // Counts this customer's sales whose delivery status is one of the two listed values,
        // meaning goods sold but still held.
        var teslimBekleyen = app.Say("satis", new Kosul { ["cari_id"] = c.Id, ["teslim_durumu"] = new[] { "kismi", "sevk_bekliyor" } });
        panolar.Add(("Teslim bekleyen satış", "kamyon", teslimBekleyen.ToString(Inv),
            teslimBekleyen > 0 ? "mor" : "gri", teslimBekleyen > 0 ? "Emanet mal var" : null));
        var tab = UiBuilder.Dikey(10, UiBuilder.Izgara(panolar.Select(p => UiBuilder.Istatistik(p.Item1, p.Item3, p.Item2, p.Item4, p.Item5)), 2, 10, 0));
        // Up to 50 sites by name. The table is added only when at least one exists. A clicked row
        // index maps back to sant[i] because the rows are built in the same order.
        var sant = app.Listele("santiye", new Kosul { ["cari_id"] = c.Id }, "ad ASC", 50);
        if (sant.Count > 0)
        {
            tab.Children.Add(UiBuilder.UstBaslik("Şantiye bazlı bakiye"));
            tab.Children.Add(UiBuilder.Tablo(new TabloSutunu[] { "Şantiye", "Durum", new("Bakiye", true) },
                sant.Select(s => (IEnumerable<object?>)new object?[] { s.Metin("ad"), UiBuilder.SecimRozeti(app, "santiye", "durum", s["durum"]), TextFormat.ParaBicim(s["bakiye"], "₺") }).ToList(),
                null, i => Gezgin.Ac("santiye", sant[i].Id), "Kayıt bulunamadı.", true, null, false));
        }
        var dugmeler = new WrapPanel();
        // Gives every button or hint the same right and bottom margin so items in the WrapPanel
        // stay spaced.
        void Dugme(UIElement e) { if (e is FrameworkElement f) f.Margin = new Thickness(0, 0, 8, 6); dugmeler.Children.Add(e); }
        Dugme(UiBuilder.Buton("Cari ekstre (şantiye kırılımlı)", "ikincil", "yazdir", () => Gezgin.Yazdir("cari", c.Id, "cari-ekstre")));
        // The reminder button or hint is offered only when the customer owes more than 0.005.
        if (bakiye > 0.005m)
        {
            // A link is attempted only when whatsapp_onay is filled. A null from either that check
            // or WaLink falls through to the hint that explains what is required.
            var link = !c.Bos("whatsapp_onay") ? BusinessRules.WaLink(c.MetinVeyaNull("telefon"), VadeMesaji(app, c, yas)) : null;
            if (link != null)
                Dugme(UiBuilder.Buton("WhatsApp vade hatırlatma", "basari", "whatsapp", () => Ileti.Baglanti(link)));
            else
                Dugme(UiBuilder.Ipucu("WhatsApp hatırlatma için telefon ve WhatsApp izni (KVKK) gerekli."));
        }
        tab.Children.Add(dugmeler);
        return UiBuilder.Bolum("Cari özeti", tab);
    }

    #region Belge özetleri (Nalburiye'nin detaylarına gömülür)

    /// <summary>Satış özeti: para/ödeme panoları + teslim durumu ve e-belge hatırlatması.</summary>
    public static UIElement SatisDetay(Kayit s, Uygulama app)
    {
        // The three money tiles are always shown. The credit tile turns orange when positive and
        // gains a due-date subtitle when vade_tarihi is set.
        var paneller = new List<UIElement>
        {
            UiBuilder.Istatistik("Genel toplam", TextFormat.ParaBicim(s["genel_toplam"], "₺"), "fis", "ana", "KDV " + TextFormat.ParaBicim(s["kdv_toplam"], "₺")),
            UiBuilder.Istatistik("Nakit / kart", TextFormat.ParaBicim(s["nakit_tutar"], "₺") + " / " + TextFormat.ParaBicim(s["kart_tutar"], "₺"), "para", "yesil"),
            UiBuilder.Istatistik("Veresiye", TextFormat.ParaBicim(s["veresiye_tutar"], "₺"), "cuzdan", s.Ondalik("veresiye_tutar") > 0 ? "turuncu" : "gri",
                s.Bos("vade_tarihi") ? null : "Vade " + TextFormat.TarihBicim(s["vade_tarihi"]))
        };
        // Profit and cost are shown only to users that BusinessRules.Yonetici accepts.
        if (BusinessRules.Yonetici(app))
            paneller.Add(UiBuilder.Istatistik("Brüt kâr", TextFormat.ParaBicim(s["brut_kar"], "₺"), "grafik", s.Ondalik("brut_kar") >= 0 ? "mavi" : "kirmizi", "Maliyet " + TextFormat.ParaBicim(s["maliyet_toplam"], "₺")));
        var tab = UiBuilder.Dikey(10, UiBuilder.Izgara(paneller, 2, 10, 0));
        // Teslim durumu — ana birim bazında (emanet takibi)
        if (s.Metin("teslim_sekli") == "sevk" && s.Metin("tur") != "iade")
        {
            // Read by line id to get the quantity already planned for shipment; lines missing from
            // the dictionary show 0.
            var planli = BusinessRules.SevkPlanli(app, s.Id, 0, false);
            var rows = app.Kalemler("satis", s.Id).Select(k =>
            {
                // The product may not be found, in which case the name cell is empty.
                var u = app.Bul("urun", k.Tam("urun_id"));
                var a = k.Ondalik("ana_birim_miktar");
                // Remaining held quantity is sold minus delivered in the main unit, floored at
                // zero: 10 sold and 12 delivered shows 0, not -2.
                return new object?[] { u?.Metin("ad") ?? "", TextFormat.SayiKisa(a, 3) + " " + BusinessRules.BirimAdi(u?.Metin("ana_birim")),
                    TextFormat.SayiKisa(planli.TryGetValue(k.Id, out var pl) ? pl : 0, 3), TextFormat.SayiKisa(k["teslim_edilen"], 3),
                    UiBuilder.Kalin(TextFormat.SayiKisa(Math.Max(0, a - k.Ondalik("teslim_edilen")), 3)) };
            }).ToList();
            tab.Children.Add(UiBuilder.UstBaslik("Teslim durumu (ana birim)"));
            tab.Children.Add(UiBuilder.Tablo([new("Ürün"), new("Satılan", true), new("Sevke ayrılan", true), new("Teslim edilen", true), new("Emanet kalan", true)], rows, null, null, "Kayıt bulunamadı.", true, null, true));
            // Planning is offered only while the sale is not fully delivered and the user may
            // write to sevkiyat.
            if (s.Metin("teslim_durumu") != "teslim_edildi" && app.Kimlik.Izin("sevkiyat", "yaz"))
            {
                var id = s.Id;
                tab.Children.Add(UiBuilder.Buton("Sevkiyat planla", "ana", "kamyon", () => Gezgin.Sayfa("sevk-panosu", new { satis = id })));
            }
        }
        // e-Fatura / gecikmiş fatura hatırlatması (VUK: 7 günlük süre)
        if (s.Metin("e_belge_durumu") == "hazir")
        {
            // The deadline is the sale date plus 7 days, and kalan counts days from today to it. A
            // sale dated on the 1st gives the 8th; viewed on the 10th, kalan is -2 and the text
            // reads that 2 days have passed.
            var son = TextFormat.TarihEkle(BusinessRules.Gun(s.Metin("tarih")), 7, "day");
            var kalan = BusinessRules.GunFarki(TextFormat.Bugun(), son);
            // Any type other than e_fatura is labelled as e-Arşiv.
            var turAd = s.Metin("e_belge_tur") == "e_fatura" ? "e-Fatura" : "e-Arşiv fatura";
            // The warning style is used when 2 or fewer days remain, which includes every overdue
            // case.
            tab.Children.Add(UiBuilder.Uyari(turAd + " düzenlenmeli: VUK 7 günlük süre " + TextFormat.TarihBicim(son) + " tarihinde doluyor (" + (kalan >= 0 ? kalan + " gün kaldı" : Math.Abs(kalan) + " gün geçti") + "). Entegratör aktarımı: Raporlar › e-Belge ve İDİS listesi.", kalan <= 2 ? "uyari" : "bilgi"));
        }
        return UiBuilder.Bolum("Satış özeti", tab);
    }

    /// <summary>Teklif özeti: toplam/fiyat grubu/geçerlilik panoları + PDF ve WhatsApp gönderimi.</summary>
    public static UIElement TeklifDetay(Kayit t, Uygulama app)
    {
        // A quote may have no customer; the message then addresses a generic customer and no
        // WhatsApp link is built.
        var cari = t.Bos("cari_id") ? null : app.Bul("cari", t.Tam("cari_id"));
        // Only the first 15 line items are listed in the message text, while the grand total still
        // covers all lines.
        var ilk15 = app.Kalemler("teklif", t.Id).Take(15).Select(k => "- " + app.GorunumAdi("urun", k.Tam("urun_id")) + ": " + TextFormat.SayiKisa(k["miktar"], 4) + " " + BusinessRules.BirimAdi(k.MetinVeyaNull("birim")) + " = " + TextFormat.ParaBicim(k["tutar"], "₺"));
        var mesaj = "Sayın " + (cari?.Metin("unvan") ?? "müşterimiz") + ",\n" + BusinessRules.Firma(app) + " olarak " + t.Metin("teklif_no")
            + " numaralı fiyat teklifimiz:\n" + string.Join("\n", ilk15) + "\nGenel toplam (KDV dahil): " + TextFormat.ParaBicim(t["genel_toplam"], "₺")
            + "\nGeçerlilik: " + TextFormat.TarihBicim(t["gecerlilik_tarihi"]) + "\nTeşekkür ederiz.";
        var link = cari != null && !cari.Bos("whatsapp_onay") ? BusinessRules.WaLink(cari.MetinVeyaNull("telefon"), mesaj) : null;
        // Null when no validity date is set, so the tile shows a dash. A null gun also fails the
        // <= 2 test and stays gray, while an expired quote reads Doldu in orange.
        var gun = t.Bos("gecerlilik_tarihi") ? (int?)null : BusinessRules.GunFarki(TextFormat.Bugun(), t.Metin("gecerlilik_tarihi"));
        var tab = UiBuilder.Dikey(10, UiBuilder.Izgara(new[]
        {
            UiBuilder.Istatistik("Genel toplam", TextFormat.ParaBicim(t["genel_toplam"], "₺"), "fis", "ana", "KDV " + TextFormat.ParaBicim(t["kdv_toplam"], "₺")),
            UiBuilder.Istatistik("Fiyat grubu", t.Bos("fiyat_grubu_id") ? "Perakende" : app.GorunumAdi("fiyat_grubu", t.Tam("fiyat_grubu_id")), "yuzde", "mor"),
            UiBuilder.Istatistik("Geçerlilik", gun.HasValue ? (gun >= 0 ? gun + " gün" : "Doldu") : "—", "saat", gun <= 2 ? "turuncu" : "gri", TextFormat.TarihBicim(t["gecerlilik_tarihi"]))
        }, 2, 10, 0));
        var id = t.Id;
        var dugmeler = new WrapPanel();
        // Uses the same right and bottom margin as the buttons in the customer summary.
        var pdf = UiBuilder.Buton("Teklif formu (yazdır / PDF)", "ikincil", "yazdir", () => Gezgin.Yazdir("teklif", id, "teklif-formu")); pdf.Margin = new Thickness(0, 0, 8, 6);
        dugmeler.Children.Add(pdf);
        if (link != null) { var wa = UiBuilder.Buton("WhatsApp ile gönder", "basari", "whatsapp", () => Ileti.Baglanti(link)); wa.Margin = new Thickness(0, 0, 8, 6); dugmeler.Children.Add(wa); }
        else dugmeler.Children.Add(UiBuilder.Ipucu("WhatsApp için carinin telefonu ve WhatsApp izni (KVKK) gerekli."));
        tab.Children.Add(dugmeler);
        return UiBuilder.Bolum("Teklif özeti", tab);
    }


    #endregion

    #region Panolara gömülen özetler

    /// <summary>Finans panosu: kasa/banka bakiyeleri + 7 günlük çek-senet vadesi.</summary>
    public static UIElement PanoFinans(Uygulama app)
    {
        // Maps account type codes to labels; an unknown code is shown as stored.
        Dictionary<string, string> tur = new() { ["kasa"] = "Kasa", ["banka"] = "Banka", ["pos"] = "POS" };
        // Up to 20 active accounts sorted by type then name. Clicking row i opens hesaplar[i].
        var hesaplar = app.Listele("kasa_banka", new Kosul { ["aktif"] = 1 }, "tur ASC, ad ASC", 20);
        var tablo = UiBuilder.Tablo(new TabloSutunu[] { "Hesap", new("Tür"), new("Bakiye", true) },
            hesaplar.Select(k => (IEnumerable<object?>)new object?[] { k.Metin("ad"), tur.TryGetValue(k.Metin("tur"), out var t) ? t : k.Metin("tur"), UiBuilder.Kalin(TextFormat.ParaBicim(k["bakiye"], "₺")) }).ToList(),
            null, i => Gezgin.Ac("kasa_banka", hesaplar[i].Id),
            "Kasa / banka hesabı tanımlı değil.", true, null, false);
        // The date seven days from today, as an invariant yyyy-MM-dd string. Instruments that are
        // overdue or due within the week are all included because of the <= filter.
        var haftaSonu = Saat.Bugun.AddDays(7).ToString("yyyy-MM-dd", Inv);
        // Received cheques and notes count while still in the portfolio or sent for collection.
        // Given ones count while marked verildi. Each sum is the tutar field up to the cutoff
        // date.
        var alinan = app.Topla("cek_senet", "tutar", new Kosul { ["yon"] = "alinan", ["durum"] = new[] { "portfoyde", "tahsile_verildi" }, ["vade_tarihi <="] = haftaSonu });
        var verilen = app.Topla("cek_senet", "tutar", new Kosul { ["yon"] = "verilen", ["durum"] = "verildi", ["vade_tarihi <="] = haftaSonu });
        var ozet = new WrapPanel { Margin = new Thickness(14, 8, 14, 10) };
        // The trailing separator sets the text apart from the report link added after it in the
        // same panel.
        var yazi = UiBuilder.ZenginYazi("7 gün içinde vadesi gelen çek-senet: tahsil edilecek ", (TextFormat.ParaBicim(alinan, "₺"), true), " · ödenecek ", (TextFormat.ParaBicim(verilen, "₺"), true), " · ");
        yazi.FontSize = 12.5; yazi.VerticalAlignment = VerticalAlignment.Center;
        ozet.Children.Add(yazi);
        ozet.Children.Add(UiBuilder.Baglanti("Vade raporu", () => Gezgin.Rapor("cek-vade")));
        return UiBuilder.Dikey(0, tablo, ozet);
    }

    #endregion
}
