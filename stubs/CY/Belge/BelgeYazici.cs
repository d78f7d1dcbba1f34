// Stand-in for the CY framework's documents (CY.Belge): the document builder and a plain PDF renderer
// (A4, the standard Helvetica fonts, Turkish letters through WinAnsi with /Differences, text uncompressed).
using System.Text;
using static System.FormattableString;

namespace CY.Belge;

public sealed record Imza(string Baslik, string? Ad = null, string? AltYazi = null);
public sealed record KutuIcerigi(string Baslik, string[] Satirlar);

public static class BelgeBicim
{
    /// <summary>Escapes text for the markup: <c>**</c> toggles bold, <c>\n</c> breaks a line, <c>\</c> escapes.</summary>
    public static string Kacis(string s) => s.Replace("\\", "\\\\").Replace("*", "\\*");
}

/// <summary>Collects a document's content as blocks; each block lays itself out for a width into unbreakable parts.</summary>
public sealed class BelgeYazici
{
    // Op: T text (Y = top of line), L line to (X+W, Y+H), R stroked rect, F filled rect. Uzar: grows with its part.
    sealed record Op(char Tur, double X, double Y, double W, double H, string? Metin = null, bool Kalin = false, double Boy = 0, double Gri = 0, bool Uzar = false);
    sealed class Parca(double h) { public double H = h; public List<Op> Ops = []; public Parca? Baslik; }

    const double SayfaG = 595.28, SayfaY = 841.89, Kenar = 40, Ara = 9;
    // Helvetica and Helvetica-Bold glyph widths of ' '..'~' in 1/100 em, two digits each.
    static readonly int[] GenN = HarfGen("2828365656896719333339582833282856565656565656565656282858585856996767727267617872285067568372786778726761726794676761282828475633565650565628565622225022835656565633502856507250505033263358");
    static readonly int[] GenK = HarfGen("2833475656897224333339582833282856565656565656565656333358585861987272727267617872285672618372786778726761726794676761332833585633566156615633616128285628896161616139563361567856565039283958");
    static int[] HarfGen(string s) => Enumerable.Range(0, s.Length / 2).Select(i => int.Parse(s.AsSpan(2 * i, 2))).ToArray();

    readonly List<Func<double, List<Parca>>> bloklar = [];
    string altBilgi = "";

    internal void UstBilgi(string firma, string baslik, string? alt, string? sag, DateTime? tarih)
    {
        altBilgi = firma + " · " + baslik;
        bloklar.Add(w =>
        {
            var p = new Parca(0);
            double h = Yazi(p.Ops, BelgeBicim.Kacis(firma), 0, 0, w * 0.65, 11, true, 0.35);
            Yazi(p.Ops, CY.Veri.TextFormat.TarihBicim(tarih), w * 0.65, 0, w * 0.35, 9, false, 0.35, true);
            if (sag != null) Yazi(p.Ops, BelgeBicim.Kacis(sag), w * 0.65, 13, w * 0.35, 9, false, 0.35, true);
            h += 3 + Yazi(p.Ops, BelgeBicim.Kacis(baslik), 0, h + 3, w, 18, true);
            if (alt != null) h += Yazi(p.Ops, BelgeBicim.Kacis(alt), 0, h, w, 10, false, 0.35);
            p.Ops.Add(new('L', 0, h + 4, w, 0, Boy: 1.2, Gri: 0.2));
            p.H = h + 8;
            return [p];
        });
    }

    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag)
    {
        BelgeYazici a = new(), b = new();
        sol(a); sag(b);
        bloklar.Add(w =>
        {
            double g = (w - 12) / 2;
            Parca pa = a.Ic(g), pb = b.Ic(g), p = new(Math.Max(pa.H, pb.H));
            p.Ops.AddRange(Koy(pa, p.H, 0, 0).Concat(Koy(pb, p.H, g + 12, 0)));
            return [p];
        });
    }

    public void Kutu(string baslik, string metin) => Kutu(baslik, k => k.Paragraf(metin, 9, 0));

    public void Kutu(string baslik, Action<BelgeYazici> icerik)
    {
        var c = new BelgeYazici();
        icerik(c);
        bloklar.Add(w =>
        {
            var p = new Parca(0);
            double th = Yazi([], BelgeBicim.Kacis(baslik), 7, 4, w - 14, 8.5, true) + 6;
            p.Ops.Add(new('F', 0, 0, w, th, Gri: 0.92));
            Yazi(p.Ops, BelgeBicim.Kacis(baslik), 7, 3.5, w - 14, 8.5, true, 0.25);
            var ic = c.Ic(w - 14);
            p.Ops.AddRange(Koy(ic, ic.H, 7, th + 5));
            p.H = th + ic.H + 11;
            p.Ops.Add(new('R', 0, 0, w, p.H, Boy: 0.6, Gri: 0.55, Uzar: true));
            return [p];
        });
    }

    public void TanimTablosu(IEnumerable<(string, string)> satirlar)
    {
        var l = satirlar.ToList();
        bloklar.Add(w =>
        {
            double e = Math.Min(w * 0.4, l.Select(s => Genislik(s.Item1, 8.5)).DefaultIfEmpty(0).Max() + 8);
            var p = new Parca(0);
            foreach (var (a, b) in l)
                p.H += 2 + Math.Max(Yazi(p.Ops, a, 0, p.H + 0.5, e - 6, 8.5, false, 0.4), Yazi(p.Ops, b, e, p.H, w - e, 9));
            return [p];
        });
    }

    public void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, int[] sayisalSutunlar)
    {
        var l = satirlar.ToList();
        int n = basliklar.Count;
        const double b = 8.5, pd = 4;
        bloklar.Add(w =>
        {
            var nat = Enumerable.Range(0, n).Select(i => l.Select(r => Genislik(r[i], b))
                .Append(Genislik("**" + BelgeBicim.Kacis(basliklar[i]) + "**", b)).Max() + 2 * pd).ToArray();
            var g = Genislikler(nat, w, sayisalSutunlar);
            Parca Satir(IReadOnlyList<string> r, bool bas)
            {
                var p = new Parca(0);
                double x = 0;
                for (int i = 0; i < n; x += g[i++])
                    p.H = Math.Max(p.H, Yazi(p.Ops, bas ? BelgeBicim.Kacis(r[i]) : r[i], x + pd, pd, g[i] - 2 * pd, b, bas, bas ? 0.2 : 0, sayisalSutunlar.Contains(i)));
                p.H += 2 * pd;
                if (bas) p.Ops.Insert(0, new('F', 0, 0, w, p.H, Gri: 0.92));
                p.Ops.Add(new('L', 0, p.H, w, 0, Boy: bas ? 0.8 : 0.4, Gri: bas ? 0.3 : 0.75));
                return p;
            }
            var ust = Satir(basliklar, true);
            var ps = l.Select(r => { var p = Satir(r, false); p.Baslik = ust; return p; }).ToList();
            if (ps.Count == 0) return [ust];
            ps[0] = Birlestir([ust, ps[0]]);
            return ps;
        });
    }

    public void Toplamlar(IEnumerable<(string, string)> satirlar)
    {
        var l = satirlar.ToList();
        bloklar.Add(w =>
        {
            double g = Math.Min(w, 280), x = w - g;
            var p = new Parca(0);
            for (int i = 0; i < l.Count; i++)
            {
                bool son = i == l.Count - 1;
                double boy = son ? 10.5 : 9;
                if (son) { p.Ops.Add(new('L', x, p.H + 1, g, 0, Boy: 0.8, Gri: 0.2)); p.H += 4; }
                p.H += 2 + Math.Max(Yazi(p.Ops, l[i].Item1, x, p.H, g * 0.55, boy, son, son ? 0 : 0.3),
                    Yazi(p.Ops, l[i].Item2, x + g * 0.55, p.H, g * 0.45, boy, son, 0, true));
            }
            return [p];
        });
    }

    public void Not(string metin) => Paragraf(metin, 8.5, 0.3);

    void Paragraf(string metin, double boy, double gri) => bloklar.Add(w =>
    {
        var p = new Parca(0);
        p.H = Yazi(p.Ops, metin, 0, 0, w, boy, false, gri);
        return [p];
    });

    public void Imzalar(params string[] basliklar) => Imzalar(basliklar.Select(b => new Imza(b)).ToArray());

    public void Imzalar(params Imza[] imzalar) => bloklar.Add(w =>
    {
        var p = new Parca(0);
        int n = imzalar.Length;
        double g = (w - 30 * (n - 1)) / n, ust = 0;
        for (int i = 0; i < n; i++)
        {
            double x = i * (g + 30), h = Yazi(p.Ops, BelgeBicim.Kacis(imzalar[i].Baslik), x, 10, g, 9, true);
            if (imzalar[i].Ad != null) h += Yazi(p.Ops, BelgeBicim.Kacis(imzalar[i].Ad!), x, 10 + h, g, 9);
            ust = Math.Max(ust, h);
        }
        double y = 10 + ust + 38;
        for (int i = 0; i < n; i++)
        {
            p.Ops.Add(new('L', i * (g + 30), y, g, 0, Boy: 0.6, Gri: 0.4));
            if (imzalar[i].AltYazi != null) Yazi(p.Ops, BelgeBicim.Kacis(imzalar[i].AltYazi!), i * (g + 30), y + 3, g, 7.5, false, 0.45);
        }
        p.H = y + 14;
        return [p];
    });

    /// <summary>A row of up to three equal boxes (e.g. shelf labels), stretched to the tallest.</summary>
    public void Kutular(params KutuIcerigi[] kutular) => bloklar.Add(w =>
    {
        double g = (w - 20) / 3;
        var ps = kutular.Select(k =>
        {
            var p = new Parca(0);
            p.H = 8 + Yazi(p.Ops, BelgeBicim.Kacis(k.Baslik), 8, 8, g - 16, 10.5, true);
            foreach (var s in k.Satirlar) p.H += 2 + Yazi(p.Ops, s, 8, p.H + 2, g - 16, 9.5);
            p.H += 8;
            p.Ops.Add(new('R', 0, 0, g, p.H, Boy: 0.8, Gri: 0.4, Uzar: true));
            return p;
        }).ToList();
        var r = new Parca(ps.Max(p => p.H));
        for (int i = 0; i < ps.Count; i++) r.Ops.AddRange(Koy(ps[i], r.H, i * (g + 10), 0));
        return [r];
    });

    // ---------- layout ----------

    List<Parca> Diz(double w) => bloklar.SelectMany(b => { var ps = b(w); ps[^1].H += Ara; return ps; }).ToList();

    Parca Ic(double w)
    {
        var p = Birlestir(Diz(w));
        p.H = Math.Max(0, p.H - Ara);
        return p;
    }

    /// <summary>Stacks parts into one; only the last one's growing shapes keep growing.</summary>
    static Parca Birlestir(List<Parca> ps)
    {
        var p = new Parca(0);
        foreach (var q in ps)
        {
            p.Ops.AddRange(q.Ops.Select(o => o with { Y = o.Y + p.H, Uzar = o.Uzar && q == ps[^1] }));
            p.H += q.H;
        }
        return p;
    }

    /// <summary>The part's shapes moved by (dx, dy), its growing shapes stretched to height h.</summary>
    static IEnumerable<Op> Koy(Parca q, double h, double dx, double dy) =>
        q.Ops.Select(o => o with { X = o.X + dx, Y = o.Y + dy, H = o.Uzar ? o.H + h - q.H : o.H, Uzar = false });

    static double[] Genislikler(double[] nat, double w, int[] sayisal)
    {
        var g = (double[])nat.Clone();
        var ix = Enumerable.Range(0, g.Length).ToList();
        double top = nat.Sum();
        if (top <= w)
        {
            // The widest text column takes the spare width.
            g[ix.Where(i => !sayisal.Contains(i)).DefaultIfEmpty(g.Length - 1).MaxBy(i => nat[i])] += w - top;
            return g;
        }
        // Columns narrower than a fair share keep their width; the rest share what is left.
        double kalan = w;
        while (ix.Count > 0)
        {
            var dar = ix.Where(i => nat[i] <= kalan / ix.Count).ToList();
            if (dar.Count == 0) break;
            foreach (var i in dar) { kalan -= nat[i]; ix.Remove(i); }
        }
        double genTop = ix.Sum(i => nat[i]);
        foreach (var i in ix) g[i] = kalan * nat[i] / genTop;
        return g;
    }

    // ---------- text ----------

    static double Gen(string t, bool kalin, double boy)
    {
        double s = 0;
        foreach (var c0 in t)
        {
            char c = c0 < 127 ? c0 : c0 switch { 'ı' => 'i', '…' or '—' => 'W', _ => c0.ToString().Normalize(NormalizationForm.FormD)[0] };
            s += c is >= ' ' and < '\x7f' ? (kalin ? GenK : GenN)[c - 32] : 56;
        }
        return s * boy / 100;
    }

    static double Genislik(string m, double boy) => Sar(m, 1e9, boy, false).Max(s => s.Sum(r => Gen(r.Metin, r.Kalin, boy)));

    /// <summary>Breaks markup into lines of (text, bold) runs that fit the width.</summary>
    static List<List<(string Metin, bool Kalin)>> Sar(string m, double gen, double boy, bool kalin)
    {
        m = m.Replace("₺", "TL").Replace('−', '-').Replace('\u00a0', ' ');
        var satirlar = new List<List<(string Metin, bool Kalin)>> { new() };
        var sb = new StringBuilder();
        double x = 0;
        bool bosluk = false;
        void Koy()
        {
            if (sb.Length == 0) return;
            string t = sb.ToString();
            sb.Clear();
            double bw = bosluk && x > 0 ? Gen(" ", kalin, boy) : 0;
            bosluk = false;
            if (x > 0 && x + bw + Gen(t, kalin, boy) > gen + 0.01) { satirlar.Add([]); x = bw = 0; }
            while (x == 0 && t.Length > 1 && Gen(t, kalin, boy) > gen + 0.01)
            {
                int n = t.Length - 1;
                while (n > 1 && Gen(t[..n], kalin, boy) > gen) n--;
                satirlar[^1].Add((t[..n], kalin));
                satirlar.Add([]);
                t = t[n..];
            }
            var s = satirlar[^1];
            t = (bw > 0 ? " " : "") + t;
            if (s.Count > 0 && s[^1].Kalin == kalin) s[^1] = (s[^1].Metin + t, kalin); else s.Add((t, kalin));
            x += Gen(t, kalin, boy);
        }
        for (int i = 0; i < m.Length; i++)
        {
            char c = m[i];
            if (c == '\\' && i + 1 < m.Length) sb.Append(m[++i]);
            else if (c == '*' && i + 1 < m.Length && m[i + 1] == '*') { Koy(); kalin = !kalin; i++; }
            else if (c == '\n') { Koy(); satirlar.Add([]); x = 0; bosluk = false; }
            else if (c == ' ') { Koy(); bosluk = true; }
            else sb.Append(c);
        }
        Koy();
        return satirlar;
    }

    /// <summary>Writes wrapped markup at (x, y) within width gen, left or right aligned; returns the height used.</summary>
    static double Yazi(List<Op> ops, string m, double x, double y, double gen, double boy, bool kalin = false, double gri = 0, bool sag = false)
    {
        var satirlar = Sar(m, gen, boy, kalin);
        foreach (var s in satirlar)
        {
            double dx = sag ? gen - s.Sum(r => Gen(r.Metin, r.Kalin, boy)) : 0;
            foreach (var (t, k) in s) { ops.Add(new('T', x + dx, y, 0, 0, t, k, boy, gri)); dx += Gen(t, k, boy); }
            y += boy * 1.3;
        }
        return satirlar.Count * boy * 1.3;
    }

    // ---------- PDF ----------

    public byte[] PdfBaytlari()
    {
        var sayfalar = new List<List<Op>> { new() };
        double y = Kenar, alt = SayfaY - Kenar - 16;
        void Yerlestir(Parca q) { sayfalar[^1].AddRange(Koy(q, q.H, Kenar, y)); y += q.H; }
        foreach (var p in Diz(SayfaG - 2 * Kenar))
        {
            if (y + p.H > alt + Ara && y > Kenar)
            {
                sayfalar.Add([]);
                y = Kenar;
                if (p.Baslik != null) Yerlestir(p.Baslik);
            }
            Yerlestir(p);
        }
        var nes = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Count {sayfalar.Count} /Kids [{string.Join(" ", sayfalar.Select((_, i) => $"{6 + 2 * i} 0 R"))}] >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding 5 0 R >>",
            "<< /Type /Encoding /BaseEncoding /WinAnsiEncoding /Differences [208 /Gbreve 221 /Idotaccent 222 /Scedilla 240 /gbreve 253 /dotlessi 254 /scedilla] >>",
        };
        for (int i = 0; i < sayfalar.Count; i++)
        {
            var ops = sayfalar[i];
            Yazi(ops, BelgeBicim.Kacis(altBilgi), Kenar, SayfaY - Kenar, SayfaG - 2 * Kenar, 7.5, false, 0.5);
            Yazi(ops, $"Sayfa {i + 1} / {sayfalar.Count}", Kenar, SayfaY - Kenar, SayfaG - 2 * Kenar, 7.5, false, 0.5, true);
            var c = string.Concat(ops.Select(Icerik));
            nes.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595.28 841.89] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {nes.Count + 2} 0 R >>");
            nes.Add($"<< /Length {c.Length} >>\nstream\n{c}endstream");
        }
        var sb = new StringBuilder("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
        var yer = new List<int>();
        for (int i = 0; i < nes.Count; i++) { yer.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{nes[i]}\nendobj\n"); }
        int xref = sb.Length;
        sb.Append($"xref\n0 {nes.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in yer) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {nes.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(sb.ToString());
    }

    static string Icerik(Op o)
    {
        double y = SayfaY - o.Y;
        return o.Tur switch
        {
            'T' => Invariant($"BT /F{(o.Kalin ? 2 : 1)} {o.Boy:0.##} Tf {o.Gri:0.##} g {o.X:0.##} {y - o.Boy * 0.95:0.##} Td ({Kodla(o.Metin!)}) Tj ET\n"),
            'L' => Invariant($"{o.Gri:0.##} G {o.Boy:0.##} w {o.X:0.##} {y:0.##} m {o.X + o.W:0.##} {y - o.H:0.##} l S\n"),
            'R' => Invariant($"{o.Gri:0.##} G {o.Boy:0.##} w {o.X:0.##} {y - o.H:0.##} {o.W:0.##} {o.H:0.##} re S\n"),
            _ => Invariant($"{o.Gri:0.##} g {o.X:0.##} {y - o.H:0.##} {o.W:0.##} {o.H:0.##} re f\n"),
        };
    }

    /// <summary>Text as the encoding's bytes (one char each), escaped for a PDF string.</summary>
    static string Kodla(string s) => string.Concat(s.Select(c => c switch
    {
        '(' or ')' or '\\' => "\\" + c,
        'Ğ' => "\xd0", 'İ' => "\xdd", 'Ş' => "\xde", 'ğ' => "\xf0", 'ı' => "\xfd", 'ş' => "\xfe",
        '…' => "\x85", '•' => "\x95", '–' => "\x96", '—' => "\x97", '‘' => "\x91", '’' => "\x92", '“' => "\x93", '”' => "\x94", '€' => "\x80",
        _ => c < 0x7f || c is >= '\xa0' and <= '\xff' and not ('\xd0' or '\xdd' or '\xde' or '\xf0' or '\xfd' or '\xfe') ? c.ToString() : "?",
    }));
}
