/*
 * Renders a BelgeYazici into a PDF file with MigraDocCore. Yaz sets up one A4 section, writes the
 * header and hands each top-level block to Bas. Bas switches on the block type and writes into a
 * Hedef. At top level the target can add tables, so lists, tables, signatures and columns become
 * tables; inside a two-column cell there is no table factory, and they fall back to paragraphs.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;

namespace CY.Belge;

/// <summary>BelgeYazici bloklarını MigraDocCore ile PDF'e basar.</summary>
internal static class PdfBasici
{
    /// <summary>
    /// The font must be installed for rendering: Arial on Windows, DejaVu Sans elsewhere.
    /// </summary>
    static readonly string Yazitipi = OperatingSystem.IsWindows() ? "Arial" : "DejaVu Sans";
    static readonly Color Cizgi = new(0xFF, 0xB0, 0xB8, 0xB4), Golge = new(0xFF, 0xEE, 0xF2, 0xEF);

    public static void Yaz(BelgeYazici b, string yol)
    {
        var belge = new Document();
        // The Normal style gives every paragraph 9 pt text and 3 pt spacing unless a block
        // overrides it.
        var stil = belge.Styles[StyleNames.Normal]!;
        stil.Font.Name = Yazitipi; stil.Font.Size = 9;
        stil.ParagraphFormat.SpaceAfter = Unit.FromPoint(3);
        var bolum = belge.AddSection();
        bolum.PageSetup = belge.DefaultPageSetup.Clone();
        bolum.PageSetup.PageFormat = PageFormat.A4;
        bolum.PageSetup.LeftMargin = bolum.PageSetup.RightMargin = Unit.FromCentimeter(1.8);
        bolum.PageSetup.TopMargin = bolum.PageSetup.BottomMargin = Unit.FromCentimeter(1.5);
        if (b.Firma.Length > 0) Yazi(bolum.AddParagraph(), b.Firma, 11, true);
        var baslik = bolum.AddParagraph();
        Yazi(baslik, b.Baslik, 14, true);
        baslik.AddTab(); baslik.AddFormattedText(b.Tarih.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture));
        // 17.4 cm is the A4 width of 21 cm minus two 1.8 cm margins, so the date sits at the right
        // margin; the table widths below add up to the same figure.
        baslik.Format.TabStops.AddTabStop(Unit.FromCentimeter(17.4), TabAlignment.Right);
        if (!string.IsNullOrEmpty(b.AltBaslik)) Yazi(bolum.AddParagraph(), b.AltBaslik, 10, false);
        baslik.Format.SpaceAfter = Unit.FromPoint(8);
        foreach (var blok in b.Bloklar) Bas(bolum, blok);
        // The true argument asks the renderer for Unicode text, so Turkish letters are embedded.
        var basici = new PdfDocumentRenderer(true) { Document = belge };
        basici.RenderDocument();
        basici.PdfDocument.Save(yol);
    }

    static void Yazi(Paragraph p, string metin, double boyut, bool kalin)
    {
        p.Format.Font.Size = boyut; p.Format.Font.Bold = kalin;
        Isaretli(p, metin);
    }

    /// <summary>**kalın**, \n satır sonu, \* ve \\ kaçış.</summary>
    internal static void Isaretli(Paragraph p, string metin)
    {
        var kalin = false; var parca = new System.Text.StringBuilder();
        // Bosalt writes the buffered characters as one run with the current bold state; it runs
        // before every toggle and line break, so no run mixes styles.
        void Bosalt() { if (parca.Length == 0) return; var f = p.AddFormattedText(parca.ToString()); if (kalin) f.Bold = true; parca.Clear(); }
        // Example: "a **b** c" gives the runs "a " plain, "b" bold and " c" plain; an unclosed **
        // leaves only the rest of this paragraph bold, since the state is local.
        for (var i = 0; i < metin.Length; i++)
        {
            var c = metin[i];
            // A backslash escapes only * and another backslash; before any other character it is
            // kept as written.
            if (c == '\\' && i + 1 < metin.Length && metin[i + 1] is '*' or '\\') { parca.Append(metin[++i]); continue; }
            if (c == '*' && i + 1 < metin.Length && metin[i + 1] == '*') { Bosalt(); kalin = !kalin; i++; continue; }
            if (c == '\n') { Bosalt(); p.AddLineBreak(); continue; }
            if (c != '\r') parca.Append(c);
        }
        Bosalt();
    }

    /// <summary>Basılacak yer: bölüm (tablo eklenebilir) ya da iki sütunlu düzenin hücresi (tablo yok, tablolar satır satır yazılır).</summary>
    sealed record Hedef(Func<Paragraph> Paragraf, Func<Table>? Tablo);

    static void Bas(Section s, BelgeYazici.Blok blok) => Bas(new Hedef(s.AddParagraph, s.AddTable), blok);

    static Table Cizgili(Table t) { t.Borders.Color = Cizgi; t.Borders.Width = 0.5; return t; }

    static void Bas(Hedef h, BelgeYazici.Blok blok)
    {
        switch (blok)
        {
            case BelgeYazici.KutuBlok k:
                var bas = h.Paragraf();
                Yazi(bas, k.Baslik, 10, true);
                bas.Format.Shading.Color = Golge;
                bas.Format.SpaceBefore = Unit.FromPoint(6);
                if (k.Metin is not null) Isaretli(h.Paragraf(), k.Metin);
                // Nested blocks go to the same target as the box heading, so a box draws no frame
                // around its content.
                foreach (var ic in k.Icerik?.Bloklar ?? []) Bas(h, ic);
                break;
            case BelgeYazici.IkiSutunBlok ik when h.Tablo is { } tablo:
                var t = tablo();
                // Two 8.7 cm columns fill the 17.4 cm text width; each side's blocks are printed
                // into its cell with no table factory.
                t.AddColumn(Unit.FromCentimeter(8.7)); t.AddColumn(Unit.FromCentimeter(8.7));
                var r = t.AddRow();
                foreach (var (hucre, taraf) in new[] { (r.Cells[0], ik.Sol), (r.Cells[1], ik.Sag) })
                    foreach (var ic in taraf.Bloklar) Bas(new Hedef(hucre.AddParagraph, null), ic);
                break;
            case BelgeYazici.IkiSutunBlok ik:
                foreach (var ic in ik.Sol.Bloklar.Concat(ik.Sag.Bloklar)) Bas(h, ic);
                break;
            case BelgeYazici.TanimBlok tb when h.Tablo is { } tablo:
                var tt = Cizgili(tablo());
                tt.AddColumn(Unit.FromCentimeter(5)); tt.AddColumn(Unit.FromCentimeter(12.4));
                foreach (var (e, d) in tb.Satirlar)
                {
                    var rr = tt.AddRow();
                    rr.Cells[0].Shading.Color = Golge;
                    Isaretli(rr.Cells[0].AddParagraph(), e); Isaretli(rr.Cells[1].AddParagraph(), d);
                }
                break;
            case BelgeYazici.TanimBlok tb:
                foreach (var (e, d) in tb.Satirlar) Isaretli(h.Paragraf(), e + ": " + d);
                break;
            case BelgeYazici.TabloBlok tab when h.Tablo is { } tablo:
                var tb2 = Cizgili(tablo());
                // Columns share the width equally, so 4 headers give 4.35 cm each; Math.Max keeps
                // an empty header list from dividing by zero.
                var genislik = 17.4 / Math.Max(1, tab.Basliklar.Count);
                foreach (var _ in tab.Basliklar) tb2.AddColumn(Unit.FromCentimeter(genislik));
                // HeadingFormat makes MigraDoc repeat this row at the top of each page the table
                // spans.
                var ust = tb2.AddRow(); ust.HeadingFormat = true; ust.Shading.Color = Golge; ust.Format.Font.Bold = true;
                for (var i = 0; i < tab.Basliklar.Count; i++) Isaretli(ust.Cells[i].AddParagraph(), tab.Basliklar[i]);
                foreach (var satir in tab.Satirlar)
                {
                    var sr = tb2.AddRow();
                    if (tab.Yukseklik is { } y) { sr.Height = Unit.FromPoint(y); sr.HeightRule = RowHeightRule.AtLeast; }
                    // Cells beyond the header count are ignored, and short rows leave the
                    // remaining cells empty; a null cell prints as empty text.
                    for (var i = 0; i < tab.Basliklar.Count && i < satir.Count; i++)
                    {
                        var p = sr.Cells[i].AddParagraph();
                        if (tab.SagaYasli.Contains(i)) p.Format.Alignment = ParagraphAlignment.Right;
                        Isaretli(p, satir[i] ?? string.Empty);
                    }
                }
                // An empty paragraph after the table separates it from the next block.
                h.Paragraf();
                break;
            case BelgeYazici.TabloBlok tab:
                foreach (var satir in tab.Satirlar) Isaretli(h.Paragraf(), string.Join(" · ", satir.Select(x => x ?? string.Empty)));
                break;
            case BelgeYazici.ImzaBlok ib when h.Tablo is { } tablo:
                var it = tablo();
                it.TopPadding = Unit.FromPoint(18);
                foreach (var _ in ib.Imzalar) it.AddColumn(Unit.FromCentimeter(17.4 / Math.Max(1, ib.Imzalar.Count)));
                var ir = it.AddRow();
                for (var i = 0; i < ib.Imzalar.Count; i++) ImzaYaz(ir.Cells[i].AddParagraph, ib.Imzalar[i]);
                break;
            case BelgeYazici.ImzaBlok ib:
                foreach (var imza in ib.Imzalar) ImzaYaz(h.Paragraf, imza);
                break;
            case BelgeYazici.ParagrafBlok pb: Isaretli(h.Paragraf(), pb.Metin); break;
            case BelgeYazici.NotBlok nb:
                var np = h.Paragraf();
                np.Format.Font.Size = 7; np.Format.Font.Italic = true; np.Format.SpaceBefore = Unit.FromPoint(10);
                Isaretli(np, nb.Metin);
                break;
        }
    }

    /// <summary>
    /// Each paragraf() call adds a new paragraph: the bold label, an empty line, the signature
    /// line, then the printed name if one is given.
    /// </summary>
    static void ImzaYaz(Func<Paragraph> paragraf, Imza imza)
    {
        Yazi(paragraf(), imza.Etiket, 9, true);
        paragraf().AddLineBreak();
        paragraf().AddText("______________________________");
        if (imza.Ad is not null) paragraf().AddText(imza.Ad);
    }
}
