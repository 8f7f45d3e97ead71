/*
 * Lays out an invoice's presentation blocks on A4 pages with SkiaSharp, either into a PDF document
 * or into a bitmap of one page. Layout makes one pass over all blocks, moving a shared cursor y
 * and page counter; with a null canvas it only counts pages, and with a canvas it draws only what
 * lands on the target page (Vis). PageCount runs counting passes once, caches the result and may
 * switch on compact spacing, tighter density or a smaller font zoom. Those settings stay in
 * fields, so drawing passes made afterwards reproduce the same page breaks. SavePdf and RenderPage
 * each run one full Layout pass per page they draw.
 */
using Avalonia.Platform;
using SkiaSharp;

namespace Pelvonor.ERechnung.Viewer;

/// <summary>
/// Rendert die leserliche Rechnung mit der Inter-Schrift, den Farben und dem Mark in ein PDF.
/// Seitenumbrüche sind allein Sache dieses Renderers.
/// </summary>
public sealed class PdfRenderer : IDisposable
{
    public const float PageW = 595.28f, PageH = 841.89f; // A4 in Punkt
    /// <summary>
    /// Side margins are fixed; only the top and bottom margins change with compact mode.
    /// </summary>
    private const float ML = 42, MR = 42;
    /// <summary>
    /// Reads compact, so the top margin changes whenever PageCount toggles compact between its
    /// trial passes.
    /// </summary>
    private float MT => compact ? 28f : 40f;
    /// <summary>
    /// Space kept free for the footer; Ensure starts a new page once y + h would go past PageH -
    /// MB.
    /// </summary>
    private float MB => compact ? 44f : 54f;
    /// <summary>Width of the content between the margins.</summary>
    private const float CW = PageW - ML - MR;
    /// <summary>
    /// Set only inside PageCount; it also changes the footer position and the top and bottom
    /// margins.
    /// </summary>
    private bool compact;
    /// <summary>
    /// Example: with sp 0.8 and fz 0.9, K(16) gives 11.52. Spacings written as plain numbers
    /// instead of K(...) do not shrink.
    /// </summary>
    private float K(float v) => v * sp * fz;        // Maß × Dichte × Zoom

    // Farben
    private static readonly SKColor Ink   = SKColor.Parse("#242323");
    private static readonly SKColor Muted = SKColor.Parse("#73818E");
    private static readonly SKColor Soft  = SKColor.Parse("#595959");
    private static readonly SKColor Accent = SKColor.Parse("#EC5F05");
    private static readonly SKColor AccentText = SKColor.Parse("#C94F00");
    private static readonly SKColor Line = SKColor.Parse("#E4E0DC");
    private static readonly SKColor HeadBg = SKColor.Parse("#F4F1EE");
    private static readonly SKColor CardBg = SKColor.Parse("#FAF8F6");
    private static readonly SKColor AccentSoft = SKColor.Parse("#FDEBDD");

    /// <summary>
    /// Owned by this instance and released in Dispose.
    /// </summary>
    private readonly SKTypeface regular, medium, semi, bold;
    private readonly Invoice inv;
    private readonly List<Block> blocks;

    public PdfRenderer(Invoice invoice)
    {
        inv = invoice;
        // The block list is built once, and every layout pass reuses it; ChecksBlock entries are
        // removed, so they never reach the PDF.
        blocks = InvoicePresenter.Build(invoice, null, true).Where(b => b is not ChecksBlock).ToList();
        regular = Load("Regular"); medium = Load("Medium"); semi = Load("SemiBold"); bold = Load("Bold");
    }

    /// <summary>
    /// Copies the font asset into memory and builds a typeface from it. If that throws or yields
    /// null, it falls back to a family looked up by name, then to the default typeface.
    /// </summary>
    private static SKTypeface Load(string weight)
    {
        try
        {
            using var s = AssetLoader.Open(new Uri($"avares://Avalonia.Fonts.Inter/Assets/Inter-{weight}.ttf"));
            using var ms = new MemoryStream(); s.CopyTo(ms);
            // The data is copied from the array, so the typeface does not depend on the streams
            // that the using statements dispose.
            var tf = SKTypeface.FromData(SKData.CreateCopy(ms.ToArray()));
            if (tf != null) return tf;
        }
        catch { /* Arial-Fallback unten */ }
        return SKTypeface.FromFamilyName("Arial") ?? SKTypeface.Default;
    }

    public void Dispose() { regular.Dispose(); medium.Dispose(); semi.Dispose(); bold.Dispose(); }

    /// <summary>Kompakter Modus: kleinerer Grundabstand, schmalerer Kopf. Zeilenhöhe / Schriftzoom
    /// für die Fälle, wo auch das noch nicht auf eine Seite passt.</summary>
    private float sp = 1f, fz = 1f;

    /// <summary>
    /// The layout is computed lazily and cached in pages. Only a natural result of exactly two
    /// pages triggers compaction; three or more pages are kept as they are. Reading this property
    /// also sets compact, sp and fz, which all later Layout calls use.
    /// </summary>
    public int PageCount
    {
        get
        {
            // Layout always returns at least 1, so zero means not yet computed and this block runs
            // only once.
            if (pages == 0)
            {
                // The first pass uses normal spacing and font; its count is kept unless a denser
                // trial fits on one page.
                compact = false; sp = 1; pages = Layout(null, -1);
                if (pages == 2)
                {
                    // Erst den Grundabstand verdichten — das Schriftbild bleibt unberührt.
                    compact = true;
                    // Trial with compact mode: sp 1 is tried first, then 0.8, then 0.6. The first
                    // value that yields one page stays set.
                    foreach (var k in new float[] { 1f, 0.8f, 0.6f })
                    { sp = k; if (Layout(null, -1) == 1) { pages = 1; break; } }
                    // Reicht die Dichte nicht aus (sehr lange Rechnung), auch die Schrift
                    // verkleinern, bis höchstens 0,85.
                    if (pages != 1)
                    {
                        // While the font is reduced, the density is held at 0.8, not 0.6. The font
                        // zoom steps through 0.95, 0.9 and 0.85.
                        sp = 0.8f;
                        foreach (var z in new float[] { 0.95f, 0.9f, 0.85f })
                        { fz = z; if (Layout(null, -1) == 1) { pages = 1; break; } }
                    }
                    // If nothing fits, normal settings are restored. pages still holds 2 from the
                    // first pass, which matches those settings.
                    if (pages != 1) { compact = false; sp = 1; fz = 1; }
                }
            }
            return pages;
        }
    }
    /// <summary>
    /// Zero means the count has not been computed yet.
    /// </summary>
    private int pages;

    public void SavePdf(Stream output, string title)
    {
        // Read first so that the density settings and the total page count are fixed before any
        // page is drawn.
        var n = PageCount;
        using var doc = SKDocument.CreatePdf(output,
            new SKDocumentPdfMetadata { Title = title, Author = inv.Seller.DisplayName,
                                        Subject = "Lesbare Darstellung einer E-Rechnung",
                                        Creator = "Pelvonor E-Rechnung Viewer",
                                        Producer = "Pelvonor E-Rechnung Viewer (Pelvonor IT & Service GmbH)",
                                        Creation = DateTime.Now, Modified = DateTime.Now,
                                        RasterDpi = 300f, EncodingQuality = 101 });
        for (var i = 0; i < n; i++)
        {
            var c = doc.BeginPage(PageW, PageH);
            // Each page repeats the whole layout pass with target i, so page breaks come out the
            // same as in the counting pass.
            Layout(c, i);
            doc.EndPage();
        }
        doc.Close();
    }

    /// <summary>Eine Seite als Bild, für die Anzeige bzw. Navigation im UI.</summary>
    public SKBitmap RenderPage(int index, float dpi = 200f)
    {
        // Points are 1/72 inch. At 200 dpi the scale is about 2.778, which gives a 1653 × 2338
        // pixel bitmap.
        var scale = dpi / 72f;
        var bmp = new SKBitmap((int)(PageW * scale), (int)(PageH * scale), false);
        using var c = new SKCanvas(bmp);
        c.Clear(SKColors.White);
        // Scaling the canvas lets the layout code keep working in points.
        c.Scale(scale);
        // PageCount is not read here, so the density in use is whatever an earlier PageCount set.
        // An index with no content leaves the bitmap white. The caller owns the returned bitmap.
        Layout(c, index);
        return bmp;
    }

    // ---------------------------------------------------------------------
    // Layout
    // ---------------------------------------------------------------------

    private SKCanvas? canvas;
    /// <summary>
    /// target is the page to draw; page is the page the cursor is currently on during the pass.
    /// </summary>
    private int target, page;
    /// <summary>
    /// Vertical cursor in points: the top of the next content on the current page.
    /// </summary>
    private float y;
    private bool Vis => canvas != null && page == target;

    /// <summary>Legt alle Blöcke aus. Mit onlyPage wird nur gezeichnet, was auf diese Seite fällt;
    /// mit canvas == null wird nur gezählt.</summary>
    private int Layout(SKCanvas? c, int onlyPage)
    {
        // All pass state is reset, so each call stands alone whether it counts or draws.
        canvas = c; target = onlyPage; page = 0; y = MT;
        foreach (var b in blocks)
        {
            switch (b)
            {
                case HeaderBlock h: Header(h); break;
                case PartiesBlock pb: Parties(pb); break;
                case TableBlock t: Table(t); break;
                case KeyValueBlock kv: KeyValue(kv); break;
                case TextSectionBlock t: TextSection(t); break;
                case TotalsBlock t: Totals(t); break;
                case AttachmentsBlock a: Attachments(a); break;
            }
        }
        // Footers of earlier pages are drawn by NewPage; this call draws the footer of the last
        // page.
        Footer();
        canvas = null;
        // page is zero-based, so the count is page + 1.
        return page + 1;
    }

    private void NewPage()
    {
        // The footer is drawn before page++ so that it carries the number of the page being
        // closed.
        Footer();
        page++;
        y = MT;
        if (Vis)
        {
            using var f = Font(regular, 8f);
            using var pa = Paint(Muted);
            canvas!.DrawText($"{Catalogs.InvoiceTypeName(inv.TypeCode, inv.IsCreditNote)} {inv.Number} – Fortsetzung",
                ML, y + 8, f, pa);
            using var pl = Paint(Line);
            canvas.DrawRect(ML, y + 16, CW, .6f, pl);
        }
        // The continuation heading's 28 points are not scaled by K, so they take the same room in
        // every density.
        y += 28f;
    }

    /// <summary>
    /// A break happens only when h does not fit the remaining space; the block is then placed at
    /// the top of the fresh page.
    /// </summary>
    private void Ensure(float h) { if (y + h > PageH - MB) NewPage(); }

    private void Footer()
    {
        if (!Vis) return;
        // The footer baseline moves up in compact mode, matching the smaller bottom margin.
        var yy = PageH - (compact ? 28f : 34f);
        using var pl = Paint(Line);
        canvas!.DrawRect(ML, yy - 10, CW, .6f, pl);
        DrawMark(ML, yy - 3, 11);
        using var f = Font(regular, 7f);
        using var pt = Paint(Muted);
        canvas.DrawText("Lesbare Darstellung einer E-Rechnung – maßgeblich ist die strukturierte XML-Datei.  ·  "
                        + "Pelvonor E-Rechnung Viewer  ·  Pelvonor IT & Service GmbH", ML + 17, yy + 5, f, pt);
        // If pages has not been computed yet, the total shown falls back to the current page
        // number.
        var num = $"Seite {page + 1} von {Math.Max(pages, page + 1)}";
        canvas.DrawText(num, PageW - MR - Meas(f, num), yy + 5, f, pt);
    }

    /// <summary>
    /// The path coordinates run from -56.083 to 496.12 in x and from -84 to 642 in y, a height of
    /// 726. So s = h/726, and the translation puts the path's top-left corner at (x, y).
    /// </summary>
    private void DrawMark(float x, float y, float h)
    {
        // SVG-Mark, y nach unten
        var s = h / 726f;
        canvas!.Save();
        canvas.Translate(x + 56.083f * s, y + 84f * s);
        canvas.Scale(s);
        using (var p = new SKPaint { Color = Accent, IsAntialias = true })
        using (var path = SKPath.ParseSvgPathData("M -56.0830,-84.0000 L 3.9856,-84.0000 L 496.1221,642.0000 L 435.9200,642.0000 Z"))
            canvas.DrawPath(path, p);
        using (var p = new SKPaint { Color = Muted, IsAntialias = true })
        {
            using (var path = SKPath.ParseSvgPathData("M 293.7809,0.0000 L 360.9010,0.0000 L 220.8066,198.6840 L 188.0090,154.1334 Z")) canvas.DrawPath(path, p);
            using (var path = SKPath.ParseSvgPathData("M 131.5653,226.8034 L 163.8884,273.8575 L 71.1252,407.5000 L 2.4411,407.5000 Z")) canvas.DrawPath(path, p);
        }
        canvas.Restore();
    }

    /// <summary>
    /// Measures the glyphs of the font's own typeface; an empty string returns 0 without measuring.
    /// </summary>
    private static float Meas(SKFont f, string s) => s.Length == 0 ? 0 : f.MeasureText(f.Typeface.GetGlyphs(s));

    /// <summary>
    /// Every font size is multiplied by fz, so the font zoom chosen in PageCount reaches all text.
    /// </summary>
    private SKFont Font(SKTypeface tf, float size)
        => new(tf, size * fz) { Subpixel = true, Edging = SKFontEdging.Antialias };

    private static SKPaint Paint(SKColor c) => new() { Color = c, IsAntialias = true };

    /// <summary>Zerlegt Text in Zeilen, die in maxW passen; zu lange Wörter werden hart getrennt.</summary>
    private List<string> Wrap(string text, SKFont font, float maxW)
    {
        var lines = new List<string>();
        // Null text counts as empty. Each line break starts a paragraph, and an empty paragraph
        // still adds one empty line, so blank lines keep their height.
        foreach (var paragraph in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            if (paragraph.Length == 0) { lines.Add(""); continue; }
            // Splitting on single spaces turns runs of spaces into empty words, which are kept.
            var words = paragraph.Split(' ');
            var cur = "";
            foreach (var wRaw in words)
            {
                var w = wRaw;
                var test = cur.Length == 0 ? w : cur + " " + w;
                // Greedy fill: words are added to the current line while the measured line fits
                // maxW.
                if (Meas(font, test) <= maxW) { cur = test; continue; }
                if (cur.Length > 0) { lines.Add(cur); cur = ""; }
                // A word wider than maxW is cut into its longest fitting prefixes. Each piece
                // keeps at least one character, even when a single character is wider than maxW.
                // The remainder continues as the current line.
                while (Meas(font, w) > maxW && w.Length > 1)
                {
                    var i = 1;
                    while (i < w.Length && Meas(font, w[..(i + 1)]) <= maxW) i++;
                    lines.Add(w[..i]); w = w[i..];
                }
                cur = w;
            }
            // The last line is added even when empty, so a paragraph always gives at least one
            // line.
            lines.Add(cur);
        }
        return lines;
    }

    /// <summary>Zeichnet Text mit Umbruch; liefert die verbrauchte Höhe. Mit draw=false nur messen.</summary>
    private float Text(string text, float x, float top, float width, SKTypeface tf, float size, SKColor color,
                       Align align = Align.Start, bool draw = true)
    {
        using var font = Font(tf, size);
        var lines = Wrap(text, font, width);
        // Example: size 10 with fz 1 gives a line height of 13.8 and a first baseline at top +
        // 10.8.
        var lh = size * fz * 1.38f;
        if (draw && Vis)
        {
            using var p = Paint(color);
            for (var i = 0; i < lines.Count; i++)
            {
                var lx = x;
                if (align == Align.End) lx = x + width - Meas(font, lines[i]);
                else if (align == Align.Center) lx = x + (width - Meas(font, lines[i])) / 2;
                canvas!.DrawText(lines[i], lx, top + size * fz * 1.08f + i * lh, font, p);
            }
        }
        // The height is returned whether or not anything was drawn, so counting and drawing passes
        // advance y the same way.
        return lines.Count * lh;
    }

    /// <summary>
    /// Measures only; the position and colour are ignored.
    /// </summary>
    private float TextH(string text, float width, SKTypeface tf, float size)
        => Text(text, 0, 0, width, tf, size, Ink, draw: false);

    private void Rect(float x, float top, float w, float h, SKColor fill, float radius = 0f, SKColor? stroke = null)
    {
        if (!Vis) return;
        using var p = new SKPaint { Color = fill, IsAntialias = true, Style = SKPaintStyle.Fill };
        var r = new SKRect(x, top, x + w, top + h);
        if (radius > 0) canvas!.DrawRoundRect(r, radius, radius, p); else canvas!.DrawRect(r, p);
        if (stroke != null)
        {
            using var ps = new SKPaint { Color = stroke.Value, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = .6f };
            if (radius > 0) canvas.DrawRoundRect(r, radius, radius, ps); else canvas.DrawRect(r, ps);
        }
    }

    private SKTypeface Tf(Emph e) => e == Emph.Strong ? semi : regular;
    /// <summary>
    /// Muted and Accent get their own colours; every other emphasis uses Ink.
    /// </summary>
    private SKColor Col(Emph e) => e switch { Emph.Muted => Muted, Emph.Accent => AccentText, _ => Ink };

    private void Section(string title)
    {
        // The check reserves K(40) while the heading advances y by K(31), so the page breaks
        // unless at least K(9) would be left below the heading.
        Ensure(K(40));
        y += K(16);                                            // Abschnittsabstand eng
        Text(title.ToUpperInvariant(), ML, y, CW, semi, 7.5f, AccentText);
        y += K(15);
    }

    /// <summary>
    /// Uses no Ensure calls, so the header itself never causes a page break.
    /// </summary>
    private void Header(HeaderBlock h)
    {
        Text(h.Kind, ML, y, CW * 0.7f, bold, 22f, Ink);
        y += K(30);
        var nh = Text("Nr. " + h.Number, ML, y, CW, semi, 12.5f, AccentText);
        y += nh + 1;
        if (h.Badge != null) { Text(h.Badge, ML, y, CW, regular, 8f, Muted); y += K(13); }
        y += K(8);
        if (Vis) Rect(ML, y, CW, .6f, Line);
        y += K(10);

        // Meta in drei Spalten
        const float colW = CW / 3;
        // Meta pairs fill rows of three; 7 pairs give rows of 3, 3 and 1. The row height is the
        // tallest value plus 10, and the label is assumed to take one line.
        for (var i = 0; i < h.Meta.Count; i += 3)
        {
            var rowH = 0f;
            for (var j = i; j < Math.Min(i + 3, h.Meta.Count); j++)
            {
                var (label, value) = h.Meta[j];
                var x = ML + (j - i) * colW;
                Text(label, x, y, colW - 8, regular, 7f, Muted);
                var hValue = Text(value, x, y + 10, colW - 8, medium, 9.2f, Ink);
                rowH = Math.Max(rowH, hValue + 10);
            }
            y += rowH + K(7);
        }
    }

    /// <summary>Misst bzw. zeichnet eine Adresskarte. Rückgabe: Höhe.</summary>
    private float Card(PartyCard c, float x, float top, float w, bool draw)
    {
        // Measuring and drawing follow the same steps, so a height found with draw=false matches
        // the drawn card.
        var pad = K(10);
        var innerW = w - 2 * pad;
        var tx = x + pad;

        var height = pad;
        height += Text(c.Title.ToUpperInvariant(), tx, top + height, innerW, semi, 7f, AccentText, draw: draw) + K(3);
        foreach (var (text, em) in c.Lines)
        {
            var size = em == Emph.Muted ? 8f : em == Emph.Strong ? 10f : 9f;
            height += Text(text, tx, top + height, innerW, Tf(em), size, Col(em), draw: draw);
        }
        if (c.Details.Count > 0)
        {
            height += K(6);
            const float gapLbl = 112;            // Beschriftungsspalte
            foreach (var (label, value) in c.Details)
            {
                using var f = Font(regular, 8.4f);
                // A value without spaces that is too wide for the value column goes on its own
                // full-width line below its label.
                if (!value.Contains(' ') && Meas(f, value) > innerW - gapLbl)
                {
                    var h = Text(label, tx, top + height, innerW, regular, 7.4f, Muted, draw: draw);
                    var h2 = Text(value, tx, top + height + h, innerW, regular, 8.4f, Ink, draw: draw);
                    height += h + h2 + K(1.5f);
                    continue;
                }
                var a = Text(label, tx, top + height, gapLbl - 4, regular, 7.4f, Muted, draw: draw);
                var b = Text(value, tx + gapLbl, top + height, innerW - gapLbl, regular, 8.4f, Ink, draw: draw);
                height += Math.Max(a, b) + K(1.5f);
            }
        }
        return height + pad;
    }

    private void Parties(PartiesBlock pb)
    {
        const float gap = 10f;
        // Two cards per row with a 10-point gap between them.
        var w = (CW - gap) / 2;
        y += K(10);
        void Grid(List<PartyCard> cards)
        {
            for (var i = 0; i < cards.Count; i += 2)
            {
                var row = cards.Skip(i).Take(2).ToList();
                // Each card in the row is measured first, so both cards share one height and
                // background.
                var h = row.Max(c => Card(c, 0, 0, w, false));
                Ensure(h + 4);
                for (var j = 0; j < row.Count; j++)
                {
                    var x = ML + j * (w + gap);
                    Rect(x, y, w, h, CardBg, 6, Line);
                    Card(row[j], x, y, w, true);
                }
                y += h + K(8);
            }
        }
        Grid(pb.Main);
        // Main and Others are laid out as separate grids, so the first card of Others always
        // starts a new row.
        Grid(pb.Others);
    }

    /// <summary>Spalten mit festen Anteilen nach ihrem Gewicht.</summary>
    private void Table(TableBlock t)
    {
        Section(t.Title);
        var tw = t.Cols.Sum(c => (float)c.Weight);
        // Example: weights 1 and 3 over CW 511.28 give widths of 127.82 and 383.46.
        var widths = t.Cols.Select(c => (float)(c.Weight / tw) * CW).ToArray();

        // Repeated at the top of each page the table continues on.
        void Header()
        {
            Rect(ML, y, CW, 17, HeadBg, 3);
            var hx = ML;
            for (var i = 0; i < t.Cols.Count; i++)
            {
                Text(t.Cols[i].Header, hx + 5, y + 4, widths[i] - 10, semi, 7f, Muted, t.Cols[i].Align);
                hx += widths[i];
            }
            y += 19;
        }

        Ensure(K(60)); Header();
        // The positions table is found by its title. Its sub-line width reads widths[1] to
        // widths[4], so it needs at least five columns; other tables need at least two.
        bool isPositions = t.Title == "Positionen";
        foreach (var r in t.Rows)
        {
            var maxH = 0f;
            var hs = new float[t.Cols.Count];
            // Cells beyond the column count are ignored; a row with fewer cells leaves the
            // remaining columns empty.
            for (var i = 0; i < t.Cols.Count && i < r.Cells.Length; i++)
            {
                var indent = i == 0 && r.Indent ? 10f : 0;
                // Bezeichnung der Positionen halbfett
                var wide = isPositions && i == 1;
                hs[i] = TextH(r.Cells[i], widths[i] - 10 - indent, wide || r.Bold ? semi : regular, 8.6f);
                maxH = Math.Max(maxH, hs[i]);
            }
            var subH = 0f;
            var subL = isPositions ? widths[0] : 0f;
            var subC = isPositions ? widths[1] + widths[2] + widths[3] + widths[4] - 10 : widths[0] + widths[1] - 10;
            foreach (var (sub, _) in r.Sub) subH += TextH(sub, subC, regular, 7.6f);
            // The row height includes all sub-lines, so a row and its sub-lines are never split
            // across pages.
            var need = maxH + subH + K(8);
            // Breaks by hand instead of through Ensure, so the column header is repeated on the
            // new page.
            if (y + need > PageH - MB) { NewPage(); Header(); }

            // Text je Spalte, Betragsspalte der Positionen betont.
            var cx = ML;
            for (var i = 0; i < t.Cols.Count && i < r.Cells.Length; i++)
            {
                var indent = i == 0 && r.Indent ? 10f : 0;
                var wide = isPositions && i == 1;
                // In the positions table, the description column and a right-aligned last column
                // are set semibold.
                var em = wide || r.Bold || (i == t.Cols.Count - 1 && t.Cols[i].Align == Align.End && isPositions)
                    ? semi : regular;
                Text(r.Cells[i], cx + 5 + indent, y + 4, widths[i] - 10 - indent, em, 8.6f, Ink, t.Cols[i].Align);
                cx += widths[i];
            }
            // Unterzeilen in eigener Reihe unter der Leistung
            var sy = y + 4 + maxH;
            foreach (var (sub, se) in r.Sub) sy += Text(sub, ML + subL + 5, sy, subC, regular, 7.6f, Col(se));

            // y moves by the measured height, not by the drawn height, so drawing cannot shift
            // later rows.
            y += need;
            Rect(ML, y, CW, .5f, Line);
            y += 1;
        }
        if (t.Footnote != null)
        {
            y += 3;
            y += Text(t.Footnote, ML + 4, y, CW, regular, 7f, Muted);
        }
    }

    private void KeyValue(KeyValueBlock kv)
    {
        Section(kv.Title);
        const float labW = 170;
        foreach (var (label, value) in kv.Pairs)
        {
            // The row height is the taller of the label and the value.
            var h = Math.Max(TextH(label, labW - 6, regular, 8f), TextH(value, CW - labW, regular, 8.8f));
            Ensure(h + 3);
            Text(label, ML, y, labW - 6, regular, 8f, Muted);
            Text(value, ML + labW, y, CW - labW, regular, 8.8f, Ink);
            y += h + 2.5f;
        }
        if (kv.Hint != null)
        {
            // The hint box height is the wrapped text plus 8 points of padding.
            var hh = TextH(kv.Hint, CW - 16, regular, 8.4f) + 8;
            Ensure(hh + 4);
            y += 3;
            Rect(ML, y, CW, hh, AccentSoft, 4);
            Text(kv.Hint, ML + 8, y + 4, CW - 16, regular, 8.4f, Ink);
            y += hh + 2;
        }
    }

    private void TextSection(TextSectionBlock t)
    {
        Section(t.Title);
        foreach (var p in t.Paragraphs)
        {
            var h = TextH(p, CW, regular, 8.8f);
            Ensure(h + 3);
            Text(p, ML, y, CW, regular, 8.8f, Ink);
            y += h + 3;
        }
    }

    private void Totals(TotalsBlock t)
    {
        // The box is right-aligned: boxX = 595.28 - 42 - 250 = 303.28.
        const float boxW = 250, labW = boxW * .6f, boxX = PageW - MR - boxW;
        // A rough unscaled estimate of the block's height, checked once so that the rows usually
        // stay together.
        var need = t.Rows.Count * 16 + 24;
        Ensure(need);
        y += K(12);
        foreach (var row in t.Rows)
        {
            var style = row.Style;
            // Accent rows get a shaded band, larger type and extra spacing above.
            var major = style == Emph.Accent;
            var h = K(major ? 24 : 15.5f);
            if (major)
            {
                y += K(4);
                Rect(boxX - 6, y, boxW + 12, h, AccentSoft, 5);
            }
            var font = style == Emph.Normal ? regular : semi;
            Text(row.Label, boxX, y + (major ? 5.5f : 2), labW, font, major ? 9.5f : 8.8f, major ? Ink : Soft);
            // The value area covers the right 55% of the box and overlaps the 60% label area; its
            // text is right-aligned.
            Text(row.Value, boxX + boxW * .45f, y + (major ? 3.5f : 2), boxW * .55f, major ? bold : (style == Emph.Normal ? regular : bold),
                 major ? 12.5f : 8.8f, major ? AccentText : Ink, Align.End);
            y += h;
        }
    }

    private void Attachments(AttachmentsBlock a)
    {
        Section("Anlagen");
        foreach (var att in a.Items)
        {
            // The title is the description, else the file name, else the Id, else "Anlage".
            var title = string.IsNullOrWhiteSpace(att.Description) ? string.IsNullOrWhiteSpace(att.FileName) ? att.Id ?? "Anlage" : att.FileName! : att.Description!;
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(att.FileName)) parts.Add(att.FileName!);
            if (!string.IsNullOrWhiteSpace(att.MimeType)) parts.Add(att.MimeType!);
            if (att.Data != null) parts.Add(InvoiceViewBuilder.FormatSize(att.Data.Length));
            if (att.Uri != null) parts.Add("Verweis: " + att.Uri);

            // The title and the detail line are measured together, so Ensure keeps both on one
            // page.
            var hh = TextH(title, CW, semi, 8.8f) + TextH(string.Join(" · ", parts), CW, regular, 7.8f) + 4;
            Ensure(hh);
            var th = Text(title, ML, y, CW, semi, 8.8f, Ink);
            Text(string.Join(" · ", parts), ML, y + th, CW, regular, 7.8f, Muted);
            y += hh;
        }
    }
}
