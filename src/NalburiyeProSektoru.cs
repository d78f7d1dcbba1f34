/*
 * Sets up the "Nalburiye Pro" sector for a building supply and hardware store. It fills in the
 * brand data and the fixed login texts. It registers per-table behaviours on the shared Davranis
 * object: computed fields, save hooks, delete guards, list filters, row colours and action
 * conditions. It also registers the reports, documents, custom pages, demo loader and tests. Most
 * business logic is handed to BusinessRules and NpArayuz. EkranSenaryolari reads live data to
 * build sample inputs for the custom pages, and it skips any scenario whose sample record does not
 * exist.
 */
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace NalburiyePro
{
    /// <summary>
    /// Yapı Market, Nalbur ve Hırdavat — çok birimli stok, fiyat grubu, şantiye sevkiyat, fiyat aktarımı.
    /// </summary>
    public sealed class NalburiyeProSektoru : ArayuzSektoru
    {
        // =====================================================================
        // Marka (SEKTORUN KENDİ ALANI)
        // =====================================================================

        public override Marka Marka { get; } = new Marka
        {
            Ad = "Nalburiye Pro",
            AsciiAd = "NalburiyePro",
            UrunKodu = "NP",
            Sektor = "Yapı Market, Nalbur ve Hırdavat",
            Slogan = "Çok birimli stok, usta fiyatı, şantiye sevkiyatı ve fiyat listesi tek ekranda",
            Renk = "#b45309",
            Ikon = "cekic",
            Surum = "1.0.0",
            GirisMaddeleri = new[]
            {
                "kutu|Adet, paket, koli, metre, kg ve torbayla çok birimli stok; top kesimi",
                "yuzde|Usta ve müteahhit fiyat grupları, marka ve kategori istisnaları",
                "kamyon|Şantiye bazlı cari, kısmi sevkiyat ve emanet mal takibi",
                "kalkan|Risk limitli veresiye, çek-senet portföyü ve vade yaşlandırma",
                "etiket|Tedarikçi fiyat listesi eşleştirme, toplu zam ve raf etiketi",
            },
        };

        /// <summary>
        /// These overrides return fixed display texts and read no state.
        /// </summary>
        public override string GirisBasligi => "Tezgahtan şantiyeye: stok, fiyat, cari ve sevkiyat tek ekranda.";

        public override string FirmaEtiketi => "Firma";
        public override string FirmaOrnegi => "Örn. Yıldız Yapı Market ve Nalbur";
        public override string DemoFirmaAdi => "Yıldız Yapı Market ve Nalbur";

        /// <summary>Plasiyer yalnız kendi cari, teklif ve tahsilatını görür.</summary>
        static Kosul PlasiyerKosul(Uygulama app, string alan)
        {
            // Returns null for every role except "plasiyer", which leaves the list unfiltered. For
            // a plasiyer it builds a Kosul that matches the given column against the ":kullanici"
            // placeholder. The column name varies by table: "plasiyer_id" for cari, "hazirlayan"
            // for teklif, "kullanici_id" for tahsilat.
            if (BusinessRules.Rol(app) != "plasiyer") return null;
            var k = new Kosul();
            k[alan] = ":kullanici";
            return k;
        }

        // =====================================================================
        // TABLO DAVRANIŞLARI
        // =====================================================================
        public override void Davranislar(Davranis d)
        {
            // ---------------- ÜRÜN ----------------
            d.Sanal("urun", "top_durumu", (k, app) => BusinessRules.TopDurumu(k));
            // The before-save hook gets the line items, but the after-save hook below does not.
            d.KaydetOnce("urun", (u, eski, app, kalemler) => BusinessRules.UrunOnce(u, eski, app, kalemler));
            d.KaydetSonra("urun", (u, eski, app, kalemler) => BusinessRules.UrunSonra(u, eski, app));
            d.SilOnce("urun", (u, app) =>
            {
                // Hareket görmüş kart silinmez.
                foreach (string t in new[] { "stok_hareket", "satis_kalem", "alis_kalem", "teklif_kalem" })
                {
                    // The table name comes only from the fixed array above, and the id is passed
                    // as a parameter. The first table with any row for this product throws, so the
                    // fiyat_degisim cleanup below runs only when none of the four tables has a
                    // match.
                    if (app.Db.DegerTam("SELECT COUNT(*) FROM `" + t + "` WHERE `urun_id` = ?", u.Id) > 0)
                        throw new Hata("Hareket görmüş stok kartı silinemez; \"Aktif\" işaretini kaldırın.");
                }
                app.Db.Sorgu("DELETE FROM `fiyat_degisim` WHERE `urun_id` = ?", u.Id);
            });
            d.DetayEk("urun", (u, app) => NpArayuz.UrunDetay(u, app));
            d.SatirRengi("urun", (k, app) =>
            {
                // An inactive product is grey whatever its stock is. Red needs a positive
                // min_stok. For example, min 10 with stock 10 gives red, while min 0 never gives
                // red. Otherwise the row is yellow only when etiket_bekliyor is set.
                if (k.Bos("aktif")) return "gri";
                return k.Ondalik("min_stok") > 0 && k.Ondalik("mevcut_stok") <= k.Ondalik("min_stok") ? "kirmizi" :
                    k.Bos("etiket_bekliyor") ? null : "sari";
            });

            // ---------------- FİYAT GRUBU ----------------
            d.Sanal("fiyat_grubu", "cari_sayisi",
                (k, app) => app.Db.DegerTam("SELECT COUNT(*) FROM `cari` WHERE `fiyat_grubu_id` = ?", k.Id));
            d.KaydetOnce("fiyat_grubu", (g, eski, app, kalemler) =>
            {
                // sira is the 1-based row number used in the error message. If the third row has
                // neither a category nor a brand, the message starts with "3.".
                int sira = 0;
                // A null item list is treated as empty, so a group with no exception rows passes.
                foreach (Kayit k in kalemler ?? new List<Kayit>())
                {
                    sira++;
                    if (k.Bos("kategori") && BusinessRules.Metin(k["marka"]).Length == 0)
                        throw new Hata(sira + ". istisna satırında kategori ya da marka seçilmeli.");
                }
                return g;
            });
            d.KaydetSonra("fiyat_grubu", (g, eski, app, kalemler) =>
            {
                // When the saved group is marked as default, the flag is cleared on every other
                // group, which leaves a single default. Saving a group that is not marked leaves
                // the others unchanged.
                if (!g.Bos("varsayilan")) app.Db.Sorgu("UPDATE `fiyat_grubu` SET `varsayilan` = 0 WHERE `id` <> ?", g.Id);
            });
            d.SilOnce("fiyat_grubu", (g, app) =>
            {
                // The group cannot be deleted while any cari row still points to it through
                // fiyat_grubu_id.
                if (app.Db.DegerTam("SELECT COUNT(*) FROM `cari` WHERE `fiyat_grubu_id` = ?", g.Id) > 0)
                    throw new Hata("Bu fiyat grubunu kullanan cariler var; önce carilerin grubunu değiştirin.");
            });

            // ---------------- CARİ ----------------
            d.KaydetSonra("cari", (c, eski, app, kalemler) => { if (eski == null) BusinessRules.CariYenile(app, c.Id); });
            d.SilOnce("cari", (c, app) =>
            {
                long id = c.Id;
                // The six counts are added together, and any total above zero blocks the delete. A
                // cheque or note counts whether this cari is its owner or its endorsement party.
                if (app.Db.DegerTam("SELECT COUNT(*) FROM `satis` WHERE `cari_id` = ?", id)
                    + app.Db.DegerTam("SELECT COUNT(*) FROM `tahsilat` WHERE `cari_id` = ?", id)
                    + app.Db.DegerTam("SELECT COUNT(*) FROM `alis` WHERE `tedarikci_id` = ?", id)
                    + app.Db.DegerTam("SELECT COUNT(*) FROM `cek_senet` WHERE `cari_id` = ? OR `ciro_cari_id` = ?", id, id)
                    + app.Db.DegerTam("SELECT COUNT(*) FROM `teklif` WHERE `cari_id` = ?", id)
                    + app.Db.DegerTam("SELECT COUNT(*) FROM `santiye` WHERE `cari_id` = ?", id) > 0)
                    throw new Hata("Hareketi olan cari silinemez; \"Aktif\" işaretini kaldırın.");
            });
            d.DetayEk("cari", (c, app) => NpArayuz.CariDetay(c, app));
            // Plasiyers see only the cari rows whose plasiyer_id matches them.
            d.ListeKosul("cari", (app) => PlasiyerKosul(app, "plasiyer_id"));
            d.SatirRengi("cari", (k, app) =>
            {
                // A risk limit of 0 turns off both warning colours. With a limit of 10000, a
                // balance of 10001 is red, 9000 is yellow because it is at least 90%, and 8999
                // falls through to the active check.
                decimal risk = k.Ondalik("risk_limiti"), bakiye = k.Ondalik("bakiye");
                if (risk > 0 && bakiye > risk) return "kirmizi";
                if (risk > 0 && bakiye >= 0.9m * risk) return "sari";
                return k.Bos("aktif") ? "gri" : null;
            });

            // ---------------- ŞANTİYE ----------------
            d.SilOnce("santiye", (s, app) =>
            {
                long id = s.Id;
                // A site with any sale, collection or shipment row blocks the delete.
                if (app.Db.DegerTam("SELECT COUNT(*) FROM `satis` WHERE `santiye_id` = ?", id)
                    + app.Db.DegerTam("SELECT COUNT(*) FROM `tahsilat` WHERE `santiye_id` = ?", id)
                    + app.Db.DegerTam("SELECT COUNT(*) FROM `sevkiyat` WHERE `santiye_id` = ?", id) > 0)
                    throw new Hata("Hareketi olan şantiye silinemez; durumunu \"Tamamlandı\" yapın.");
            });
            d.SatirRengi("santiye", (k, app) => k.Metin("durum") == "tamamlandi" ? "gri" : null);

            // ---------------- TEKLİF ----------------
            d.KaydetOnce("teklif", (t, eski, app, kalemler) => BusinessRules.TeklifOnce(t, eski, app, kalemler));
            // After each save the quote lines are written through KalemYaz, using the "teklif"
            // table name.
            d.KaydetSonra("teklif", (t, eski, app, kalemler) => BusinessRules.KalemYaz(app, "teklif", t.Id));
            d.SilOnce("teklif", (t, app) =>
            {
                // Only a quote already in the "satisa_donustu" state is protected here. Every
                // other state may be deleted.
                if (t.Metin("durum") == "satisa_donustu")
                    throw new Hata("Satışa dönüşmüş teklif silinemez.");
            });
            d.DetayEk("teklif", (t, app) => NpArayuz.TeklifDetay(t, app));
            d.ListeKosul("teklif", (app) => PlasiyerKosul(app, "hazirlayan"));
            // Action 0 on a quote is available only in the taslak, gonderildi and kabul states.
            d.IslemKosulu("teklif", 0, (k, app) =>
            {
                string durum = k.Metin("durum");
                return durum == "taslak" || durum == "gonderildi" || durum == "kabul";
            });
            d.SatirRengi("teklif", (k, app) =>
                k.Metin("durum") == "kabul" ? "yesil" :
                k.Metin("durum") == "red" || k.Metin("durum") == "suresi_doldu" ? "gri" : null);

            // ---------------- SATIŞ ----------------
            d.Varsayilan("satis", "kasa_id", (app) => BusinessRules.VarsayilanKasa(app, "kasa"));
            // The default kasa and pos ids are both picked by VarsayilanKasa, and only the account
            // type argument differs.
            d.Varsayilan("satis", "pos_id", (app) => BusinessRules.VarsayilanKasa(app, "pos"));
            d.KaydetOnce("satis", (s, eski, app, kalemler) => BusinessRules.SatisOnce(s, eski, app, kalemler));
            d.KaydetSonra("satis", (s, eski, app, kalemler) => BusinessRules.SatisSonra(s, eski, app));
            d.SilOnce("satis", (s, app) => BusinessRules.SatisSilOnce(s, app));
            d.SilSonra("satis", (s, app) => BusinessRules.SatisSilSonra(s, app));
            d.DetayEk("satis", (s, app) => NpArayuz.SatisDetay(s, app));
            // Action 0 on a sale needs all three conditions: delivery by "sevk", not yet
            // delivered, and not a return.
            d.IslemKosulu("satis", 0, (k, app) =>
                k.Metin("teslim_sekli") == "sevk" && k.Metin("teslim_durumu") != "teslim_edildi" && k.Metin("tur") != "iade");
            // The checks run in order, so a return is always red, even when it is undelivered or
            // its e-document is ready.
            d.SatirRengi("satis", (k, app) =>
                k.Metin("tur") == "iade" ? "kirmizi" :
                k.Metin("teslim_durumu") != "teslim_edildi" ? "sari" :
                k.Metin("e_belge_durumu") == "hazir" ? "mavi" : null);

            // ---------------- SEVKİYAT ----------------
            d.KaydetOnce("sevkiyat", (s, eski, app, kalemler) => BusinessRules.SevkOnce(s, eski, app, kalemler));
            d.KaydetSonra("sevkiyat", (s, eski, app, kalemler) => BusinessRules.SevkSonra(s, eski, app));
            d.SilOnce("sevkiyat", (s, app) => BusinessRules.SevkSilOnce(s, app));
            // A cancelled shipment is grey first. Yellow marks a shipment whose e-irsaliye is
            // ready but which is not yet delivered.
            d.SatirRengi("sevkiyat", (k, app) =>
                k.Metin("durum") == "iptal" ? "gri" :
                k.Metin("e_irsaliye_durumu") == "hazir" && k.Metin("durum") != "teslim_edildi" ? "sari" : null);

            // ---------------- ALIŞ ----------------
            d.KaydetOnce("alis", (a, eski, app, kalemler) => BusinessRules.AlisOnce(a, eski, app, kalemler));
            d.KaydetSonra("alis", (a, eski, app, kalemler) => BusinessRules.AlisSonra(a, eski, app));
            d.SilOnce("alis", (a, app) => BusinessRules.AlisSilOnce(a, app));
            // After a purchase is deleted, the supplier's account is recomputed from the stored
            // tedarikci_id.
            d.SilSonra("alis", (a, app) => BusinessRules.CariYenile(app, a["tedarikci_id"]));
            d.SatirRengi("alis", (k, app) => k.Metin("mal_kabul_durumu") != "tamam" ? "sari" : null);

            // ---------------- STOK HAREKETİ (elle) ----------------
            d.KaydetOnce("stok_hareket", (h, eski, app, kalemler) => BusinessRules.HareketOnce(h, eski, app));
            d.KaydetSonra("stok_hareket", (h, eski, app, kalemler) =>
            {
                // The current product's stock is recalculated after every save.
                BusinessRules.StokYenile(app, h.Tam("urun_id"));
                // A null eski means a new record. When an edit moves the movement to another
                // product, the old product is recalculated too, so its total no longer includes
                // this movement.
                if (eski != null && eski.Tam("urun_id") != h.Tam("urun_id")) BusinessRules.StokYenile(app, eski.Tam("urun_id"));
            });
            d.SilOnce("stok_hareket", (h, app) =>
            {
                // A null source type counts as "elle", so only manual movements can be deleted.
                // Movements created from a document must be changed through that document.
                if ((h.MetinVeyaNull("kaynak_tur") ?? "elle") != "elle")
                    throw new Hata("Belgeden oluşan stok hareketi silinemez; kaynak satış ya da alışı düzenleyin.");
            });
            // After a delete, the product's stock is recalculated without the removed movement.
            d.SilSonra("stok_hareket", (h, app) => BusinessRules.StokYenile(app, h.Tam("urun_id")));
            // Negative quantities get no colour. Zero and positive quantities show green.
            d.SatirRengi("stok_hareket", (k, app) => k.Ondalik("miktar") < 0 ? null : "yesil");

            // ---------------- TAHSİLAT ----------------
            d.KaydetOnce("tahsilat", (t, eski, app, kalemler) => BusinessRules.TahsilatOnce(t, eski, app));
            d.KaydetSonra("tahsilat", (t, eski, app, kalemler) => BusinessRules.TahsilatSonra(t, eski, app));
            d.SilOnce("tahsilat", (t, app) => BusinessRules.TahsilatSilOnce(t, app));
            d.SilSonra("tahsilat", (t, app) => BusinessRules.TahsilatSilSonra(t, app));
            // Plasiyers see only the collections recorded under their own user id.
            d.ListeKosul("tahsilat", (app) => PlasiyerKosul(app, "kullanici_id"));
            // Anything not approved shows yellow first. Approved outgoing payments ("odeme") show
            // orange.
            d.SatirRengi("tahsilat", (k, app) =>
                k.Metin("onay_durumu") != "onaylandi" ? "sari" : k.Metin("yon") == "odeme" ? "turuncu" : null);

            // ---------------- ÇEK-SENET ----------------
            d.KaydetOnce("cek_senet", (c, eski, app, kalemler) => BusinessRules.CekOnce(c, eski, app));
            d.KaydetSonra("cek_senet", (c, eski, app, kalemler) => BusinessRules.CekSonra(c, eski, app));
            d.SilOnce("cek_senet", (c, app) =>
            {
                // A cheque linked to a collection record is refused here, whatever its status is.
                if (!c.Bos("tahsilat_id"))
                    throw new Hata("Tahsilattan oluşan çek / senet, tahsilat kaydı silinerek kaldırılır.");
                // Only cheques in the portfoyde or verildi status can be deleted.
                if (c.Metin("durum") != "portfoyde" && c.Metin("durum") != "verildi")
                    throw new Hata("İşlem görmüş çek / senet silinemez.");
            });
            // CekSonra is called again with a null eski after the delete, so whatever it
            // recalculates is updated without this record.
            d.SilSonra("cek_senet", (c, app) => BusinessRules.CekSonra(c, null, app));
            // Bounced or protested items are red, and settled or passed-on items are grey. The
            // ordinal comparison marks a due date as past only when both strings share a
            // fixed-width, year-first layout.
            d.SatirRengi("cek_senet", (k, app) =>
                k.Metin("durum") == "karsiliksiz" || k.Metin("durum") == "protestolu" ? "kirmizi" :
                (k.Metin("durum") == "tahsil_edildi" || k.Metin("durum") == "odendi" || k.Metin("durum") == "ciro_edildi" || k.Metin("durum") == "iade_edildi") ? "gri" :
                string.CompareOrdinal(k.Metin("vade_tarihi"), TextFormat.Bugun()) < 0 ? "sari" : null);

            // ---------------- KASA/BANKA ----------------
            d.KaydetSonra("kasa_banka", (k, eski, app, kalemler) => BusinessRules.KasaYenile(app, k.Id));
            // An account referenced by any collection or cheque row cannot be deleted.
            d.SilOnce("kasa_banka", (k, app) =>
            {
                if (app.Db.DegerTam("SELECT COUNT(*) FROM `tahsilat` WHERE `kasa_banka_id` = ?", k.Id)
                    + app.Db.DegerTam("SELECT COUNT(*) FROM `cek_senet` WHERE `kasa_banka_id` = ?", k.Id) > 0)
                    throw new Hata("Hareketi olan hesap silinemez; pasif yapın.");
            });

            // ---------------- FİYAT DEĞİŞİMİ (toplu fiyat aktarımı kaydı) ----------------
            d.SatirRengi("fiyat_degisim", (k, app) => k.Bos("geri_alindi") ? null : "gri");

            // ---------------- PANO ----------------
            d.PanoOzel(7, app => NpArayuz.PanoFinans(app));

            // ---------------- RAPORLAR ----------------
            d.Rapor("kritik-stok", NpRaporlar.Kritik);
            d.Rapor("cari-yaslandirma", NpRaporlar.Yaslandirma);
            d.Rapor("cek-vade", NpRaporlar.CekVade);
            d.Rapor("ebelge-idis", NpRaporlar.Ebelge);

            // ---------------- E-BELGE ÇIKTILARI ----------------
            d.BelgeKosulu("sevk-irsaliyesi", (k, app) => k.Metin("durum") != "iptal");

            // ---------------- BELGELER ----------------
            d.BelgeYaz("teklif-formu", NpBelgeler.Teklif);
            // Each document key is bound to its NpBelgeler writer. Only "sevk-irsaliyesi" also has
            // a condition, which hides it for cancelled shipments.
            d.BelgeYaz("satis-belgesi", NpBelgeler.Satis);
            d.BelgeYaz("sevk-irsaliyesi", NpBelgeler.Irsaliye);
            d.BelgeYaz("cari-ekstre", NpBelgeler.Ekstre);

            // ---------------- ÖZEL SAYFALAR ----------------
            d.Sayfa("hizli-satis", HizliSatisSayfasi.Ciz);
            // Each page key is bound to its static render method.
            d.Sayfa("sevk-panosu", SevkPanosuSayfasi.Ciz);
            d.Sayfa("fiyat-aktar", FiyatAktarSayfasi.Render);
            d.Sayfa("fiyat-guncelle", FiyatGuncelleSayfasi.Render);
            d.Sayfa("raf-etiketi", RafEtiketiSayfasi.RenderLabelPage);

            // ---------------- DEMO + TEST ----------------
            d.Demo(NpDemo.Yukle);
            // The tests register on the same Davranis after every other behaviour is set.
            NpTestler.Kaydet(d);
        }

        // =====================================================================
        // EKRAN SENARYOLARI
        // =====================================================================
        public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
        {
            // Each scenario gives a page key with an "s:" prefix and an anonymous object of
            // inputs. This one uses only fixed values, so it is always yielded.
            yield return new EkranSenaryosu("sayfa-hizli-satis-sepet", "s:hizli-satis", new
            {
                sepet =
                    "8690001000000\n" +
                    "3*STK-00012\n" +
                    "STK-00008*12,5\n" +
                    "2*STK-00017@koli",
                islem = "hesapla",
                ara = "boya",
            });
            // This is an iterator, so each query runs only when the consumer reaches it. The most
            // recent accepted quote is used, and the scenario is skipped if there is none.
            Kayit teklif = app.Listele("teklif", new Kosul { ["durum"] = "kabul" }, "tarih DESC", 1).FirstOrDefault();
            if (teklif != null)
                yield return new EkranSenaryosu("sayfa-hizli-satis-teklif", "s:hizli-satis", new { v = "teklif", id = teklif.Id });
            // An array value matches either delivery status, and the "tur !=" key excludes
            // returns. The oldest such sale comes first.
            Kayit bekleyen = app.Listele("satis", new Kosul
            {
                ["teslim_durumu"] = new[] { "kismi", "sevk_bekliyor" },
                ["tur !="] = "iade",
            }, "tarih ASC", 1).FirstOrDefault();
            if (bekleyen != null)
                yield return new EkranSenaryosu("sayfa-sevk-panosu-satis", "s:sevk-panosu", new { satis = bekleyen.Id });
            // The query takes up to 50 suppliers ordered by title and counts products one supplier
            // at a time. It stops at the first supplier with more than three products, and the
            // scenario is skipped if none qualifies.
            Kayit tedarikci = app.Listele("cari", new Kosul { ["tur"] = "tedarikci" }, "unvan ASC", 50)
                .FirstOrDefault(c => app.Say("urun", new Kosul { ["tedarikci_id"] = c.Id }) > 3);
            if (tedarikci != null)
                yield return new EkranSenaryosu("sayfa-fiyat-aktar-onizleme", "s:fiyat-aktar", new
                {
                    tedarikci = tedarikci.Id,
                    liste = "1",
                    islem = "onizle",
                });
            // These last three scenarios use fixed filter values only, so they are yielded on
            // every run.
            yield return new EkranSenaryosu("sayfa-fiyat-guncelle-onizleme", "s:fiyat-guncelle", new
            {
                kategori = "boya", yontem = "yuzde", hedef = "satis", oran = "5", adim = "1", islem = "onizle",
            });
            yield return new EkranSenaryosu("sayfa-fiyat-guncelle-gecmis", "s:fiyat-guncelle", new { sekme = "gecmis" });
            yield return new EkranSenaryosu("sayfa-raf-etiketi-tumu", "s:raf-etiketi", new { mod = "tumu", kategori = "boya" });
        }
    }
}
