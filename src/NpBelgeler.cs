/*
 * Builds the content of four printable documents: a price quote, a sale slip, invoice or return, a
 * dispatch note and a customer account statement. Each public method reads a main record, looks up
 * its linked customer, site, sale and product rows through the app, and then makes writer calls in
 * page order: two-column info boxes, an item table, totals, notes and signature blocks. The
 * methods share no state apart from the invariant culture field and the escaping helper K.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Belge;
using CY.Veri;
using static CY.Belge.BelgeBicim;

namespace NalburiyePro;

/// <summary>
/// <b>Nalburiye Pro — belge içerikleri.</b> Teklif, satış belgesi (perakende fiş / toptan fatura /
/// iade), sevk irsaliyesi ve cari ekstresi. Mali zorunluluk taşıyan belgeler DEĞİLDİR; ibareleri
/// de öyle yazar.
/// </summary>
public static class NpBelgeler
{
    /// <summary>
    /// Row numbers are formatted with this culture so the "#" column does not depend on the
    /// thread's current culture.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Null is turned into an empty string before escaping, so callers can pass results such as
    /// cari?.Metin(...) directly. The "**" bold wrappers used throughout are added outside K, so
    /// they are not escaped along with the text.
    /// </summary>
    static string K(string s) => Kacis(s ?? string.Empty);

    // ---------- Fiyat teklifi ----------
    public static void Teklif(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // A blank foreign key gives null, and every later use goes through ?., so a quote with no
        // customer or site still renders with empty fields.
        Kayit cari = kayit.Bos("cari_id") ? null : app.Bul("cari", kayit.Tam("cari_id"));
        Kayit santiye = kayit.Bos("santiye_id") ? null : app.Bul("santiye", kayit.Tam("santiye_id"));
        b.IkiSutun(sol =>
        {
            sol.Kutu("Sayın", k =>
            {
                var satirlar = new List<(string, string)>
                {
                    ("Müşteri", "**" + K(cari?.Metin("unvan")) + "**"),
                    ("Telefon", TextFormat.TelefonBicim(cari?.Metin("telefon"))),
                };
                // The site row is added only when a site is linked. Address and district are
                // joined with a space and trimmed, so a missing part leaves no stray space.
                if (santiye != null)
                    satirlar.Add(("Şantiye", K(santiye.Metin("ad")) + "\n"
                        + K((santiye.Metin("adres") + " " + santiye.Metin("il_ilce")).Trim())));
                k.TanimTablosu(satirlar);
            });
        }, sag =>
        {
            // The validity date gets the suffix "tarihine kadar". The preparer is resolved to a
            // user name only when the field is filled; otherwise the cell is empty.
            sag.Kutu("Fiyat teklifi", k => k.TanimTablosu(new[]
            {
                ("Teklif no", "**" + K(kayit.Metin("teklif_no")) + "**"),
                ("Tarih", TextFormat.TarihBicim(kayit["tarih"])),
                ("Geçerlilik", TextFormat.TarihBicim(kayit["gecerlilik_tarihi"]) + " tarihine kadar"),
                ("Hazırlayan", kayit.Bos("hazirlayan")
                    ? string.Empty : K(app.KullaniciAdi(kayit.Tam("hazirlayan")))),
            }));
        });

        // sira is captured by the Select lambda and incremented once per item. ToList runs the
        // query right away, so the numbers run 1, 2, 3 in item order.
        int sira = 0;
        var kalemRows = app.Kalemler("teklif", kayit.Id).Select(k =>
        {
            Kayit u = app.Bul("urun", k.Tam("urun_id"));
            // The product cell puts the name, plus " — note" when the item has a note, on one line
            // and "brand · code" on a second line.
            return (IReadOnlyList<string>)new[]
            {
                (++sira).ToString(Inv),
                K((u?.Metin("ad") ?? string.Empty)
                    + (k.Bos("aciklama") ? string.Empty : " — " + k.Metin("aciklama")))
                    + "\n" + K((u?.Metin("marka") + " · " + u?.Metin("kod")).Trim()),
                TextFormat.SayiKisa(k["miktar"], 3) + " " + BusinessRules.BirimAdi(k.MetinVeyaNull("birim")),
                TextFormat.ParaBicim(k["birim_fiyat"]),
                k.Ondalik("iskonto_yuzde") > 0 ? "%" + TextFormat.SayiKisa(k["iskonto_yuzde"], 4) : string.Empty,
                "%" + TextFormat.SayiKisa(k["kdv_orani"], 4),
                TextFormat.ParaBicim(k["tutar"]),
            };
        }).ToList();
        // The last array holds zero-based positions in the header array: 2 is Miktar and 6 is
        // Tutar, so "#" and Ürün are not included.
        b.Tablo(new[] { "#", "Ürün", "Miktar", "Birim fiyat", "İsk.", "KDV", "Tutar" },
                kalemRows, new[] { 2, 3, 4, 5, 6 });

        // The net amount is derived as grand total minus VAT total, not read from a field. For
        // example, genel 1180 and kdv 180 give "KDV hariç" 1000.
        decimal genel = kayit.Ondalik("genel_toplam");
        decimal kdv = kayit.Ondalik("kdv_toplam");
        var toplam = new List<(string, string)>
        {
            ("Ara toplam", TextFormat.ParaBicim(kayit["ara_toplam"])),
        };
        // The bottom discount line appears only when the discount is positive.
        if (kayit.Ondalik("iskonto_tutari") > 0)
            toplam.Add(("Alt iskonto", "−" + TextFormat.ParaBicim(kayit["iskonto_tutari"])));
        toplam.Add(("KDV hariç", TextFormat.ParaBicim(genel - kdv)));
        toplam.Add(("KDV", TextFormat.ParaBicim(kdv)));
        toplam.Add(("Genel toplam (KDV dahil)", TextFormat.ParaBicim(genel)));
        b.Toplamlar(toplam);
        // The amount in words is taken from the same grand total shown in the last totals row.
        b.Not("Yazıyla: " + TextFormat.Yaziyla(genel));
        if (!kayit.Bos("sartlar"))
            b.Kutu("Teklif şartları", K(kayit.Metin("sartlar")));
        // The issuer signature carries the firm; the customer signature has no name and only the
        // stamp/sign hint.
        b.Imzalar(new Imza("Teklifi veren", BusinessRules.Firma(app)),
                  new Imza("Teklifi kabul eden", null, "Kaşe / imza"));
    }

    // ---------- Perakende fiş / toptan fatura / iade ----------
    public static void Satis(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        Kayit cari = kayit.Bos("cari_id") ? null : app.Bul("cari", kayit.Tam("cari_id"));
        Kayit santiye = kayit.Bos("santiye_id") ? null : app.Bul("santiye", kayit.Tam("santiye_id"));
        // Maps the sale type to the right-hand box title; any unlisted value falls back to the
        // generic "Satış belgesi".
        string turAd = kayit.Metin("tur") switch
        {
            "perakende_fis" => "Bilgi fişi",
            "toptan_fatura" => "Proforma / satış belgesi",
            "iade" => "İade belgesi",
            _ => "Satış belgesi",
        };

        int sira = 0;
        var kalemRows = new List<IReadOnlyList<string>>();
        // KDV dökümü için satır bazında hesap.
        var kdvDokum = new Dictionary<string, decimal>();
        // kdvSira records each rate in the order it is first seen, and the totals loop walks this
        // list rather than the dictionary.
        var kdvSira = new List<string>();
        foreach (Kayit k in app.Kalemler("satis", kayit.Id))
        {
            Kayit u = app.Bul("urun", k.Tam("urun_id"));
            // The key is the formatted rate string, so rates that format the same share one
            // bucket.
            string kdv = TextFormat.SayiKisa(k["kdv_orani"], 4);
            // When the rate is new, TryGetValue leaves onceki at 0 and the rate is added to
            // kdvSira once. Later items then add to the existing sum.
            if (!kdvDokum.TryGetValue(kdv, out decimal onceki)) kdvSira.Add(kdv);
            // Treats the line amount as VAT-inclusive and adds its VAT part, tutar − tutar / (1 +
            // rate/100). For example, 120 at 20% gives 120 − 100 = 20.
            kdvDokum[kdv] = onceki + (k.Ondalik("tutar")
                - k.Ondalik("tutar") / (1 + k.Ondalik("kdv_orani") / 100m));
            kalemRows.Add(new[]
            {
                (++sira).ToString(Inv),
                K(u?.Metin("ad"))
                    + (k.Bos("idis_etiket_no") ? string.Empty : "\nİDİS etiket: " + K(k.Metin("idis_etiket_no"))),
                TextFormat.SayiKisa(k["miktar"], 3) + " " + BusinessRules.BirimAdi(k.MetinVeyaNull("birim")),
                TextFormat.ParaBicim(k["birim_fiyat"]),
                k.Ondalik("iskonto_yuzde") > 0 ? "%" + TextFormat.SayiKisa(k["iskonto_yuzde"], 4) : string.Empty,
                TextFormat.ParaBicim(k["tutar"]),
            });
        }

        b.IkiSutun(sol =>
        {
            sol.Kutu("Müşteri", k =>
            {
                var satirlar = new List<(string, string)>
                {
                    ("Ünvan", "**" + K(cari?.Metin("unvan") ?? "Perakende müşteri") + "**"),
                };
                if (cari != null)
                {
                    satirlar.Add(("VKN / TCKN", K((cari.Metin("vkn_tckn") + " "
                        + cari.Metin("vergi_dairesi")).Trim())));
                    satirlar.Add(("Adres", K((cari.Metin("adres") + " " + cari.Metin("il_ilce")).Trim())));
                }
                if (santiye != null) satirlar.Add(("Şantiye", K(santiye.Metin("ad"))));
                k.TanimTablosu(satirlar);
            });
        }, sag =>
        {
            sag.Kutu(turAd, k =>
            {
                var satirlar = new List<(string, string)>
                {
                    ("Belge no", "**" + K(kayit.Metin("belge_no")) + "**"),
                    ("Tarih", TextFormat.TarihSaatBicim(kayit["tarih"])),
                    ("Ödeme", BusinessRules.OdemeAdi(kayit.Metin("odeme_tipi"))),
                };
                if (!kayit.Bos("vade_tarihi")) satirlar.Add(("Vade", TextFormat.TarihBicim(kayit["vade_tarihi"])));
                if (!kayit.Bos("e_belge_no")) satirlar.Add(("e-Belge no", K(kayit.Metin("e_belge_no"))));
                k.TanimTablosu(satirlar);
            });
        });

        b.Tablo(new[] { "#", "Ürün", "Miktar", "Birim fiyat", "İsk.", "Tutar" },
                kalemRows, new[] { 2, 3, 4, 5 });

        // The ratio genel/ara scales the per-rate VAT sums so they reflect the bottom discount.
        // For example, ara 1000 and genel 900 give 0.9, so a 20 bucket prints as 18. When
        // ara_toplam is zero or negative, the factor is 1, which avoids dividing by zero.
        decimal toplamlama = kayit.Ondalik("ara_toplam") > 0
            ? kayit.Ondalik("genel_toplam") / kayit.Ondalik("ara_toplam") : 1m;
        var toplam = new List<(string, string)>
        {
            ("Ara toplam", TextFormat.ParaBicim(kayit["ara_toplam"])),
        };
        if (kayit.Ondalik("iskonto_tutari") > 0)
            toplam.Add(("Alt iskonto", "−" + TextFormat.ParaBicim(kayit["iskonto_tutari"])));
        // One line per rate, in first-seen order, each scaled by the factor above.
        foreach (string kdv in kdvSira)
            toplam.Add(("KDV %" + kdv, TextFormat.ParaBicim(kdvDokum[kdv] * toplamlama)));
        toplam.Add(("Nakit / kart", TextFormat.ParaBicim(kayit["nakit_tutar"])
            + " / " + TextFormat.ParaBicim(kayit["kart_tutar"])));
        // The on-account line appears only when a positive amount went to the customer's account.
        if (kayit.Ondalik("veresiye_tutar") > 0)
            toplam.Add(("Hesaba (veresiye)", TextFormat.ParaBicim(kayit["veresiye_tutar"])));
        toplam.Add(("Genel toplam (KDV dahil)", TextFormat.ParaBicim(kayit["genel_toplam"])));
        b.Toplamlar(toplam);
        // Only e_belge_tur equal to "yok" gets the cash-register text. Any other value, including
        // empty, gets the e-Archive/e-Invoice text.
        b.Not("Yazıyla: " + TextFormat.Yaziyla(kayit.Ondalik("genel_toplam")) + ". "
            + "Bu belge bilgi amaçlıdır, mali değeri yoktur; "
            + (kayit.Metin("e_belge_tur") == "yok"
                ? "yazar kasa (ÖKC) fişi ayrıca verilir."
                : "e-Arşiv / e-Fatura ayrıca düzenlenir."));
        // The delivery-by-shipment notice is added only when teslim_sekli is "sevk".
        if (kayit.Metin("teslim_sekli") == "sevk")
            b.Not("Mal sevkiyatla teslim edilecektir; teslim edilene kadar emanet olarak depomuzda saklanır.");
        b.Imzalar("Teslim eden", "Teslim alan");
    }

    // ---------- Sevk irsaliyesi ----------
    public static void Irsaliye(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        Kayit cari = kayit.Bos("cari_id") ? null : app.Bul("cari", kayit.Tam("cari_id"));
        Kayit santiye = kayit.Bos("santiye_id") ? null : app.Bul("santiye", kayit.Tam("santiye_id"));
        // The linked sale is looked up only to print its document number in the right-hand box.
        Kayit satis = kayit.Bos("satis_id") ? null : app.Bul("satis", kayit.Tam("satis_id"));
        b.IkiSutun(sol =>
        {
            sol.Kutu("Alıcı ve teslim yeri", k =>
            {
                var satirlar = new List<(string, string)>
                {
                    ("Alıcı", "**" + K(cari?.Metin("unvan")) + "**"),
                    ("VKN / TCKN", K(cari?.Metin("vkn_tckn"))),
                };
                if (santiye != null)
                {
                    satirlar.Add(("Şantiye", K(santiye.Metin("ad"))));
                    // The site contact's name and formatted phone are joined and trimmed, so a
                    // missing part leaves no stray space.
                    satirlar.Add(("Sorumlu", K((santiye.Metin("sorumlu") + " "
                        + TextFormat.TelefonBicim(santiye.Metin("sorumlu_telefon"))).Trim())));
                }
                satirlar.Add(("Teslim adresi", K(kayit.Metin("teslim_adresi"))));
                k.TanimTablosu(satirlar);
            });
        }, sag =>
        {
            sag.Kutu("Sevk irsaliyesi", k =>
            {
                var satirlar = new List<(string, string)>
                {
                    ("İrsaliye no", "**" + K(kayit.Metin("irsaliye_no")) + "**"),
                    ("Sevk zamanı", TextFormat.TarihSaatBicim(kayit["tarih"])),
                    ("Satış belgesi", K(satis?.Metin("belge_no"))),
                    ("Araç / şoför", K((kayit.Metin("arac_plaka") + " · "
                        + kayit.Metin("sofor") + " "
                        + TextFormat.TelefonBicim(kayit.Metin("sofor_telefon"))).Trim())),
                };
                if (!kayit.Bos("e_irsaliye_no")) satirlar.Add(("e-İrsaliye no", K(kayit.Metin("e_irsaliye_no"))));
                k.TanimTablosu(satirlar);
            });
        });

        int sira = 0;
        var rows = app.Kalemler("sevkiyat", kayit.Id).Select(k =>
        {
            // Unlike the quote and sale tables, a blank product id is guarded here; it gives an
            // empty name and code.
            Kayit u = k.Bos("urun_id") ? null : app.Bul("urun", k.Tam("urun_id"));
            return (IReadOnlyList<string>)new[]
            {
                (++sira).ToString(Inv),
                K(u?.Metin("ad")) + "\n" + K(u?.Metin("kod")),
                "**" + TextFormat.SayiKisa(k["miktar"], 3) + "**",
                BusinessRules.BirimAdi(u?.Metin("ana_birim")),
                K(k.Metin("aciklama")),
            };
        }).ToList();
        // Only the quantity column, index 2, is passed in the last array.
        b.Tablo(new[] { "#", "Malzeme", "Miktar", "Birim", "Not" }, rows, new[] { 2 });
        if (!kayit.Bos("notlar")) b.Not(K(kayit.Metin("notlar")));
        // When no receiver name is recorded, a dotted blank is printed to be filled in by hand.
        // The time is appended only when teslim_saati is set.
        b.Not("Malzemeyi eksiksiz ve hasarsız teslim aldım. Teslim alan: "
            + (kayit.Bos("teslim_alan") ? "…………………………" : K(kayit.Metin("teslim_alan")))
            + (kayit.Bos("teslim_saati") ? string.Empty : " · Saat: " + TextFormat.AltMetin(kayit.Metin("teslim_saati"), 0, 5)));
        b.Imzalar(new Imza("Teslim eden (şoför)", kayit.MetinVeyaNull("sofor")),
                  new Imza("Teslim alan", null, "Ad soyad / imza"));
    }

    // ---------- Cari ekstresi ----------
    public static void Ekstre(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // The account movements drive both the table and the summary box, so the totals always
        // match the rows printed below.
        List<BusinessRules.CariHareket> hareketler = BusinessRules.CariHareketleri(app, kayit.Id);
        decimal bakiye = 0m, borc = 0m, alacak = 0m;
        var rows = new List<IReadOnlyList<string>>();
        foreach (BusinessRules.CariHareket h in hareketler)
        {
            // Debit minus credit builds the running balance, and each row shows the balance after
            // its movement. For example, debit 500 then credit 200 gives 500, then 300.
            bakiye += h.Borc - h.Alacak;
            borc += h.Borc;
            alacak += h.Alacak;
            rows.Add(new[]
            {
                TextFormat.TarihBicim(BusinessRules.Gun(h.Zaman)),
                K(h.Belge),
                K(h.Aciklama),
                K(h.SantiyeId is > 0 ? app.GorunumAdi("santiye", h.SantiyeId.Value) : string.Empty),
                h.Borc > 0 ? TextFormat.ParaBicim(h.Borc) : string.Empty,
                h.Alacak > 0 ? TextFormat.ParaBicim(h.Alacak) : string.Empty,
                TextFormat.ParaBicim(bakiye),
            });
        }
        // Sites linked to this customer are listed by name. Their balances are read from each
        // site's own bakiye field, not summed from the movements.
        var santiyeler = app.Listele("santiye", new Kosul { ["cari_id"] = kayit.Id }, "ad ASC", 50, 0);
        // The aging result is used only for the overdue line in the summary box.
        BusinessRules.Yaslandirma yas = BusinessRules.Yaslandir(app, kayit.Id);
        b.IkiSutun(sol =>
        {
            sol.Kutu("Cari", k => k.TanimTablosu(new[]
            {
                ("Ünvan", "**" + K(kayit.Metin("unvan")) + "** (" + K(kayit.Metin("kod")) + ")"),
                ("VKN / TCKN", K((kayit.Metin("vkn_tckn") + " " + kayit.Metin("vergi_dairesi")).Trim())),
                ("Telefon", TextFormat.TelefonBicim(kayit.Metin("telefon"))),
            }));
        }, sag =>
        {
            sag.Kutu("Hesap özeti — " + TextFormat.TarihBicim(TextFormat.Bugun()), k =>
            {
                // A positive balance is labelled "borçlu" and a negative one "alacaklı"; zero gets
                // no label.
                var toplam = new List<(string, string)>
                {
                    ("Toplam borç", TextFormat.ParaBicim(borc)),
                    ("Toplam alacak", TextFormat.ParaBicim(alacak)),
                    ("Bakiye", "**" + TextFormat.ParaBicim(bakiye) + "** "
                        + (bakiye > 0 ? "(borçlu)" : bakiye < 0 ? "(alacaklı)" : string.Empty)),
                };
                if (yas.Gecen > 0) toplam.Add(("Vadesi geçen", TextFormat.ParaBicim(yas.Gecen)));
                k.TanimTablosu(toplam);
            });
        });
        // The per-site balance box is written only when the customer has at least one site.
        if (santiyeler.Count > 0)
            b.Kutu("Şantiye bazlı bakiye", k => k.TanimTablosu(
                santiyeler.Select(s => (K(s.Metin("ad")), TextFormat.ParaBicim(s["bakiye"])))));
        // The placeholder row is added after the loop, so the totals stay zero. It has seven cells
        // to match the seven headers.
        if (rows.Count == 0) rows.Add(new[] { "Hareket yok.", "", "", "", "", "", "" });
        b.Tablo(new[] { "Tarih", "Belge", "Açıklama", "Şantiye", "Borç", "Alacak", "Bakiye" },
                rows, new[] { 4, 5, 6 });
        // The closing note repeats the final running balance from the loop.
        b.Not("Kayıtlarımıza göre hesap bakiyeniz " + TextFormat.ParaBicim(bakiye) + " olarak görünmektedir. "
            + "Mutabık değilseniz 15 gün içinde bildirmenizi rica ederiz.");
        // The first signature block carries the firm; the second carries the customer's title with
        // a stamp/sign hint.
        b.Imzalar(new Imza(BusinessRules.Firma(app)), new Imza(kayit.Metin("unvan"), null, "Kaşe / imza"));
    }
}
