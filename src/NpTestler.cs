/*
 * Registers behaviour tests for sales, pricing, credit risk, shipping, purchasing, bulk price
 * changes, cheques, shelf labels and cash accounts on a Davranis runner. Each test gets an
 * Uygulama, creates records with app.Kaydet, reads them back with app.Bul or app.Listele, and
 * checks results with app.Dogrula. UrunYap builds a product with default fields and an optional
 * opening stock movement. Engellendi wraps a call through app.Db.KayitNoktasi and reports whether
 * it was refused with a Hata. Inside a test, steps run in order and later checks depend on
 * balances and stock left by earlier steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace NalburiyePro;

public static class NpTestler
{
    /// <summary>
    /// Works on veri.Kopya() rather than veri, fills in missing fields, saves the product with its
    /// unit rows and returns the new product id. An "acilis" stock movement is written only when
    /// acilis is above zero, and its birim_maliyet is null when maliyet is 0.
    /// </summary>
    static long UrunYap(Uygulama app, Kayit veri, List<Kayit>? birimler = null, decimal acilis = 0, decimal maliyet = 0)
    {
        var k = veri.Kopya();
        // Defaults apply only to keys the caller left out. For example, the plaster test passes
        // ana_birim "torba" and kategori "insaat", and those values are kept.
        foreach (var (a, d) in new (string, object?)[] { ("kategori", "hirdavat"), ("ana_birim", "adet"), ("kdv_orani", 20), ("etiket_bekliyor", 0), ("aktif", 1) })
            if (!k.ContainsKey(a)) k[a] = d;
        // A null birimler becomes an empty list, so a product without extra units still gets an
        // empty child list.
        var id = app.Kaydet("urun", k, null, birimler ?? new List<Kayit>());
        // Products made without an opening quantity, such as the hard hat in the bulk price test,
        // get no stock movement at all.
        if (acilis > 0)
            app.Kaydet("stok_hareket", new Kayit { ["urun_id"] = id, ["tur"] = "acilis", ["miktar"] = acilis, ["birim_maliyet"] = maliyet != 0 ? maliyet : null });
        return id;
    }

    /// <summary>
    /// Returns false when fn finishes normally. Returns true when fn throws Hata and either no text
    /// is required or the message contains icerir, matched ordinally and case-sensitively. Any
    /// other exception type is not caught and fails the test.
    /// </summary>
    static bool Engellendi(Uygulama app, Action fn, string? icerir = null)
    {
        try { app.Db.KayitNoktasi(fn); return false; }
        catch (Hata h) { return icerir == null || h.Message.Contains(icerir, StringComparison.Ordinal); }
    }

    /// <summary>
    /// Each d.Test call pairs a description with a body that receives the application instance.
    /// </summary>
    public static void Kaydet(Davranis d)
    {
        // ---- Barkod ve birim: koli ve paket gerçek satış birimi, stok ana birimden düşer ----
        d.Test("Koli ve paket satışında stok ana birimde düşer, birim fiyatı çarpan ya da özel fiyatla gelir", app =>
        {
            // One piece costs 1.5 retail; a koli holds 24 pieces and has its own barcode, a paket
            // holds 10 pieces and has a fixed price of 12. Opening stock is 500 pieces.
            var uid = UrunYap(app, new Kayit { ["ad"] = "Test vida 5x50", ["alis_liste_fiyati"] = 0.5m, ["perakende_fiyat"] = 1.5m }, new() {
                new Kayit { ["birim"] = "koli", ["carpan"] = 24, ["barkod"] = "TST-KOLI-24" },
                new Kayit { ["birim"] = "paket", ["carpan"] = 10, ["ozel_satis_fiyati"] = 12 } }, 500);
            // The cart text scans the koli barcode twice, then adds one paket by product code with
            // the "*1@paket" suffix. The check expects the two scans to merge into one koli row of
            // quantity 2, giving 2 rows in total.
            var sepet = BusinessRules.SepetCoz(app, "TST-KOLI-24\nTST-KOLI-24\n" + app.Bul("urun", uid)!.Metin("kod") + "*1@paket");
            app.Dogrula(sepet.Hatalar.Count == 0 && sepet.Kalemler.Count == 2 && sepet.Kalemler[0].Metin("birim") == "koli" && sepet.Kalemler[0].Ondalik("miktar") == 2,
                "Koli barkodu iki kez okutulunca 2 koli tek satır olmalı.");
            // A list-discount group at rate 0 keeps the retail price, so a koli is priced at 24 ×
            // 1.5 = 36.
            var grup = app.Kaydet("fiyat_grubu", new Kayit { ["ad"] = "Test raf fiyatı", ["hesap_yontemi"] = "liste_iskonto", ["oran"] = 0, ["yuvarlama_adimi"] = 0.01m });
            var sid = app.Kaydet("satis", new Kayit { ["odeme_tipi"] = "nakit", ["fiyat_grubu_id"] = grup }, null, sepet.Kalemler);
            var u = app.Bul("urun", uid)!;
            // Stock is counted in the base unit: 2 koli × 24 = 48 and 1 paket × 10 = 10 pieces are
            // taken from 500.
            app.Dogrula(Math.Abs(u.Ondalik("mevcut_stok") - 442) < 0.001m, "Stok 500 − 48 − 10 = 442 olmalı, bulunan: " + u.Metin("mevcut_stok"));
            var s = app.Bul("satis", sid)!;
            app.Dogrula(Math.Abs(s.Ondalik("genel_toplam") - 84) < 0.01m, "Toplam 2 koli × 36 + 1 paket özel 12 = 84 olmalı, bulunan: " + s.Metin("genel_toplam"));
            app.Dogrula(Math.Abs(s.Ondalik("nakit_tutar") - 84) < 0.01m && s.Metin("teslim_durumu") == "teslim_edildi",
                "Nakit satış tezgahtan teslim edilmiş ve tamamı nakit olmalı.");
        });

        // ---- Fiyat grubu hesabı: marka kuralı kategoriden önce gelir ve taban maliyetin altına inmez ----
        d.Test("Fiyat grubunda marka istisnası kategoriden önce gelir; maliyet üstü fiyat perakendeyi aşmaz", app =>
        {
            // Sets a general rate of 5%, a category rule of 10% for "boya" and a brand rule of 20%
            // for "TestMarka".
            var gid = app.Kaydet("fiyat_grubu", new Kayit { ["ad"] = "Test usta grubu", ["hesap_yontemi"] = "liste_iskonto", ["oran"] = 5, ["yuvarlama_adimi"] = 0.01m },
                null, new() {
                    new Kayit { ["kategori"] = "boya", ["oran"] = 10 },
                    new Kayit { ["marka"] = "TestMarka", ["oran"] = 20 } });
            var grup = app.Bul("fiyat_grubu", gid)!;
            // Every call prices the same product, with retail 100, 20% VAT and cost 80; only
            // category and brand change between calls.
            decimal fiyat(string kategori, string marka)
                => BusinessRules.GrupFiyati(app, new Kayit { ["kategori"] = kategori, ["marka"] = marka, ["perakende_fiyat"] = 100, ["kdv_orani"] = 20, ["ortalama_maliyet"] = 80, ["net_alis_maliyeti"] = 80 }, grup);
            // The brand is passed in lower case but is expected to match "TestMarka", and the
            // brand rule is expected to win over the "boya" category rule: 100 × 0.80 = 80.
            app.Dogrula(Math.Abs(fiyat("boya", "testmarka") - 80) < 0.001m, "Marka kuralı (%20) uygulanmalı.");
            // No brand match, so the category rule applies: 100 × 0.90 = 90.
            app.Dogrula(Math.Abs(fiyat("boya", "Başka") - 90) < 0.001m, "Kategori kuralı (%10) uygulanmalı.");
            // No category or brand rule matches, so the general rate applies: 100 × 0.95 = 95.
            app.Dogrula(Math.Abs(fiyat("hirdavat", string.Empty) - 95) < 0.001m, "Genel oran (%5) uygulanmalı.");
            // Müteahhit grubu: maliyet üstü %50 → 80 × 1,5 × 1,2 = 144, ama perakende 100'ü geçmesin
            var grup2 = app.Bul("fiyat_grubu", app.Kaydet("fiyat_grubu", new Kayit { ["ad"] = "Test müteahhit grubu", ["hesap_yontemi"] = "maliyet_ustu", ["oran"] = 50, ["yuvarlama_adimi"] = 0.5m }))!;
            // The cost-plus price is 80 × 1.5 × 1.2 = 144, which is above retail, so the expected
            // result is capped at 100.
            app.Dogrula(Math.Abs(BusinessRules.GrupFiyati(app, new Kayit { ["perakende_fiyat"] = 100, ["kdv_orani"] = 20, ["ortalama_maliyet"] = 80, ["kategori"] = "insaat", ["marka"] = string.Empty }, grup2) - 100) < 0.001m,
                "Maliyet üstü fiyat (144) perakendeyi (100) aşmamalı.");
            // At cost 40 the price is 40 × 1.5 × 1.2 = 72, which is under retail, so no cap
            // applies and the 0.5 rounding step leaves it unchanged.
            app.Dogrula(Math.Abs(BusinessRules.GrupFiyati(app, new Kayit { ["perakende_fiyat"] = 100, ["kdv_orani"] = 20, ["ortalama_maliyet"] = 40, ["kategori"] = "insaat", ["marka"] = string.Empty }, grup2) - 72) < 0.001m,
                "40 × 1,5 × 1,2 = 72 olmalı.");
        });

        // ---- Cari risk limiti: onaysız veresiye satış kaydedilmez ----
        d.Test("Risk limitini aşan veresiye satış onaysız kaydedilmez", app =>
        {
            // The customer's risk limit is 1000.
            var c = app.Kaydet("cari", new Kayit { ["unvan"] = "Test risk ustası", ["tur"] = "usta", ["risk_limiti"] = 1000, ["vade_gun"] = 30 });
            var uid = UrunYap(app, new Kayit { ["ad"] = "Test fırça 3 inç", ["perakende_fiyat"] = 600, ["alis_liste_fiyati"] = 300 }, null, 10);
            // Builds a new list on each call, so every sale gets its own row record: 2 × 600 =
            // 1200.
            List<Kayit> satir() => new[] { new Kayit { ["urun_id"] = uid, ["miktar"] = 2, ["birim_fiyat"] = 600 } }.ToList();
            // The refusal must carry "Risk limiti" in its message; another error would not count
            // as a pass.
            app.Dogrula(Engellendi(app, () => app.Kaydet("satis", new Kayit { ["cari_id"] = c, ["odeme_tipi"] = "veresiye" }, null, satir()), "Risk limiti"),
                "1.200 ₺ veresiye, 1.000 ₺ limitli caride engellenmeli.");
            // Karma ödemede cariye yalnızca veresiye kısmı yazılmalı (1.200 − 300 = 900)
            app.Kaydet("satis", new Kayit { ["cari_id"] = c, ["odeme_tipi"] = "karma", ["nakit_tutar"] = 300 }, null, satir());
            // The mixed-payment sale must have succeeded, with only the 900 credit part added to
            // the balance. That part fits within the 1000 limit.
            app.Dogrula(Math.Abs(app.Bul("cari", c)!.Ondalik("bakiye") - 900) < 0.01m, "Karma ödemede yalnızca veresiye kısım (900) cariye yazılmalı.");
            // Risk onayıyla limit aşılsa da satış kaydedilir: 900 + 1.200 = 2.100
            app.Kaydet("satis", new Kayit { ["cari_id"] = c, ["odeme_tipi"] = "veresiye", ["risk_onayi"] = 1 }, null, satir());
            // With risk_onayi set, the balance may go above the limit: 900 + 1200 = 2100.
            app.Dogrula(Math.Abs(app.Bul("cari", c)!.Ondalik("bakiye") - 2100) < 0.01m,
                "Onaylı satıştan sonra bakiye 2.100 olmalı.");
        });

        // ---- Sevkiyat ve emanet: sahaya giden ürün tahsis edilir, kısmi sevkiyat kalanı izler ----
        d.Test("Kısmi sevkiyat emanet malı kapatır, kalandan fazla sevk engellenir", app =>
        {
            // The base unit is "torba", with 100 opening stock.
            var uid = UrunYap(app, new Kayit { ["ad"] = "Test hazır sıva 35 kg", ["ana_birim"] = "torba", ["kategori"] = "insaat", ["perakende_fiyat"] = 300, ["alis_liste_fiyati"] = 200 }, null, 100);
            var c = app.Kaydet("cari", new Kayit { ["unvan"] = "Test müteahhit", ["tur"] = "muteahhit" });
            // A "sevk" delivery sale of 50 is expected to reduce stock right away and hold the 50
            // as emanet_stok until it is shipped.
            var sid = app.Kaydet("satis", new Kayit { ["cari_id"] = c, ["tur"] = "toptan_fatura", ["odeme_tipi"] = "veresiye", ["teslim_sekli"] = "sevk" },
                null, new() { new Kayit { ["urun_id"] = uid, ["miktar"] = 50 } });
            var u = app.Bul("urun", uid)!;
            app.Dogrula(Math.Abs(u.Ondalik("mevcut_stok") - 50) < 0.001m && Math.Abs(u.Ondalik("emanet_stok") - 50) < 0.001m, "Satışta stok düşmeli, 50 torba emanet olmalı.");
            // The shipments below refer to the sale's first and only row by its id.
            var kid = app.Kalemler("satis", sid)[0].Id;
            // Delivering 20 of the 50 should mark the sale "kismi" and leave 30 in emanet_stok.
            app.Kaydet("sevkiyat", new Kayit { ["satis_id"] = sid, ["durum"] = "teslim_edildi" }, null, new() { new Kayit { ["satis_kalem_id"] = kid, ["miktar"] = 20 } });
            app.Dogrula(app.Bul("satis", sid)!.Metin("teslim_durumu") == "kismi" && Math.Abs(app.Bul("urun", uid)!.Ondalik("emanet_stok") - 30) < 0.001m,
                "Kısmi teslimde emanet 30 kalmalı.");
            // Kalan 30'dan fazla sevk engellenmeli
            app.Dogrula(Engellendi(app, () => app.Kaydet("sevkiyat", new Kayit { ["satis_id"] = sid, ["durum"] = "planlandi" }, null, new() { new Kayit { ["satis_kalem_id"] = kid, ["miktar"] = 40 } })),
                "Kalan 30 torbadan fazla sevk engellenmeli.");
            // The check expects a shipment in state "yolda" for the remaining 30 to complete
            // delivery and clear emanet_stok. The refused 40-unit shipment above must not have
            // used up any of that 30.
            app.Kaydet("sevkiyat", new Kayit { ["satis_id"] = sid, ["durum"] = "yolda" }, null, new() { new Kayit { ["satis_kalem_id"] = kid, ["miktar"] = 30 } });
            app.Dogrula(app.Bul("satis", sid)!.Metin("teslim_durumu") == "teslim_edildi" && Math.Abs(app.Bul("urun", uid)!.Ondalik("emanet_stok")) < 0.001m,
                "Tamamı sevk edilince emanet sıfırlanmalı.");
        });

        // ---- Alış: birim çarpanı, zincir iskonto ve ağırlıklı ortalama maliyet ----
        d.Test("Alışta zincir iskonto ve koli çarpanıyla ağırlıklı ortalama maliyet hesaplanır", app =>
        {
            var t = app.Kaydet("cari", new Kayit { ["unvan"] = "Test toptancı", ["tur"] = "tedarikci" });
            // Opening stock is 10 pieces at unit cost 100, and a koli holds 10 pieces.
            var uid = UrunYap(app, new Kayit { ["ad"] = "Test matkap ucu 8 mm", ["perakende_fiyat"] = 250, ["alis_liste_fiyati"] = 100 }, new() { new Kayit { ["birim"] = "koli", ["carpan"] = 10 } }, 10, 100);
            // fiyatlari_guncelle is 0, so the purchase is not meant to change selling prices. One
            // koli is bought at list price 2500 with chained discounts of 20% then 10%, and 20%
            // VAT.
            app.Kaydet("alis", new Kayit { ["tedarikci_id"] = t, ["fiyatlari_guncelle"] = 0 }, null,
                new() { new Kayit { ["urun_id"] = uid, ["birim"] = "koli", ["miktar"] = 1, ["liste_fiyati"] = 2500, ["iskonto1"] = 20, ["iskonto2"] = 10, ["kdv_orani"] = 20 } });
            var u = app.Bul("urun", uid)!;
            // One koli is entered as 10 pieces, so stock goes from 10 to 20.
            app.Dogrula(Math.Abs(u.Ondalik("mevcut_stok") - 20) < 0.001m, "1 koli = 10 adet girmeli; stok 20 olmalı, bulunan: " + u.Metin("mevcut_stok"));
            // Geliş maliyeti: 2.500 × 0,8 × 0,9 = 1.800 (adet başı 180); ortalama: (10×100 + 10×180) / 20 = 140
            app.Dogrula(Math.Abs(u.Ondalik("ortalama_maliyet") - 140) < 0.01m, "Ortalama maliyet (10×100 + 10×180) / 20 = 140 olmalı, bulunan: " + u.Metin("ortalama_maliyet"));
            // The supplier balance is the discounted cost plus VAT, written as a negative: 1800 ×
            // 1.2 = 2160.
            app.Dogrula(Math.Abs(app.Bul("cari", t)!.Ondalik("bakiye") + 2160) < 0.01m, "Tedarikçi bakiyesi −2.160 (KDV dahil borcumuz) olmalı.");
        });

        // ---- Toplu zam: kural motoru, uygulama, geri alma ve etiket kuyruğu ----
        d.Test("Toplu zam yuvarlanır, etikete alınır ve geri alınır; ölçüsü tutmayan ürün eşleşmez", app =>
        {
            // The retail price of 99.10 is chosen so that the 10% raise lands between rounding
            // steps.
            var uid = UrunYap(app, new Kayit { ["ad"] = "Test baret beyaz", ["marka"] = "TestMarkaX", ["kategori"] = "is_guvenligi", ["perakende_fiyat"] = 99.10m, ["alis_liste_fiyati"] = 50 });
            var satirlar = BusinessRules.TopluHesapla(app, new BusinessRules.TopluFiltre { Marka = "TestMarkaX", Yontem = "yuzde", Hedef = "satis", Oran = 10, Adim = 0.5m });
            // 99.10 × 1.10 = 109.01, which is expected to round up to the next 0.5 step, 109.50,
            // and not to the nearest step, 109.00.
            app.Dogrula(satirlar.Count == 1 && Math.Abs(satirlar[0].YeniSatis - 109.50m) < 0.001m, "99,10 × 1,10 = 109,01 → 0,50 adımla 109,50 olmalı.");
            // The returned number identifies this batch for GeriAl below.
            var no = BusinessRules.TopluUygula(app, satirlar, "toplu", "test");
            var u = app.Bul("urun", uid)!;
            app.Dogrula(Math.Abs(u.Ondalik("perakende_fiyat") - 109.50m) < 0.001m && u.Tam("etiket_bekliyor") == 1, "Fiyat 109,50 olmalı ve etiket kuyruğuna alınmalı.");
            // GeriAl is expected to report one product restored, back to 99.10.
            app.Dogrula(BusinessRules.GeriAl(app, no) == 1 && Math.Abs(app.Bul("urun", uid)!.Ondalik("perakende_fiyat") - 99.10m) < 0.001m, "Geri alınca fiyat 99,10 olmalı.");
            // Bileşenli eşleme: ölçü uyuşmalı, ek sözcüğe puan kırılmalı
            app.Dogrula(BusinessRules.Benzerlik(BusinessRules.Tokenler("PLASTİK DÜBEL 6X60 MM"), BusinessRules.Tokenler("Plastik dübel 6x60"), null) >= 85, "Aynı ölçülü ürün eşleşmeli.");
            // A different size token (8X60 against 6X60) must give a score of exactly 0, whatever
            // the other words are.
            app.Dogrula(BusinessRules.Benzerlik(BusinessRules.Tokenler("PLASTİK DÜBEL 8X60"), BusinessRules.Tokenler("Plastik dübel 6x60"), null) == 0, "Ölçüsü farklı ürün (8x60 / 6x60) eşleşmemeli.");
            // Extra words on both sides lower the score, but the same 4X40 size must keep it at 60
            // or more.
            app.Dogrula(BusinessRules.Benzerlik(BusinessRules.Tokenler("SUNTA VIDA 4X40 YHB"), BusinessRules.Tokenler("Sunta vidası 4x40 sarı"), null) >= 60, "Ek sözcüklü aynı ölçü öneri olarak gelmeli.");
        });

        // ---- Çek kasası: tahsilat çekten gelirse portföye çek açılır, karşılıksız çek cariyi borca geri bağlar ----
        d.Test("Çek tahsilatı portföye çek açar; karşılıksız çek cariye borç geri yazar", app =>
        {
            var c = app.Kaydet("cari", new Kayit { ["unvan"] = "Test çek ustası", ["tur"] = "usta" });
            // The cheque due date is 20 days after today.
            var tid = app.Kaydet("tahsilat", new Kayit { ["cari_id"] = c, ["yon"] = "tahsilat", ["odeme_sekli"] = "cek", ["tutar"] = 1500, ["cs_vade"] = TextFormat.TarihEkle(TextFormat.Bugun(), 20, "day") });
            // A cek_senet_id of 0 means no cheque was linked to the collection.
            var cekId = app.Bul("tahsilat", tid)!.Tam("cek_senet_id");
            app.Dogrula(cekId != 0 && app.Bul("cek_senet", cekId)!.Metin("durum") == "portfoyde", "Çekle tahsilat portföyde bir çek açmalı.");
            // The customer ends up 1500 in credit, which shows as a negative balance.
            app.Dogrula(Math.Abs(app.Bul("cari", c)!.Ondalik("bakiye") + 1500) < 0.01m, "Tahsilattan sonra cari 1.500 alacaklı olmalı.");
            // Passing cekId as the third argument, where the other calls pass null, changes the
            // existing cheque's durum instead of creating a record.
            app.Kaydet("cek_senet", new Kayit { ["durum"] = "karsiliksiz" }, cekId);
            app.Dogrula(Math.Abs(app.Bul("cari", c)!.Ondalik("bakiye")) < 0.01m, "Karşılıksız çek borcu geri yazmalı (bakiye 0).");
            // İşlem görmüş çek ve ona bağlı tahsilat silinemez
            app.Dogrula(Engellendi(app, () => app.Sil("tahsilat", tid)), "İşlem görmüş çeke bağlı tahsilat silinememeli.");
        });

        // ---- Raf etiketi belgesi: etiket bekleyen ürünlerden barkodlu birim fiyat ----
        d.Test("Raf etiketi belgesi etiket bekleyen ürünlerin birim fiyatıyla oluşur", app =>
        {
            // Relies on products already present with etiket_bekliyor = 1; this test creates none
            // and uses at most 7.
            var urunler = app.Listele("urun", new Kosul { ["etiket_bekliyor"] = 1, ["aktif"] = 1 }, "ad ASC", limit: 7);
            app.Dogrula(urunler.Count > 0, "Örnek veride etiket kuyruğunda ürün olmalı.");
            var pdf = RafEtiketiSayfasi.EtiketBelgesi(app, urunler).PdfBaytlari();
            // Only the PDF size is checked, as a minimum sign that a document was produced.
            app.Dogrula(pdf.Length > 1000, "Raf etiketi PDF'i oluşmalı.");
            // İçerik miktarlı bir üründe birim fiyat yazılmalı (örnek veride torba, kutu, rulo var)
            var icerikli = app.Listele("urun", new Kosul { ["etiket_icerik >"] = 0 }, "ad ASC", limit: 1).FirstOrDefault();
            // When no product has etiket_icerik above zero, this check passes without testing
            // anything.
            app.Dogrula(icerikli is null || (BusinessRules.EtiketBirimFiyat(icerikli) ?? string.Empty).Contains(" / ", StringComparison.Ordinal), "İçerik miktarlı üründe birim fiyat (₺ / lt) yazılmalı.");
        });

        // ---- Satıştan otomatik tahsilat kasaya yazılır ve elle değiştirilemez ----
        d.Test("Satıştan otomatik tahsilat kasaya yazılır ve elle değiştirilemez", app =>
        {
            var uid = UrunYap(app, new Kayit { ["ad"] = "Test şerit metre 5 m", ["perakende_fiyat"] = 150, ["alis_liste_fiyati"] = 80 }, null, 20);
            // .Value requires a default account of type "kasa" to exist.
            var kasa = BusinessRules.VarsayilanKasa(app, "kasa").Value;
            var once = app.Bul("kasa_banka", kasa)!.Ondalik("bakiye");
            var grup = app.Kaydet("fiyat_grubu", new Kayit { ["ad"] = "Test kasa fiyatı", ["hesap_yontemi"] = "liste_iskonto", ["oran"] = 0, ["yuvarlama_adimi"] = 0.01m });
            var sid = app.Kaydet("satis", new Kayit { ["odeme_tipi"] = "nakit", ["fiyat_grubu_id"] = grup }, null, new() { new Kayit { ["urun_id"] = uid, ["miktar"] = 2 } });
            var sonra = app.Bul("kasa_banka", kasa)!.Ondalik("bakiye");
            var satis = app.Bul("satis", sid)!;
            // The balance difference is taken so that any existing cash does not matter: 2 × 150
            // at group rate 0 = 300. The message lists the sale's kasa_id next to the default
            // account to help diagnose a mismatch.
            app.Dogrula(Math.Abs(sonra - once - 300) < 0.01m, "Nakit satış kasa bakiyesini 300 artırmalı; önce " + TextFormat.ParaBicim(once) + ", sonra " + TextFormat.ParaBicim(sonra) + ", satış nakit " + TextFormat.ParaBicim(satis["nakit_tutar"]) + ", kasa " + satis.Metin("kasa_id") + "/" + kasa + ".");
            var tahsilat = app.Listele("tahsilat", new Kosul { ["satis_id"] = sid, ["otomatik"] = 1 }, "id ASC", limit: 1).FirstOrDefault();
            app.Dogrula(tahsilat != null, "Satışın nakit kısmı otomatik tahsilat olmalı.");
            // The refusal message must contain "otomatik" for this check to pass.
            app.Dogrula(Engellendi(app, () => app.Sil("tahsilat", tahsilat!.Id), "otomatik"), "Otomatik tahsilat silinememeli.");
        });
    }
}
