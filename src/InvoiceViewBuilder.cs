/*
 * Turns a list of invoice display blocks into one Avalonia control tree shaped like a letter
 * sheet. BuildDocument walks the blocks in order and hands each one to its Build method, which
 * composes small helpers such as Label, Value, SectionTitle and Rule. Every colour is attached
 * through Dyn as a dynamic theme-resource binding rather than a fixed brush, so a theme switch
 * recolours the finished tree without rebuilding it. The plausibility results are used twice: once
 * for the summary badge in the header and once, via their own block, for the detailed check list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Pelvonor.ERechnung.Viewer;

/// <summary>
/// Baut die eigentliche Darstellung der einheitlichen Rechnung – den weißen Briefbogen
/// mit Positionstabelle, Summenkasten, Steuer-Aufschlüsselung und Plausibilitätsbox
/// nach der Mockup-Vorlage. Farben kommen ausnahmslos dynamisch über Theme-Ressourcen
/// (Hell/Dunkel umschaltbar).
/// </summary>
public static class InvoiceViewBuilder
{
    /// <summary>Bindet eine Eigenschaft dynamisch auf eine Theme-Ressource (DynamicResource-Binding).</summary>
    public static T Dyn<T>(this T c, AvaloniaProperty p, string key) where T : AvaloniaObject
    {
        // Uses a DynamicResourceExtension instead of looking up the brush once, so the property
        // follows later changes to the resource key. An example is switching between light and
        // dark themes. Returning the same object lets calls chain, as in the paper border with two
        // bindings.
        c.Bind(p, new DynamicResourceExtension(key));
        return c;
    }

    /// <summary>
    /// Builds non-selectable caption text, muted by default. Value below is used for data, because
    /// its SelectableTextBlock lets the user copy the shown figures.
    /// </summary>
    static TextBlock Label(string text, double size = 11, string brush = "TextMuted", FontWeight w = FontWeight.Normal)
        => new TextBlock { Text = text, FontSize = size, FontWeight = w, TextWrapping = TextWrapping.Wrap }
           .Dyn(TextBlock.ForegroundProperty, brush);

    static SelectableTextBlock Value(string text, double size = 13, FontWeight w = FontWeight.Normal, string brush = "TextPrimary")
        => new SelectableTextBlock { Text = text, FontSize = size, FontWeight = w, TextWrapping = TextWrapping.Wrap }
           .Dyn(TextBlock.ForegroundProperty, brush);

    /// <summary>
    /// Maps emphasis to a brush key. Strong and Normal both fall through to TextPrimary, so Strong
    /// differs only in size and weight where callers set them.
    /// </summary>
    static string BrushFor(Emph e) => e switch { Emph.Muted => "TextMuted", Emph.Accent => "AccentText", _ => "TextPrimary" };

    /// <summary>
    /// Section headings are upper-cased with invariant culture, so the result does not depend on
    /// the user's locale. The large top margin separates each section from the one before.
    /// </summary>
    static Control SectionTitle(string text) => new TextBlock
        {
            Text = text.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeight.SemiBold,
            LetterSpacing = 0.8, Margin = new Thickness(0, 26, 0, 8),
        }.Dyn(TextBlock.ForegroundProperty, "AccentText");

    /// <summary>
    /// Horizontal separator of one device-independent pixel, used under every table row.
    /// </summary>
    static Border Rule() => new Border { Height = 1, Margin = new Thickness(0) }.Dyn(Border.BackgroundProperty, "LineBrush");

    public static Control BuildDocument(Invoice inv, List<Block> blocks, List<CheckResult> checks,
        Action<InvoiceAttachment> saveAttachment)
    {
        // Spacing is zero because each block sets its own margins, for example the 26-unit top
        // margin of SectionTitle.
        var doc = new StackPanel { Spacing = 0 };
        // Blocks are rendered in list order. A block type that matches no case adds nothing to the
        // document.
        foreach (var b in blocks)
        {
            switch (b)
            {
                // The header is the only block that also needs the check results, which it uses
                // for its summary badge.
                case HeaderBlock h: doc.Children.Add(BuildHeader(h, checks)); break;
                case PartiesBlock p: doc.Children.Add(BuildParties(p)); break;
                case TableBlock t: doc.Children.Add(BuildTable(t)); break;
                case KeyValueBlock k: doc.Children.Add(BuildKeyValue(k)); break;
                case TextSectionBlock t: doc.Children.Add(BuildText(t)); break;
                case TotalsBlock t: doc.Children.Add(BuildTotals(t)); break;
                case AttachmentsBlock a: doc.Children.Add(BuildAttachments(a, saveAttachment)); break;
                case ChecksBlock c: doc.Children.Add(BuildChecks(c)); break;
            }
        }

        // The document sits on a rounded paper card capped at 1020 wide. The outer panel's
        // MaxWidth of 1068 equals 1020 plus the card's 24-unit left and right margins, so the card
        // and the footer line stay centred together.
        var paper = new Border
        {
            Padding = new Thickness(40, 34, 40, 36), CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1),
            MaxWidth = 1020, Margin = new Thickness(24, 20, 24, 8), HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = doc,
        }.Dyn(Border.BackgroundProperty, "BgPaper").Dyn(Border.BorderBrushProperty, "LineBrush");
        return new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 1068,
            Children =
            {
                paper,
                new TextBlock
                {
                    Text = "Pelvonor E-Rechnung Viewer · Pelvonor IT & Service GmbH · Alle Daten bleiben auf diesem Rechner",
                    FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 24),
                }.Dyn(TextBlock.ForegroundProperty, "TextMuted"),
            },
        };
    }

    static Control BuildHeader(HeaderBlock h, List<CheckResult> checks)
    {
        // Two columns: the star column holds the title stack, and the Auto column keeps the
        // plausibility badge at its natural width on the right.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var title = new StackPanel { Spacing = 2 };
        title.Children.Add(new TextBlock { Text = h.Kind, FontSize = 30, FontWeight = FontWeight.Bold }
            .Dyn(TextBlock.ForegroundProperty, "TextPrimary"));
        title.Children.Add(new SelectableTextBlock { Text = "Nr. " + h.Number, FontSize = 17, FontWeight = FontWeight.SemiBold }
            .Dyn(TextBlock.ForegroundProperty, "AccentText"));
        // The optional pill under the number appears only when the block carries badge text.
        if (h.Badge is not null)
            title.Children.Add(new Border { CornerRadius = new CornerRadius(20), Padding = new Thickness(10, 3),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0),
                Child = Label(h.Badge, 11, "TextSoft", FontWeight.Medium) }.Dyn(Border.BackgroundProperty, "BgHead"));
        grid.Children.Add(title);

        // Only the worst level decides the badge wording and colour, and only findings of that
        // level are counted. With 2 errors and 3 warnings the badge reads 2 deviations in error
        // colours, and the warnings are not mentioned. A worst level of Info or OK falls to the
        // default branch, which reports no findings.
        var worst = Validator.Worst(checks);
        var (txt, brushKey, softKey) = worst switch
        {
            CheckLevel.Error => ($"Plausibilität: {checks.Count(c => c.Level == CheckLevel.Error)} Abweichung(en)", "ErrBrush", "ErrSoft"),
            CheckLevel.Warning => ($"Plausibilität: {checks.Count(c => c.Level == CheckLevel.Warning)} Hinweis(e)", "WarnBrush", "WarnSoft"),
            _ => ("Plausibilität: keine Auffälligkeiten", "OkBrush", "OkSoft"),
        };
        // The dot uses the strong brush, and the pill background uses the matching soft variant of
        // the same level.
        var badge = new Border { CornerRadius = new CornerRadius(20), Padding = new Thickness(12, 5), VerticalAlignment = VerticalAlignment.Top,
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7,
                Children = { new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center }
                        .Dyn(Shape.FillProperty, brushKey),
                    Label(txt, 12, brushKey, FontWeight.SemiBold) } } }
            .Dyn(Border.BackgroundProperty, softKey);
        Grid.SetColumn(badge, 1);
        grid.Children.Add(badge);

        var panel = new StackPanel();
        panel.Children.Add(grid);
        // The meta grid is added below the title row, separated from it by its own top border
        // line.
        panel.Children.Add(MetaGrid(h.Meta));
        return panel;
    }

    static Control MetaGrid(List<(string K, string V)> meta)
    {
        // Fixed three columns, so the pairs fill left to right. For example, seven pairs give rows
        // of 3, 3 and 1.
        var ug = new UniformGrid { Columns = 3 };
        foreach (var (k, v) in meta)
        {
            var cell = new StackPanel { Margin = new Thickness(0, 0, 18, 14), Spacing = 2 };
            cell.Children.Add(Label(k));
            cell.Children.Add(Value(v, 13.5, FontWeight.Medium));
            ug.Children.Add(cell);
        }
        return new Border { Padding = new Thickness(0, 18, 0, 0), Margin = new Thickness(0, 22, 0, 0),
            BorderThickness = new Thickness(0, 1, 0, 0), Child = ug }.Dyn(Border.BorderBrushProperty, "LineBrush");
    }

    static Control BuildParties(PartiesBlock p)
    {
        // Main parties share two equal columns. The inner margins of 8 on each side create a
        // 16-unit gap between the first and second card.
        var main = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Margin = new Thickness(0, 8, 0, 0) };
        for (int i = 0; i < p.Main.Count; i++)
        {
            var bx = PartyView(p.Main[i]);
            bx.Margin = new Thickness(i == 0 ? 0 : 8, 0, i == 0 ? 8 : 0, 0);
            Grid.SetColumn(bx, i);
            main.Children.Add(bx);
        }

        // Without further parties the two-column grid is returned directly, and no wrapping panel
        // is created.
        if (p.Others.Count == 0) return main;
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(main);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), RowDefinitions = new RowDefinitions() };
        // Further parties flow into a two-column grid. An even index opens a new Auto row. For
        // example, i = 3 goes to column 1, row 1, with left margin 8 and top margin 12, because
        // only the first two cards have no top gap.
        for (int i = 0; i < p.Others.Count; i++)
        {
            if (i % 2 == 0) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var bx = PartyView(p.Others[i]);
            bx.Margin = new Thickness(i % 2 == 0 ? 0 : 8, i < 2 ? 0 : 12, i % 2 == 0 ? 8 : 0, 0);
            Grid.SetColumn(bx, i % 2);
            Grid.SetRow(bx, i / 2);
            grid.Children.Add(bx);
        }
        panel.Children.Add(grid);
        return panel;
    }

    static Border PartyView(PartyCard c)
    {
        var sp = new StackPanel { Spacing = 1 };
        sp.Children.Add(new TextBlock
        {
            Text = c.Title.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeight.SemiBold, LetterSpacing = 0.8,
            Margin = new Thickness(0, 0, 0, 7),
        }.Dyn(TextBlock.ForegroundProperty, "AccentText"));
        // Line emphasis sets size, weight and brush together: Strong gives 14.5 semibold, Muted
        // gives 12 in the muted brush, and all others give 13.
        foreach (var (t, e) in c.Lines)
            sp.Children.Add(Value(t, e == Emph.Strong ? 14.5 : (e == Emph.Muted ? 12 : 13),
                e == Emph.Strong ? FontWeight.SemiBold : FontWeight.Normal, BrushFor(e)));

        if (c.Details.Count > 0)
        {
            // The Auto key column is kept narrow by the 190-unit MaxWidth on each key. Longer keys
            // wrap instead of pushing the values to the right.
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 10, 0, 0) };
            int row = 0;
            foreach (var (k, v) in c.Details)
            {
                g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var keyTb = Label(k, 11.5); keyTb.Margin = new Thickness(0, 2, 12, 2); keyTb.VerticalAlignment = VerticalAlignment.Top; keyTb.MaxWidth = 190;
                var val = Value(v, 12.5); val.Margin = new Thickness(0, 2, 0, 2);
                Grid.SetRow(keyTb, row); Grid.SetRow(val, row); Grid.SetColumn(val, 1);
                g.Children.Add(keyTb); g.Children.Add(val);
                row++;
            }
            sp.Children.Add(g);
        }
        var card = new Border { Padding = new Thickness(18, 16), CornerRadius = new CornerRadius(12), Child = sp,
            BorderThickness = new Thickness(1) };
        return card.Dyn(Border.BackgroundProperty, "BgCard").Dyn(Border.BorderBrushProperty, "LineBrush");
    }

    static Control BuildTable(TableBlock t)
    {
        var panel = new StackPanel();
        panel.Children.Add(SectionTitle(t.Title));
        // Column weights become star widths. For example, weights 1 and 2.5 give "1*,2.5*".
        // Invariant culture keeps the decimal point that the ColumnDefinitions parser expects,
        // whatever the user's locale.
        string widths = string.Join(",", t.Cols.Select(c => c.Weight.ToString(System.Globalization.CultureInfo.InvariantCulture) + "*"));
        // The header, every row and every sub-row get their own grid with identical widths, so the
        // columns line up even though they are not in one shared grid.
        Grid RowGrid() => new Grid { ColumnDefinitions = new ColumnDefinitions(widths) };

        // Kopf
        var head = RowGrid();
        for (int i = 0; i < t.Cols.Count; i++)
        {
            var tb = Label(t.Cols[i].Header, 11, "TextMuted", FontWeight.SemiBold);
            tb.TextAlignment = TA(t.Cols[i].Align);
            // Outer cells get 12 units of padding on their outer side and inner cells get 6, which
            // matches the rounded header background.
            tb.Margin = new Thickness(i == 0 ? 12 : 6, 8, i == t.Cols.Count - 1 ? 12 : 6, 8);
            Grid.SetColumn(tb, i);
            head.Children.Add(tb);
        }
        panel.Children.Add(new Border { Child = head, CornerRadius = new CornerRadius(8) }.Dyn(Border.BackgroundProperty, "BgHead"));

        foreach (var r in t.Rows)
        {
            var grid = RowGrid();
            // Cells beyond the column count, or columns beyond the row's cell count, are skipped,
            // so a short row leaves its trailing columns empty.
            for (int i = 0; i < t.Cols.Count && i < r.Cells.Length; i++)
            {
                var col = t.Cols[i];
                // In the table titled "Positionen", the second column is always semibold. The
                // title string is also what selects the sub-row layout below.
                bool accent = i == 1 && t.Title == "Positionen";
                var cell = Value(r.Cells[i], 13, accent || r.Bold ? FontWeight.SemiBold : FontWeight.Normal);
                cell.TextAlignment = TA(col.Align);
                // A row with sub-lines drops its bottom padding, so the sub-lines sit directly
                // beneath it.
                cell.Margin = new Thickness(i == 0 ? 12 : 6, 9, i == t.Cols.Count - 1 ? 12 : 6, r.Sub.Count > 0 ? 0 : 9);
                // Indented rows move only the first cell to 26 units on the left and keep the
                // other margins just computed.
                if (i == 0 && r.Indent) cell.Margin = new Thickness(26, cell.Margin.Top, cell.Margin.Right, cell.Margin.Bottom);
                // A right-aligned last column is always semibold, whatever the row's Bold flag
                // says.
                if (col.Align == Align.End && i == t.Cols.Count - 1) cell.FontWeight = FontWeight.SemiBold;
                Grid.SetColumn(cell, i);
                grid.Children.Add(cell);
            }
            var wrapper = new StackPanel();
            wrapper.Children.Add(grid);
            if (r.Sub.Count > 0)
            {
                var g2 = RowGrid();
                var panel2 = new StackPanel { Spacing = 1 };
                foreach (var (st, se) in r.Sub)
                    panel2.Children.Add(Value(st, 12, FontWeight.Normal, BrushFor(se)));
                // For "Positionen" the sub-lines start under the second column and span five
                // columns. For other tables they start in the first column and span two.
                Grid.SetColumn(panel2, t.Title == "Positionen" ? 1 : 0);
                Grid.SetColumnSpan(panel2, t.Title == "Positionen" ? 5 : 2);
                panel2.Margin = new Thickness(t.Title == "Positionen" ? 6 : 12, 1, 6, 9);
                g2.Children.Add(panel2);
                wrapper.Children.Add(g2);
            }
            wrapper.Children.Add(Rule());
            panel.Children.Add(wrapper);
        }
        if (t.Footnote is not null)
            panel.Children.Add(Label(t.Footnote, 11, "TextMuted").With(tb => tb.Margin = new Thickness(4, 8, 0, 0)));
        return panel;
    }

    static T With<T>(this T c, Action<T> f) where T : Control { f(c); return c; }

    static TextAlignment TA(Align a) => a switch
    {
        Align.End => TextAlignment.Right,
        Align.Center => TextAlignment.Center,
        _ => TextAlignment.Left,
    };

    static Control BuildKeyValue(KeyValueBlock kv)
    {
        var panel = new StackPanel();
        panel.Children.Add(SectionTitle(kv.Title));
        // The key column is fixed at 250 units, so values in every key-value section start at the
        // same horizontal position.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("250,*") };
        int row = 0;
        foreach (var (k, v) in kv.Pairs)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var keyTb = Label(k, 12); keyTb.Margin = new Thickness(0, 4, 12, 4);
            var val = Value(v); val.Margin = new Thickness(0, 3, 0, 3);
            Grid.SetRow(keyTb, row); Grid.SetRow(val, row); Grid.SetColumn(val, 1);
            grid.Children.Add(keyTb); grid.Children.Add(val);
            row++;
        }
        panel.Children.Add(grid);
        // The optional hint appears as a left-aligned box on the accent-soft background below the
        // pairs.
        if (kv.Hint is not null)
        {
            panel.Children.Add(new Border { Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(12, 8),
                    CornerRadius = new CornerRadius(8), HorizontalAlignment = HorizontalAlignment.Left,
                    Child = Label(kv.Hint, 12.5, "TextPrimary") }
                .Dyn(Border.BackgroundProperty, "AccentSoft"));
        }
        return panel;
    }

    static Control BuildText(TextSectionBlock t)
    {
        var sp = new StackPanel { Spacing = 4 };
        sp.Children.Add(SectionTitle(t.Title));
        foreach (var para in t.Paragraphs)
            sp.Children.Add(Value(para));
        return sp;
    }

    static Control BuildTotals(TotalsBlock t)
    {
        // The fixed 380-unit column is right-aligned by the outer border, so labels and amounts
        // form a compact box at the right edge.
        var panel = new StackPanel { Width = 380 };
        foreach (var (label, val, style) in t.Rows)
        {
            // An Accent row is the highlighted total. It gets 20-point bold accent text and a
            // rounded soft background with its own top margin. A Normal row stays normal weight,
            // and any other style is bold.
            bool big = style == Emph.Accent;
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var name = Label(label, big ? 14 : 13, big ? "TextPrimary" : "TextSoft", style == Emph.Normal ? FontWeight.Normal : FontWeight.SemiBold);
            var value = Value(val, big ? 20 : 13.5, style == Emph.Normal ? FontWeight.Normal : FontWeight.Bold,
                big ? "AccentText" : "TextPrimary");
            value.TextAlignment = TextAlignment.Right; value.HorizontalAlignment = HorizontalAlignment.Right;
            name.VerticalAlignment = VerticalAlignment.Center; value.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(value, 1);
            grid.Children.Add(name); grid.Children.Add(value);
            var bx = new Border { Child = grid, Padding = new Thickness(14, big ? 11 : 6), BorderThickness = new Thickness(0) };
            if (big)
            {
                bx.CornerRadius = new CornerRadius(10);
                bx.Margin = new Thickness(0, 6, 0, 0);
                bx.Dyn(Border.BackgroundProperty, "AccentSoft");
            }
            panel.Children.Add(bx);
        }
        return new Border { Child = panel, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
    }

    static Control BuildAttachments(AttachmentsBlock a, Action<InvoiceAttachment> save)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(SectionTitle("Anlagen"));
        foreach (var att in a.Items)
        {
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var names = new StackPanel { Spacing = 1 };
            // The title falls back in order from description to file name to identifier, and
            // finally to the fixed word for attachment when all are blank or null.
            string title = string.IsNullOrWhiteSpace(att.Description) ? (string.IsNullOrWhiteSpace(att.FileName) ? att.Id ?? "Anlage" : att.FileName!) : att.Description!;
            names.Children.Add(Value(title, 13.5, FontWeight.SemiBold));
            var meta = new List<string>();
            if (!string.IsNullOrWhiteSpace(att.FileName)) meta.Add(att.FileName!);
            if (!string.IsNullOrWhiteSpace(att.MimeType)) meta.Add(att.MimeType!);
            // A size is listed whenever data exists, even when it is empty, which shows as "0
            // Byte".
            if (att.Data is not null) meta.Add(FormatSize(att.Data.LongLength));
            // The identifier is repeated in the meta line only when it did not already become the
            // title.
            if (!string.IsNullOrWhiteSpace(att.Id) && att.Id != title) meta.Add("Kennung: " + att.Id);
            // An external reference is only displayed, and the text states that it is not fetched.
            if (att.Uri is not null) meta.Add("Verweis: " + att.Uri + " (wird nicht abgerufen)");
            names.Children.Add(Label(string.Join(" · ", meta), 12));
            g.Children.Add(names);

            // Only attachments with at least one byte of data get a save button. The click passes
            // the attachment to the caller's callback, which does the saving.
            if (att.Data is { Length: > 0 })
            {
                var btn = new Button { Content = "Speichern …", VerticalAlignment = VerticalAlignment.Center };
                btn.Classes.Add("ghost");
                btn.Click += (_, _) => save(att);
                Grid.SetColumn(btn, 1);
                g.Children.Add(btn);
            }
            panel.Children.Add(new Border { Child = g, Padding = new Thickness(14, 10), CornerRadius = new CornerRadius(10),
                    BorderThickness = new Thickness(1) }
                .Dyn(Border.BackgroundProperty, "BgCard").Dyn(Border.BorderBrushProperty, "LineBrush"));
        }
        return panel;
    }

    /// <summary>
    /// Binary units with one optional decimal. 1023 gives "1023 Byte", 1536 gives 1536 / 1024 = 1.5
    /// and so "1,5 KB", and 1048576 gives "1 MB". Replace turns a decimal point into a comma when
    /// the current culture formats with a point.
    /// </summary>
    public static string FormatSize(long n) => (n switch
    {
        < 1024 => $"{n} Byte",
        < 1024 * 1024 => $"{n / 1024.0:0.#} KB",
        _ => $"{n / 1024.0 / 1024.0:0.#} MB",
    }).Replace('.', ',');

    static Control BuildChecks(ChecksBlock c)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(SectionTitle("Plausibilitätsprüfung"));
        panel.Children.Add(new Border { Padding = new Thickness(12, 9), CornerRadius = new CornerRadius(8),
                Child = Label("Einfache Plausibilitätsprüfung der Pflichtangaben und Summen. Dies ist keine amtliche Validierung (kein KoSIT-Prüftool, keine Schematron-Regeln) und ersetzt sie nicht.", 12, "TextSoft") }
            .Dyn(Border.BackgroundProperty, "BgHead"));

        // Non-OK findings come first, sorted by descending CheckLevel value, so their order
        // follows the enum's declared values. OK results are kept separately for the collapsed
        // list.
        var issues = c.Results.Where(r => r.Level != CheckLevel.OK).OrderByDescending(r => r.Level).ToList();
        var ok = c.Results.Where(r => r.Level == CheckLevel.OK).ToList();

        // When there is no finding, a synthetic OK row states how many checks passed, in place of
        // an empty list.
        if (issues.Count == 0)
            panel.Children.Add(CheckRow(new CheckResult(CheckLevel.OK, $"Alle {ok.Count} Prüfungen bestanden – keine Auffälligkeiten.")));
        foreach (var r in issues) panel.Children.Add(CheckRow(r));

        if (ok.Count > 0)
        {
            var okPanel = new StackPanel { Spacing = 2, Margin = new Thickness(0, 6, 0, 0) };
            foreach (var r in ok) okPanel.Children.Add(CheckRow(r));
            // The header text picks singular or plural from the count. For example, 1 gives "1
            // bestandene Prüfung" and 4 gives "4 bestandene Prüfungen".
            panel.Children.Add(new Expander { Header = $"{ok.Count} bestandene Prüfung{(ok.Count == 1 ? "" : "en")} anzeigen",
                Content = okPanel, Margin = new Thickness(0, 4, 0, 0) });
        }
        return panel;
    }

    static Control CheckRow(CheckResult r)
    {
        // Levels other than Error, Warning and Info, including OK, get the OK brush and label.
        var (brush, label) = r.Level switch
        {
            CheckLevel.Error => ("ErrBrush", "Abweichung"),
            CheckLevel.Warning => ("WarnBrush", "Hinweis"),
            CheckLevel.Info => ("InfoBrush", "Info"),
            _ => ("OkBrush", "OK"),
        };
        // Three columns: dot, level label and text. The label's fixed 74-unit width keeps the
        // texts of all rows aligned, whatever the label length.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"), Margin = new Thickness(2, 3) };
        var dot = new Ellipse { Width = 9, Height = 9, Margin = new Thickness(0, 5, 10, 0), VerticalAlignment = VerticalAlignment.Top }
            .Dyn(Shape.FillProperty, brush);
        var lab = Label(label, 11, brush, FontWeight.SemiBold);
        lab.Width = 74; lab.Margin = new Thickness(0, 2, 6, 0); lab.VerticalAlignment = VerticalAlignment.Top;
        var text = new StackPanel { Spacing = 1 };
        // When the result carries a rule identifier, it is appended in brackets after two spaces.
        // The detail line appears only when it is not blank.
        text.Children.Add(Value(r.Title + (r.Rule is not null ? "  [" + r.Rule + "]" : ""), 12.5));
        if (!string.IsNullOrWhiteSpace(r.Detail))
            text.Children.Add(Value(r.Detail, 12, FontWeight.Normal, "TextSoft"));
        Grid.SetColumn(lab, 1);
        Grid.SetColumn(text, 2);
        grid.Children.Add(dot);
        grid.Children.Add(lab);
        grid.Children.Add(text);
        return grid;
    }
}
