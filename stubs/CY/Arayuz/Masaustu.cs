// Stand-in for the CY framework's interface (CY.Arayuz): the plain WPF desktop host — first-run window,
// sign-in, and a main window with a menu, list, record, edit, page and report views.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Veri;
using static CY.Arayuz.UiBuilder;

namespace CY.Arayuz;

public static class Masaustu
{
    /// <summary>Runs the desktop program on an STA thread; returns the exit code.</summary>
    public static int Calistir(ArayuzSektoru sektor, string veriYolu)
    {
        int sonuc = 0;
        var t = new Thread(() => sonuc = Kabuk.Calistir(sektor, veriYolu));
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        return sonuc;
    }
}

/// <summary>The main window and its views. One view is open at a time; Geri goes back.</summary>
static class Kabuk
{
    internal static Uygulama App = null!;
    static ContentControl icerik = null!;
    static TextBlock baslikYazi = null!, altYazi = null!;
    static Yigin aksiyonlar = null!;
    sealed record Gorunum(string? Tablo, string Baslik, Func<object> Ciz);
    static Gorunum? simdiki;
    static readonly Stack<Gorunum> gecmis = new();

    internal static int Calistir(ArayuzSektoru sektor, string veriYolu)
    {
        var wpf = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        wpf.DispatcherUnhandledException += (_, e) =>
        {
            MessageBox.Show(e.Exception.Message, sektor.Marka.Ad, MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        };
        App = new Uygulama(sektor, veriYolu);
        App.Degisti += Duyur;
        UiBuilder.AnaRenk = sektor.Marka.Renk;
        CY.Belge.DisaAktar.Ac = Ileti.Baglanti;
        if (App.IlkCalisma && IlkCalisma(sektor) != true) return 0;
        if (GirisPenceresi(sektor) != true) return 0;
        wpf.ShutdownMode = ShutdownMode.OnMainWindowClose;
        return wpf.Run(AnaPencere(sektor));
    }

    static Window Pencere(string baslik, UIElement govde) => new()
    {
        Title = baslik, Width = 560, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterScreen,
        ResizeMode = ResizeMode.NoResize, Content = govde,
    };

    static UIElement MarkaBasligi(Marka m)
    {
        var ad = Yazi(m.Ad, false, 24, true, true);
        var slogan = Yazi(m.Slogan, false, 13, false, true);
        ad.Foreground = slogan.Foreground = System.Windows.Media.Brushes.White;
        return new Border { Background = Renk(m.Renk), Padding = new Thickness(24, 18, 24, 18), Child = Dikey(4, ad, slogan) };
    }

    static UIElement Etiketli(string etiket, UIElement girdi) => Dikey(3, Yazi(etiket, true, 12, false, false), girdi);

    /// <summary>First run: the company and the first manager, or the demo data and then the manager.</summary>
    static bool? IlkCalisma(ArayuzSektoru s)
    {
        var m = s.Marka;
        var firma = Metin(s.FirmaEtiketi, null, s.FirmaOrnegi);
        var ad = Metin("Yöneticinin adı soyadı");
        var eposta = Metin("E-posta");
        var sifre = new PasswordBox { Padding = new Thickness(4, 3, 4, 3) };
        Window w = null!;
        void Bitir(bool demo)
        {
            if (ad.Deger.Trim() == "" || eposta.Deger.Trim() == "" || sifre.Password == "" || (!demo && firma.Deger.Trim() == ""))
            {
                MessageBox.Show((demo ? "" : s.FirmaEtiketi + ", ") + "yöneticinin adı, e-postası ve şifresi gerekli.", m.Ad);
                return;
            }
            if (!KayitIslemleri.Dene(App, () =>
            {
                App.KullaniciOlustur(ad.Deger.Trim(), eposta.Deger.Trim(), sifre.Password, "yonetici");
                App.GirisYap(eposta.Deger, sifre.Password);
                if (demo) App.DemoYukle();
                if (firma.Deger.Trim() != "") App.AyarYaz("firma_adi", firma.Deger.Trim());
            })) return;
            w.DialogResult = true;
        }
        var maddeler = Dikey(4, m.GirisMaddeleri.Select(x => (UIElement)Yazi("•  " + x[(x.IndexOf('|') + 1)..], false, 13, false, true)).ToArray());
        var govde = Dikey(12, Yazi(s.GirisBasligi, false, 15, true, true), maddeler, Ayrac(4, 0), firma, Ipucu(s.FirmaOrnegi),
            ad, eposta, Etiketli("Şifre", sifre),
            Yatay(8, Buton("Başla", "ana", null, () => Bitir(false)), Buton("Demo verisiyle başla", "ikincil", null, () => Bitir(true))),
            Ipucu("Demo, örnek kayıtlar ve kullanıcılar yükler (şifreleri Demo1234); yukarıdaki yönetici de oluşturulur."));
        govde.Margin = new Thickness(24, 18, 24, 24);
        w = Pencere(m.Ad + " — ilk kurulum", Dikey(0, MarkaBasligi(m), govde));
        return w.ShowDialog();
    }

    static bool? GirisPenceresi(ArayuzSektoru s)
    {
        var eposta = Metin("E-posta");
        var sifre = new PasswordBox { Padding = new Thickness(4, 3, 4, 3) };
        var hata = Yazi("", false, 12, false, true);
        hata.Foreground = Renk("kirmizi");
        Window w = null!;
        var giris = Buton("Giriş yap", "ana", null, () =>
        {
            if (App.GirisYap(eposta.Deger, sifre.Password)) w.DialogResult = true;
            else hata.Text = "E-posta ya da şifre yanlış.";
        });
        giris.IsDefault = true;
        var govde = Dikey(12, eposta, Etiketli("Şifre", sifre), hata, giris);
        govde.Margin = new Thickness(24, 18, 24, 24);
        w = Pencere(s.Marka.Ad + " — giriş", Dikey(0, MarkaBasligi(s.Marka), govde));
        w.Loaded += (_, _) => eposta.Odaklan();
        return w.ShowDialog();
    }

    static Window AnaPencere(ArayuzSektoru s)
    {
        var menu = new StackPanel { Margin = new Thickness(8) };
        void Grup(string baslik) => menu.Children.Add(new TextBlock { Text = baslik, FontWeight = FontWeights.SemiBold, Foreground = Renk("gri"), Margin = new Thickness(8, 14, 0, 4) });
        void Oge(string baslik, Action ac)
        {
            var b = new Button { Content = baslik, HorizontalContentAlignment = HorizontalAlignment.Left, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(8, 4, 8, 4) };
            b.Click += (_, _) => ac();
            menu.Children.Add(b);
        }
        Oge("Pano", Pano);
        Grup("Kayıtlar");
        foreach (var v in App.Sema.Tablolar.Values.Where(v => v.Ust == null)) Oge(v.Baslik, () => Gezgin.Liste(v.Ad));
        Grup("Sayfalar");
        foreach (var (k, baslik) in App.Sema.Sayfalar) if (App.Davranis.Sayfalar.ContainsKey(k)) Oge(baslik, () => Gezgin.Sayfa(k));
        Grup("Raporlar");
        foreach (var (k, baslik) in App.Sema.Raporlar) if (App.Davranis.Raporlar.ContainsKey(k)) Oge(baslik, () => Gezgin.Rapor(k));
        Grup("Ekran senaryoları");
        foreach (var e in s.EkranSenaryolari(App))
            Oge(e.Ad, () =>
            {
                string hedef = e.Hedef[2..];
                if (e.Hedef.StartsWith("s:")) Gezgin.Sayfa(hedef, e.Parametreler);
                else if (e.Hedef.StartsWith("r:")) Gezgin.Rapor(hedef);
                else Gezgin.Liste(hedef, e.Parametreler);
            });

        icerik = new ContentControl { Margin = new Thickness(20, 8, 20, 20) };
        baslikYazi = new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold };
        altYazi = Yazi("", true, 12.5, false, true);
        aksiyonlar = Yatay(8);
        var bildirim = new Border { Margin = new Thickness(20, 0, 20, 8), Visibility = Visibility.Collapsed, Cursor = Cursors.Hand, ToolTip = "Kapatmak için tıklayın" };
        bildirim.MouseLeftButtonUp += (_, _) => bildirim.Visibility = Visibility.Collapsed;
        App.Bildirim += (tur, mesaj) => { bildirim.Child = Uyari(mesaj, tur); bildirim.Visibility = Visibility.Visible; };
        var ust = new DockPanel { Margin = new Thickness(20, 14, 20, 8) };
        var geri = Buton("←", "hayalet", null, Geri);
        geri.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(geri, Dock.Left);
        DockPanel.SetDock(aksiyonlar, Dock.Right);
        aksiyonlar.VerticalAlignment = VerticalAlignment.Center;
        ust.Children.Add(geri);
        ust.Children.Add(aksiyonlar);
        ust.Children.Add(Dikey(2, baslikYazi, altYazi));
        var sag = new DockPanel();
        DockPanel.SetDock(ust, Dock.Top);
        DockPanel.SetDock(bildirim, Dock.Top);
        sag.Children.Add(ust);
        sag.Children.Add(bildirim);
        sag.Children.Add(new ScrollViewer { Content = icerik, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        var sol = new ScrollViewer { Content = menu, Width = 250, Background = Renk("gri", true) };
        var kok = new DockPanel();
        DockPanel.SetDock(sol, Dock.Left);
        kok.Children.Add(sol);
        kok.Children.Add(sag);
        Pano();
        return new Window
        {
            Title = s.Marka.Ad + " " + s.Marka.Surum + " — " + (App.Ayar("firma_adi") ?? "") + " — " + App.Kimlik.Ad,
            Width = 1360, Height = 860, Content = kok, Background = Renk("#f9fafb"),
        };
    }

    // ---------------- navigation ----------------

    internal static void Git(string? tablo, string baslik, Func<object> ciz)
    {
        if (simdiki != null) gecmis.Push(simdiki);
        simdiki = new(tablo, baslik, ciz);
        Yenile();
    }

    static void Geri()
    {
        if (gecmis.Count == 0) return;
        simdiki = gecmis.Pop();
        Yenile();
    }

    /// <summary>Redraws the open view; a SayfaIcerigi also sets the title, subtitle and header buttons.</summary>
    internal static void Yenile()
    {
        if (simdiki == null) return;
        object sonuc;
        try { sonuc = simdiki.Ciz(); }
        catch (Exception e) { sonuc = Uyari(e.Message, "hata"); }
        var s = sonuc as SayfaIcerigi;
        baslikYazi.Text = s?.Baslik ?? simdiki.Baslik;
        altYazi.Text = s?.AltBaslik ?? "";
        altYazi.Visibility = altYazi.Text == "" ? Visibility.Collapsed : Visibility.Visible;
        aksiyonlar.Children.Clear();
        foreach (var a in s?.Aksiyonlar ?? []) aksiyonlar.Children.Add(a);
        icerik.Content = s?.Icerik ?? sonuc;
    }

    internal static void Duyur(string tablo)
    {
        if (simdiki?.Tablo == tablo) Yenile();
    }

    // ---------------- views ----------------

    static void Pano() => Git(null, "Pano", () =>
        App.Davranis.Panolar.Count == 0 ? Bos("Pano boş.")
            : Dikey(16, App.Davranis.Panolar.Values.Select(f => (UIElement)Kart((UIElement)f(App))).ToArray()));

    /// <summary>A stored value as text: choice labels, link names, dates, numbers.</summary>
    static string Yaz(string tablo, AlanTanim a, object? d) => d is null or "" ? "" : a.Tur switch
    {
        "secim" => App.Goster(tablo, a.Ad, d),
        "baglanti" => App.GorunumAdi(a.Tablo!, Cevir.Tam(d)),
        "bayrak" => Cevir.Tam(d) != 0 ? "Evet" : "Hayır",
        "tarih" => TextFormat.TarihBicim(d),
        "zaman" => TextFormat.TarihSaatBicim(d),
        "sayi" => TextFormat.SayiKisa(d, 3),
        _ => Cevir.Metin(d) ?? "",
    };

    static List<AlanTanim> KalemAlanlari(string tablo, VarlikTanim kalem) =>
        kalem.Alanlar.Where(a => a.Ad != tablo + "_id" && a.Numara == null).ToList();

    /// <summary>The table's records (ListeKosul, search over its text columns, filter), its Sanal columns and row colours.</summary>
    internal static object ListeCiz(string tablo, Dictionary<string, string?> p)
    {
        var vt = App.Varlik(tablo);
        var k = App.Davranis.ListeKosullari.TryGetValue(tablo, out var lk) ? lk(App) ?? new Kosul() : new Kosul();
        foreach (var (a, d) in p) if (a != "ara") k[a] = d;
        if (p.GetValueOrDefault("ara") is { Length: > 0 } ara)
            k.Ham(string.Join(" OR ", vt.Alanlar.Where(a => a.Tur == "metin" || a.Ad == vt.Gorunum)
                .Select(a => "`" + a.Ad + "` LIKE '%" + ara.Replace("'", "''") + "%'")));
        var kayitlar = App.Listele(tablo, k, "`id` DESC", 300);
        var alanlar = vt.Alanlar.Take(7).ToList();
        var sanallar = App.Davranis.Sanallar.Where(x => x.Key.StartsWith(tablo + ".")).ToList();
        var sutunlar = alanlar.Select(a => new TabloSutunu(a.Etiket, a.Tur is "sayi" or "tam"))
            .Concat(sanallar.Select(x => new TabloSutunu(char.ToUpper(x.Key[tablo.Length + 1]) + x.Key[(tablo.Length + 2)..].Replace('_', ' '))));
        var satirlar = kayitlar.Select(r => alanlar.Select(a => (object?)Yaz(tablo, a, r[a.Ad])).Concat(sanallar.Select(x => (object?)Cevir.Metin(x.Value(r, App)))));
        Func<int, string?>? renk = App.Davranis.SatirRenkleri.TryGetValue(tablo, out var rf) ? i => rf(kayitlar[i], App) : null;

        var arama = Metin(null, p.GetValueOrDefault("ara"), "Ara");
        arama.Width = 300;
        void Ara() { p["ara"] = arama.Deger; Yenile(); }
        arama.Kutu.KeyDown += (_, e) => { if (e.Key == Key.Enter) Ara(); };
        var govde = Dikey(12, Yatay(8, arama, Buton("Ara", "ikincil", null, Ara)),
            Kart(new TabloGorunumu(sutunlar, satirlar, null, i => Gezgin.Ac(tablo, kayitlar[i].Id), "Kayıt yok.", true, renk)));
        var s = new SayfaIcerigi(govde, vt.Baslik) { AltBaslik = kayitlar.Count + " kayıt" + (kayitlar.Count == 300 ? " (son 300)" : "") };
        if (App.Kimlik.Izin(tablo, "yaz")) s.Aksiyonlar.Add(Buton("Yeni kayıt", "ana", null, () => Git(null, "Yeni · " + vt.Baslik, () => FormCiz(tablo, null))));
        return s;
    }

    /// <summary>The record's fields, items and DetayEk; actions, documents, edit and delete in the header.</summary>
    internal static object KayitCiz(string tablo, long id)
    {
        var vt = App.Varlik(tablo);
        var k = App.Bul(tablo, id);
        if (k == null) return Bos("Kayıt bulunamadı.");
        var govde = Dikey(16, Kart(Tablo(["Alan", new("Değer", false, "2*")], vt.Alanlar.Select(a => new object?[] { a.Etiket, Yaz(tablo, a, k[a.Ad]) }).ToList())));
        if (vt.Kalem != null)
        {
            var kv = App.Varlik(vt.Kalem);
            var ka = KalemAlanlari(tablo, kv);
            govde.Children.Add(Kart(Tablo(ka.Select(a => new TabloSutunu(a.Etiket, a.Tur is "sayi" or "tam")),
                App.Kalemler(tablo, id).Select(r => ka.Select(a => (object?)Yaz(kv.Ad, a, r[a.Ad]))), null, null, "Kalem yok."), kv.Baslik));
        }
        if (App.Davranis.DetayEkleri.TryGetValue(tablo, out var ek) && ek(k, App) is UIElement e) govde.Children.Add(Kart(e));

        var s = new SayfaIcerigi(govde, vt.Baslik + " · " + App.GorunumAdi(tablo, id));
        for (int i = 0; i < vt.Islemler.Count; i++)
        {
            var islem = vt.Islemler[i];
            if (!App.Davranis.IslemKosullari.TryGetValue(tablo + "." + i, out var ik) || ik(k, App))
                s.Aksiyonlar.Add(Buton(islem.Ad, "ikincil", null, () => Gezgin.Sayfa(islem.Sayfa, new { v = islem.V, id })));
        }
        foreach (var (belge, baslik) in vt.Belgeler)
            if (!App.Davranis.BelgeKosullari.TryGetValue(belge, out var bk) || bk(k, App))
                s.Aksiyonlar.Add(Buton(baslik, "ikincil", "yazdir", () => Gezgin.Yazdir(tablo, id, belge)));
        if (App.Kimlik.Izin(tablo, "yaz"))
            s.Aksiyonlar.Add(Buton("Düzenle", "ana", null, () => Git(null, "Düzenle · " + vt.Baslik, () => FormCiz(tablo, id))));
        if (App.Kimlik.Izin(tablo, "sil"))
            s.Aksiyonlar.Add(Buton("Sil", "tehlike", null, () =>
            {
                if (Ileti.Sor("Bu kayıt silinsin mi?", vt.Baslik, "Sil") && KayitIslemleri.Dene(App, () => App.Sil(tablo, id))) Gezgin.Liste(tablo);
            }));
        return s;
    }

    /// <summary>A plain edit form: one AlanGirdisi per column (not id, not number fields), rows of inputs for the items.</summary>
    static object FormCiz(string tablo, long? id)
    {
        var vt = App.Varlik(tablo);
        var k = id is { } kayitId ? App.Bul(tablo, kayitId) : null;
        object? Ilk(AlanTanim a) => App.Davranis.Varsayilanlar.TryGetValue(tablo + "." + a.Ad, out var f) ? f(App) : a.Varsayilan;
        var girdiler = vt.Alanlar.Where(a => a.Numara == null).Select(a => (Alan: a, Kontrol: AlanGirdisi(App, a, k != null ? k[a.Ad] : Ilk(a)))).ToList();
        var govde = Dikey(16, Kart(Form(girdiler.Select(g => (g.Kontrol.Girdi, AlanGenisligi.yarim)).ToArray())));

        var satirlar = new List<(long? Id, Border Satir, List<(AlanTanim Alan, AlanKontrolu Kontrol)> Girdiler)>();
        if (vt.Kalem != null)
        {
            var ka = KalemAlanlari(tablo, App.Varlik(vt.Kalem));
            var tablo2 = new TabloGorunumu(ka.Select(a => new TabloSutunu(a.Etiket)).Append(new TabloSutunu("", false, "44")), [], null, null, null, true);
            void SatirEkle(Kayit? r)
            {
                var g = ka.Select(a => (a, Girdi(App, a, r?[a.Ad], null))).ToList();
                Border satir = null!;
                var sil = Buton("×", "hayalet", null, () => satir.Visibility = Visibility.Collapsed);
                satir = tablo2.SatirEkle(g.Select(y => (object?)y.Item2.Girdi).Append(sil), false);
                satirlar.Add((r?.Id, satir, g));
            }
            var kalemler = id is { } kid ? App.Kalemler(tablo, kid) : new List<Kayit>();
            foreach (var r in kalemler) SatirEkle(r);
            if (kalemler.Count == 0) SatirEkle(null);
            var ekle = Buton("+ Satır", "ikincil", null, () => SatirEkle(null));
            ekle.Margin = new Thickness(14, 10, 14, 12);
            govde.Children.Add(Kart(Dikey(0, tablo2, ekle), App.Varlik(vt.Kalem).Baslik));
        }

        var s = new SayfaIcerigi(govde);
        s.Aksiyonlar.Add(Buton("Kaydet", "ana", null, () =>
        {
            // New: every filled field; update: only the changed ones (stored values computed elsewhere stay as they are).
            var veri = new Kayit();
            foreach (var (a, g) in girdiler)
                if (k == null ? g.Deger is not (null or "") : Cevir.Metin(g.Deger) != Cevir.Metin(k[a.Ad])) veri[a.Ad] = g.Deger;
            var kalemler = vt.Kalem == null ? null : satirlar.Where(x => x.Satir.Visibility == Visibility.Visible).Select(x =>
            {
                var r = new Kayit();
                if (x.Id is { } kid) r["id"] = kid;
                foreach (var (a, g) in x.Girdiler) r[a.Ad] = g.Deger;
                return r;
            }).Where(r => r.Any(d => d.Key != "id" && d.Value is not (null or "" or 0L))).ToList();
            long yeni = 0;
            if (!KayitIslemleri.Dene(App, () => yeni = App.Kaydet(tablo, veri, id, kalemler))) return;
            KayitIslemleri.Duyur(tablo);
            Gezgin.Ac(tablo, yeni);
        }));
        s.Aksiyonlar.Add(Buton("Vazgeç", "hayalet", null, Geri));
        return s;
    }
}
