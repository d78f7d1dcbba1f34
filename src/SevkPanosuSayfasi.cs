/*
 * Builds the shipment dashboard page as a WPF element tree, redrawing it in full each time the
 * page context is refreshed. Ciz shows up to four sections: an optional error banner, a
 * shipment-creation form for one selected sale, a table of sales still awaiting delivery, a table
 * of planned and on-the-way shipments with status buttons, and a table of products holding emanet
 * stock. The helpers share state only through the SayfaBaglami parameters. Git selects a sale and
 * ShowError stores a message, and each then calls b.Yenile so that Ciz runs again with those
 * parameters. Durum changes a shipment's status and then refreshes the page the same way.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace NalburiyePro;

public static class SevkPanosuSayfasi
{
    /// <summary>
    /// Invariant culture keeps ids, dates and times in fixed digits and separators whatever the
    /// machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Each part is added only when its id field is non-empty, and the santiye part always starts
    /// with " › ". A record with only a santiye therefore yields a leading " › ", which the card
    /// titles strip with TrimStart.
    /// </summary>
    private static string CariSantiye(Uygulama app, Kayit k) =>
        (k.Bos("cari_id") ? "" : app.GorunumAdi("cari", k.Tam("cari_id"))) +
        (k.Bos("santiye_id") ? "" : " › " + app.GorunumAdi("santiye", k.Tam("santiye_id")));

/// <summary>
/// The page is rebuilt from scratch on every call, so any state that must survive a click has to
/// live in b.Parametreler or in saved records.
/// </summary>
public static object Ciz(Uygulama app, SayfaBaglami b)
{
    // Computed once to decide which inputs and buttons are drawn. The click handlers check the
    // permission again at the moment they run.
    bool yaz = app.Kimlik.Izin("sevkiyat", "yaz");
    var gövde = UiBuilder.Dikey(16);
    // A message placed in "hata" by ShowError appears here on the next render.
    if (b.Al("hata") is { Length: > 0 } hata) gövde.Children.Add(UiBuilder.Uyari(hata, "hata"));

    // --- Bu satış için sevkiyat oluştur ---
    long satisId = BusinessRules.Metin(b.Al("v")) == "satis"
        ? b.Id ?? 0 : (Cevir.SayisalMi(b.Al("satis")) ? Cevir.Tam(b.Al("satis")) : 0);
    // satisId is the page Id when "v" is "satis", otherwise the numeric "satis" parameter that Git
    // sets; 0 means the creation section is skipped.
    if (satisId > 0)
    {
        var s = app.Bul("satis", satisId);
        if (s == null) gövde.Children.Add(UiBuilder.Uyari("Satış bulunamadı."));
        else if (s.Metin("teslim_sekli") != "sevk" || s.Metin("tur") == "iade")
            gövde.Children.Add(UiBuilder.Uyari($"{s.Metin("belge_no")} tezgahtan teslim edilmiş bir satış; sevkiyat gerekmiyor.", "bilgi"));
        else
        {
            // Maps each sale line id to the quantity already assigned to shipments. Lines absent
            // from the map count as 0.
            var planlı = BusinessRules.SevkPlanli(app, satisId);
            var kutular = new Dictionary<long, SayiAlani>();
            bool kalanVar = false;
            var kalemler = app.Kalemler("satis", satisId).Select(k =>
            {
                var u = app.Bul("urun", k.Tam("urun_id"));
                var anaMiktar = k.Ondalik("ana_birim_miktar");
                decimal planlanan = planlı.TryGetValue(k.Id, out var pl) ? pl : 0m;
                // Example: 10 sold and 4 planned leaves 6, which prefills the input. With 10 sold
                // and 12 planned the value is clamped to 0, so the column shows a dash.
                decimal kalan = BusinessRules.Yuvarla(Math.Max(0m, anaMiktar - planlanan), 3);
                kalanVar = kalanVar || kalan > 0;
                object sonSutun = NpArayuz.Tire();
                if (kalan > 0 && yaz)
                {
                    // Only lines with a remainder get an input, and kutular keys it by sale line
                    // id. These are the only lines the create button can send.
                    var kutu = UiBuilder.Sayi(null, kalan, 3, null, false, null, null, 0m);
                    kutu.SabitBasamak = false;
                    kutu.Width = 110;
                    kutular[k.Id] = kutu;
                    sonSutun = kutu;
                }
                return new object[]
                {
                    u?.Metin("ad") ?? "",
                    TextFormat.SayiKisa(anaMiktar, 3) + " " + BusinessRules.BirimAdi(u?.Metin("ana_birim")),
                    TextFormat.SayiKisa(planlanan, 3),
                    TextFormat.SayiKisa(k["teslim_edilen"], 3),
                    sonSutun
                };
            }).ToList();

            var tablo = UiBuilder.Tablo(new[]
            {
                new TabloSutunu("Ürün", oran: "3*"),
                new TabloSutunu("Satılan", sayi: true),
                new TabloSutunu("Sevke ayrılan", sayi: true),
                new TabloSutunu("Teslim edilen", sayi: true),
                new TabloSutunu("Bu sevkiyat")
            }, kalemler);
            // The form appears only when some line still has a remainder and the user may write.
            if (kalanVar && yaz)
            {
                var tarih = UiBuilder.Tarih("Sevk tarihi", Saat.Bugun, false);
                var saat = UiBuilder.Metin("Sevk saati", Saat.Simdi.ToString("HH:mm", Inv), "SS:dd");
                var durum = UiBuilder.Secim("Durum", new KeyValuePair<string, string>[]
                    {
                        new("planlandi", "Planlandı"), new("yolda", "Yolda"), new("teslim_edildi", "Teslim edildi")
                    },
                    "planlandi");
                var plaka = UiBuilder.Metin("Araç plakası", null, "16 ABC 123");
                var sofor = UiBuilder.Metin("Şoför");
                var soforTel = UiBuilder.Metin("Şoför telefonu");
                var teslimAlan = UiBuilder.Metin("Teslim alan (biliniyorsa)");
                var not = UiBuilder.Metin("Not");
                var form = UiBuilder.Form((tarih, AlanGenisligi.yarim), (saat, AlanGenisligi.yarim), (durum, AlanGenisligi.yarim),
                    (plaka, AlanGenisligi.yarim), (sofor, AlanGenisligi.yarim), (soforTel, AlanGenisligi.yarim),
                    (teslimAlan, AlanGenisligi.yarim), (not, AlanGenisligi.yarim));
                var olusturDugme = UiBuilder.Buton("Sevkiyat oluştur", "ana", "kamyon", () =>
                {
                    if (!app.Kimlik.Izin("sevkiyat", "yaz")) return;
                    // Inputs left empty or at zero are dropped. Deger is non-null for every kept
                    // entry because a null nullable never compares greater than 0.
                    var satırlar = kutular.Where(x => x.Value.Deger > 0).Select(x => new Kayit
                    {
                        ["satis_kalem_id"] = x.Key,
                        ["miktar"] = x.Value.Deger!.Value
                    }).ToList();
                    // At least one positive quantity is required, otherwise the page re-renders
                    // with this message and nothing is saved.
                    if (satırlar.Count == 0) { ShowError(app, b, "Sevk edilecek en az bir kalemde miktar girin."); return; }
                    var sa = BusinessRules.Metin(saat.Deger);
                    // The date and time are stored as "yyyy-MM-dd HH:mm:ss". A time like "9:30" is
                    // padded to "09:30:00". Anything that isn't a valid H:mm or HH:mm time falls
                    // back to the current clock time, without warning.
                    string tarihsaat = (tarih.Deger ?? Saat.Bugun).ToString("yyyy-MM-dd", Inv) + " " +
                        (Regex.IsMatch(sa, @"^([01]?[0-9]|2[0-3]):[0-5][0-9]$") ? sa.PadLeft(5, '0') + ":00" : Saat.Simdi.ToString("HH:mm:ss", Inv));
                    try
                    {
                        // The header and line rows are saved in one call. Any durum outside the
                        // three offered values falls back to "planlandi", and blank text fields
                        // are stored as null through Bos.
                        long id = app.Kaydet("sevkiyat", new Kayit
                        {
                            ["satis_id"] = satisId, ["tarih"] = tarihsaat,
                            ["durum"] = durum.SeciliDeger is "planlandi" or "yolda" or "teslim_edildi" ? durum.SeciliDeger : "planlandi",
                            ["arac_plaka"] = Bos(plaka.Deger), ["sofor"] = Bos(sofor.Deger),
                            ["sofor_telefon"] = Bos(soforTel.Deger), ["teslim_alan"] = Bos(teslimAlan.Deger),
                            ["notlar"] = Bos(not.Deger)
                        }, null, satırlar);
                        // The record is read back by its id so that its irsaliye_no can be shown
                        // in the success message.
                        var yeni = app.Bul("sevkiyat", id);
                        KayitIslemleri.Duyur("sevkiyat"); KayitIslemleri.Duyur("satis");
                        app.Bildir("basari", $"{yeni.Metin("irsaliye_no")} oluşturuldu. İrsaliyeyi detaydan yazdırabilirsiniz.");
                        // The new shipment's detail opens instead of this page being re-rendered.
                        Gezgin.Ac("sevkiyat", id);
                    }
                    catch (DogrulamaHatasi d) { ShowError(app, b, string.Join(" ", d.Hatalar.Values)); }
                    catch (Hata h) { ShowError(app, b, h.Message); }
                });
                olusturDugme.HorizontalAlignment = HorizontalAlignment.Left;
                // Title is the sale's belge_no followed by cari and santiye, with a leading
                // separator trimmed when there is no cari.
                gövde.Children.Add(UiBuilder.Kart(UiBuilder.Dikey(0, tablo, Kenar(UiBuilder.Dikey(12, form, olusturDugme))),
                    $"{s.Metin("belge_no")} · {CariSantiye(app, s).TrimStart('›', ' ')}"));
            }
            else
                gövde.Children.Add(UiBuilder.Kart(UiBuilder.Dikey(0, tablo,
                    Kenar(UiBuilder.Uyari("Bu satışın tüm kalemleri sevkiyata ayrılmış.", "basari"))),
                    $"{s.Metin("belge_no")} · {CariSantiye(app, s).TrimStart('›', ' ')}"));
        }
    }

    // --- Teslim bekleyen satışlar (emanet üreten satışlar) ---
    var bekleyen = app.Listele("satis",
        new Kosul { ["teslim_durumu"] = new[] { "kismi", "sevk_bekliyor" }, ["tur !="] = "iade" }, "tarih ASC", 200).Select(s =>
    {
        // Rows come from up to 200 non-return sales whose teslim_durumu is kismi or sevk_bekliyor,
        // oldest first.
        var kalemler = app.Kalemler("satis", s.Id);
        var kalanlar = new List<string>();
        foreach (var k in kalemler)
        {
            var kalan = k.Ondalik("ana_birim_miktar") - k.Ondalik("teslim_edilen");
            // Remainders at or below 0.0005 are skipped as rounding leftovers, since quantities
            // are shown with 3 decimals.
            if (kalan <= 0.0005m) continue;
            var u = app.Bul("urun", k.Tam("urun_id"));
            kalanlar.Add($"{u?.Metin("ad")} {TextFormat.SayiKisa(kalan, 3)} {BusinessRules.BirimAdi(u?.Metin("ana_birim"))}");
        }
        // Days since the sale date. For example, 5 days gives an orange badge, while 3 days stays
        // grey.
        int gun = BusinessRules.GunFarki(BusinessRules.Gun(s.Metin("tarih")), TextFormat.Bugun());
        // Copied into a local so each row's button captures its own sale id.
        long sid = s.Id;
        return new object[]
        {
            UiBuilder.Baglanti(s.Metin("belge_no"), () => Gezgin.Ac("satis", sid)),
            TextFormat.TarihBicim(s["tarih"]),
            CariSantiye(app, s),
            UiBuilder.Yazi(string.Join(" · ", kalanlar), false, 11.5, false, true),
            UiBuilder.Rozet(gun + " gün", gun > 3 ? "turuncu" : "gri"),
            UiBuilder.SecimRozeti(app, "satis", "teslim_durumu", s["teslim_durumu"]),
            yaz ? UiBuilder.Buton("Sevk et", "ikincil", "kamyon", () => Git(b, sid)) : null
        };
    }).ToList();
    gövde.Children.Add(UiBuilder.Kart(UiBuilder.Tablo(new[]
    {
        new TabloSutunu("Satış"), new TabloSutunu("Tarih"), new TabloSutunu("Cari › şantiye", oran: "2*"),
        new TabloSutunu("Emanette kalan", oran: "3*"), new TabloSutunu("Bekleme"), new TabloSutunu("Durum"), new TabloSutunu("")
    }, bekleyen, bosMesaji: "Teslim bekleyen satış yok."), "Teslim bekleyen satışlar (emanet mal)"));

    // --- Planlı ve yoldaki sevkiyatlar ---
    var sevkiyatlar = app.Listele("sevkiyat",
        new Kosul { ["durum"] = new[] { "planlandi", "yolda" } }, "tarih ASC", 100).Select(sv =>
    {
        // Local copy for the row's closures. Rows are up to 100 shipments in planlandi or yolda,
        // oldest first.
        long svId = sv.Id;
        var islem = new WrapPanel();
        if (yaz)
        {
            // Only planned shipments get "Yola çıktı", while both states can be marked delivered.
            if (sv.Metin("durum") == "planlandi")
            {
                var yolda = UiBuilder.Buton("Yola çıktı", "hayalet", "ileri", () => Durum(app, b, svId, "yolda"));
                yolda.Margin = new Thickness(0, 2, 6, 2);
                islem.Children.Add(yolda);
            }
            // The box is prefilled with the stored teslim_alan, and its current value is read when
            // "Teslim edildi" is clicked.
            var alan = UiBuilder.Metin(null, sv.Metin("teslim_alan"), "Teslim alan");
            alan.Width = 130; alan.Margin = new Thickness(0, 2, 6, 2);
            islem.Children.Add(alan);
            islem.Children.Add(UiBuilder.Buton("Teslim edildi", "basari", "onay", () => Durum(app, b, svId, "teslim", alan.Deger)));
        }
        return new object[]
        {
            UiBuilder.Baglanti(sv.Metin("irsaliye_no"), () => Gezgin.Ac("sevkiyat", svId)),
            TextFormat.TarihSaatBicim(sv["tarih"]),
            CariSantiye(app, sv),
            (sv.Metin("arac_plaka") + " " + sv.Metin("sofor")).Trim(),
            UiBuilder.Yatay(6, UiBuilder.SecimRozeti(app, "sevkiyat", "durum", sv["durum"]),
                sv.Metin("e_irsaliye_durumu") == "hazir" ? UiBuilder.Rozet("e-İrsaliye bekliyor", "sari") : null),
            UiBuilder.Baglanti("İrsaliye", () => Gezgin.Yazdir("sevkiyat", svId, "sevk-irsaliyesi")),
            islem
        };
    }).ToList();
    gövde.Children.Add(UiBuilder.Kart(UiBuilder.Tablo(new[]
    {
        new TabloSutunu("İrsaliye"), new TabloSutunu("Zaman"), new TabloSutunu("Cari › şantiye", oran: "2*"),
        new TabloSutunu("Araç / şoför", oran: "1.4*"), new TabloSutunu("Durum"), new TabloSutunu("Yazdır"), new TabloSutunu("")
    }, sevkiyatlar, bosMesaji: "Planlı ya da yoldaki sevkiyat yok."), "Planlı ve yoldaki sevkiyatlar"));

    // --- Depodaki emanetler ---
    var emanet = app.Listele("urun", new Kosul { ["emanet_stok >="] = 0.001m }, "ad ASC", 300);
    // Lists products whose emanet_stok is at least 0.001. The physical column adds both stocks, so
    // 8 in system plus 2 held shows 10. tikla uses the row index into emanet, so rows must stay in
    // the list's order.
    gövde.Children.Add(UiBuilder.Kart(UiBuilder.Tablo(new[]
    {
        new TabloSutunu("Ürün", oran: "3*"), new TabloSutunu("Emanet (müşterinin)", sayi: true),
        new TabloSutunu("Sistem stoku", sayi: true), new TabloSutunu("Raftaki fiziksel", sayi: true)
    }, emanet.Select(u => new object[]
    {
        u.Metin("kod") + " " + u.Metin("ad"),
        NpArayuz.Kalin(TextFormat.SayiKisa(u["emanet_stok"], 3) + " " + BusinessRules.BirimAdi(u.Metin("ana_birim"))),
        TextFormat.SayiKisa(u["mevcut_stok"], 3),
        TextFormat.SayiKisa(u.Ondalik("mevcut_stok") + u.Ondalik("emanet_stok"), 3)
    }).ToList(), bosMesaji: "Depoda emanet mal yok.", tikla: i => Gezgin.Ac("urun", emanet[i].Id), ortala: false),
        "Emanet mallar (satılmış, teslim edilmemiş)"));
    gövde.Children.Add(UiBuilder.Ipucu("Satış anında stok düşer; teslim edilmeyen miktar emanettir. Sayımda raftaki fiziksel miktar = sistem stoku + emanet."));

    // The page content carries a single header action that opens the full shipment list.
    return new SayfaIcerigi(gövde, null)
    {
        Aksiyonlar = { UiBuilder.Buton("Tüm sevkiyatlar", "hayalet", "liste", () => Gezgin.Liste("sevkiyat")) }
    };
}
    /// <summary>
    /// Normalizes the text with BusinessRules.Metin and returns null when the result is empty, so
    /// blank form fields are saved as null rather than as empty strings.
    /// </summary>
    private static string? Bos(string? m) => BusinessRules.Metin(m).Length > 0 ? BusinessRules.Metin(m) : null;

    private static Border Kenar(UIElement icerik) => new()
    { Padding = new Thickness(14, 12, 14, 14), Child = icerik };

    /// <summary>
    /// Clearing all parameters drops any old "hata" and "v" before "satis" is set. The refresh then
    /// opens the creation section for that sale.
    /// </summary>
    private static void Git(SayfaBaglami b, long satisId)
    { b.Parametreler.Clear(); b.Parametreler["satis"] = satisId.ToString(Inv); b.Yenile(); }

    /// <summary>
    /// The other parameters are left in place, so the same sale's form reappears above the message
    /// after the refresh.
    /// </summary>
    private static void ShowError(Uygulama app, SayfaBaglami b, string mesaj)
    { b.Parametreler["hata"] = mesaj; b.Yenile(); }

    /// <summary>
    /// "teslim" sets teslim_edildi, stamps the current time and keeps the stored teslim_alan when
    /// the box is blank. Any other islem value sets "yolda".
    /// </summary>
    private static void Durum(Uygulama app, SayfaBaglami b, long sevkId, string islem, string? teslimAlan = null)
    {
        if (!app.Kimlik.Izin("sevkiyat", "yaz")) return;
        var eski = app.Bul("sevkiyat", sevkId);
        if (eski == null) { app.Bildir("hata", "Sevkiyat bulunamadı."); return; }
        var veri = islem == "teslim"
            ? new Kayit
            {
                ["durum"] = "teslim_edildi",
                ["teslim_alan"] = Bos(teslimAlan) ?? eski["teslim_alan"],
                ["teslim_saati"] = Saat.Simdi.ToString("HH:mm", Inv)
            }
            : new Kayit { ["durum"] = "yolda" };
        // When the save fails inside Dene, the method returns before the announcements and the
        // refresh.
        if (!KayitIslemleri.Dene(app, () => app.Kaydet("sevkiyat", veri, sevkId))) return;
        KayitIslemleri.Duyur("sevkiyat"); KayitIslemleri.Duyur("satis");
        app.Bildir("basari", eski.Metin("irsaliye_no") + (islem == "teslim" ? " teslim edildi; emanet mal kapandı." : " yola çıktı."));
        // A stale error banner is removed so the refreshed page shows only the new state.
        b.Parametreler.Remove("hata");
        b.Yenile();
    }
}
