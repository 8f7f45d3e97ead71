/*
 * Splits the raw XML into lines and tokenizes each line with a small state machine instead of an
 * XML parser. It then builds a numbered ListBox in which each token becomes a coloured run. The
 * state is carried from one line to the next, so comments, CDATA sections and tags spanning
 * several lines keep their colouring. Lines longer than MaxLine are cut for display and show how
 * many characters were hidden. The copy button only calls the caller's delegate, which supplies
 * the complete text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;

namespace Pelvonor.ERechnung.Viewer;

/// <summary>Leichtgewichtige Einfärbung der Roh-XML ohne Parser (Tags, Attribute, Werte, Kommentare).</summary>
public static class XmlHighlighter
{
    /// <summary>Lange Zeilen (z. B. Base64-Anlage) werden in der Anzeige auf diese Länge gekürzt.</summary>
    public const int MaxLine = 1200;

    /// <summary>Zeilen der XML mit Tokenliste.</summary>
    public static List<XmlLine> Tokenize(string xml)
    {
        // CRLF and lone CR are normalized to LF so that line numbers do not depend on the
        // line-ending style. An empty input still yields one empty line.
        var raw = xml.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var result = new List<XmlLine>(raw.Length);
        // This state is passed by ref into every TokenizeLine call, so each line starts in the
        // state the previous line ended in.
        var st = St.Text;
        for (int i = 0; i < raw.Length; i++)
        {
            // Tabs are expanded before the length check, so MaxLine counts expanded characters.
            // Example: a 1500-character line shows 1200 characters with Hidden = 300.
            string line = raw[i].Replace("\t", "  ");
            int hidden = 0;
            if (line.Length > MaxLine) { hidden = line.Length - MaxLine; line = line[..MaxLine]; }
            var tokens = TokenizeLine(line, ref st);
            result.Add(new XmlLine(i + 1, tokens, hidden));
        }
        return result;
    }

    private enum St { Text, Tag, Comment, CData }

    /// <summary>
    /// Emits consecutive tokens that together cover the whole line, and leaves st set for the next
    /// line.
    /// </summary>
    private static List<(string Text, XmlTok Kind)> TokenizeLine(string s, ref St st)
    {
        var tokens = new List<(string Text, XmlTok Kind)>();

        // Empty ranges are skipped, so no zero-length tokens reach the view.
        void Emit(int from, int to, XmlTok kind)
        {
            if (to > from) tokens.Add((s.Substring(from, to - from), kind));
        }

        int i = 0;
        while (i < s.Length)
        {
            switch (st)
            {
                case St.Comment:
                {
                    // If "-->" is not on this line, the rest of the line is comment and the state
                    // stays Comment.
                    int e = s.IndexOf("-->", i, StringComparison.Ordinal);
                    if (e < 0) { Emit(i, s.Length, XmlTok.Comment); i = s.Length; }
                    else { Emit(i, e + 3, XmlTok.Comment); i = e + 3; st = St.Text; }
                    break;
                }
                case St.CData:
                {
                    // CDATA content is coloured as plain text. Only the closing "]]>" becomes
                    // punctuation.
                    int e = s.IndexOf("]]>", i, StringComparison.Ordinal);
                    if (e < 0) { Emit(i, s.Length, XmlTok.Text); i = s.Length; }
                    else { Emit(i, e, XmlTok.Text); Emit(e, e + 3, XmlTok.Punct); i = e + 3; st = St.Text; }
                    break;
                }
                case St.Text:
                {
                    int lt = s.IndexOf('<', i);
                    if (lt < 0) { Emit(i, s.Length, XmlTok.Text); i = s.Length; break; }
                    Emit(i, lt, XmlTok.Text);
                    i = lt;
                    // Near the end of the line the shorter remainder simply compares unequal, so
                    // no out-of-range read occurs.
                    if (string.CompareOrdinal(s, i, "<!--", 0, 4) == 0)
                    { st = St.Comment; Emit(i, i + 4, XmlTok.Comment); i += 4; }
                    else if (string.CompareOrdinal(s, i, "<![CDATA[", 0, 9) == 0)
                    { st = St.CData; Emit(i, i + 9, XmlTok.Punct); i += 9; }
                    else
                    {
                        // The opening punctuation takes one following '/', '?' or '!'. Example:
                        // "</Invoice>" gives Punct "</", Tag "Invoice", and then ">" in the Tag
                        // state.
                        int k = i + 1;
                        if (k < s.Length && (s[k] == '/' || s[k] == '?' || s[k] == '!')) k++;
                        Emit(i, k, XmlTok.Punct);
                        int start = k;
                        while (k < s.Length && !char.IsWhiteSpace(s[k]) && s[k] != '>' && s[k] != '/') k++;
                        Emit(start, k, XmlTok.Tag);
                        i = k; st = St.Tag;
                    }
                    break;
                }
                // Inside a tag: whitespace, closing markers, quoted values, '=' and attribute
                // names.
                default: // Tag
                {
                    char c = s[i];
                    if (char.IsWhiteSpace(c))
                    {
                        int k = i;
                        while (k < s.Length && char.IsWhiteSpace(s[k])) k++;
                        Emit(i, k, XmlTok.Text); i = k;
                    }
                    else if (c == '>') { Emit(i, i + 1, XmlTok.Punct); i++; st = St.Text; }
                    else if ((c == '/' || c == '?') && i + 1 < s.Length && s[i + 1] == '>')
                    { Emit(i, i + 2, XmlTok.Punct); i += 2; st = St.Text; }
                    else if (c == '"' || c == '\'')
                    {
                        // A quote that is not closed on this line colours the rest of the line as
                        // a value.
                        int e = s.IndexOf(c, i + 1);
                        if (e < 0) { Emit(i, s.Length, XmlTok.Value); i = s.Length; }
                        else { Emit(i, e + 1, XmlTok.Value); i = e + 1; }
                    }
                    else if (c == '=') { Emit(i, i + 1, XmlTok.Punct); i++; }
                    else
                    {
                        int k = i;
                        while (k < s.Length && !char.IsWhiteSpace(s[k]) && s[k] != '=' && s[k] != '>' && s[k] != '/' && s[k] != '"' && s[k] != '\'')
                            k++;
                        // Forces progress when a character such as a lone '/' is not consumed by
                        // any other branch. Without this the loop would never advance.
                        if (k == i) k++;
                        Emit(i, k, XmlTok.Attr);
                        i = k;
                    }
                    break;
                }
            }
        }
        return tokens;
    }

    /// <summary>
    /// Maps token kinds to resource keys. Comments and punctuation share one colour, and text uses
    /// the fallback key.
    /// </summary>
    private static string BrushKey(XmlTok k) => k switch
    {
        XmlTok.Tag => "XmlTag",
        XmlTok.Attr => "XmlAttr",
        XmlTok.Value => "XmlValue",
        XmlTok.Comment or XmlTok.Punct => "XmlComment",
        _ => "XmlText",
    };

    /// <summary>Kopfzeile mit Kopier-Knopf + ListBox-Zeilen (je Zeile nummeriert).</summary>
    public static Control Build(string xml, Action copy)
    {
        var items = Tokenize(xml);
        // Monospace für XML
        var mono = new FontFamily("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace");

        var list = new ListBox { ItemsSource = items, SelectionMode = SelectionMode.Single };
        list.Classes.Add("xml");
        // One row template per XmlLine, with a number gutter and a selectable code cell. Recycling
        // lets containers be reused while scrolling.
        list.ItemTemplate = new FuncDataTemplate<XmlLine>((l, _) =>
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("54,*") };
            var no = new TextBlock
            {
                Text = l.No.ToString(), FontFamily = mono, FontSize = 12,
                TextAlignment = TextAlignment.Right, Margin = new Avalonia.Thickness(0, 1, 12, 1),
            }.Dyn(TextBlock.ForegroundProperty, "XmlGutter");
            var code = new SelectableTextBlock
            {
                FontFamily = mono, FontSize = 12.5, Margin = new Avalonia.Thickness(0, 1),
                TextWrapping = TextWrapping.NoWrap,
            };
            foreach (var (text, kind) in l.Tokens)
            {
                var run = new Run(text);
                // A dynamic resource binding makes the colours follow theme changes without
                // rebuilding the rows.
                run.Bind(TextElement.ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(BrushKey(kind)));
                if (kind == XmlTok.Comment) run.FontStyle = FontStyle.Italic;
                code.Inlines!.Add(run);
            }
            // Truncated lines get an italic note with the number of hidden characters.
            if (l.Hidden > 0)
            {
                var note = new Run($"  … [{Fmt.Qty(l.Hidden)} weitere Zeichen ausgeblendet, z. B. Base64-Anlage – „Alles kopieren“ übernimmt den vollständigen Text]")
                {
                    FontStyle = FontStyle.Italic,
                };
                note.Bind(TextElement.ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentText"));
                code.Inlines!.Add(note);
            }
            Grid.SetColumn(code, 1);
            row.Children.Add(no);
            row.Children.Add(code);
            return row;
        }, supportsRecycling: true);

        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Avalonia.Thickness(20, 14, 20, 10) };
        head.Children.Add(new TextBlock { Text = $"Roh-XML · {Fmt.Qty(items.Count)} Zeilen", FontSize = 12, VerticalAlignment = VerticalAlignment.Center }
            .Dyn(TextBlock.ForegroundProperty, "TextMuted"));
        var b = new Button { Content = "Alles kopieren" }; b.Classes.Add("ghost");
        b.Click += (_, _) => copy();
        Grid.SetColumn(b, 1);
        head.Children.Add(b);

        var card = new Border
        {
            Margin = new Avalonia.Thickness(20, 0, 20, 20), CornerRadius = new CornerRadius(12),
            BorderThickness = new Avalonia.Thickness(1), Padding = new Avalonia.Thickness(0, 10),
            Child = list, ClipToBounds = true,
        }.Dyn(Border.BackgroundProperty, "BgPaper").Dyn(Border.BorderBrushProperty, "LineBrush");

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        root.Children.Add(head);
        Grid.SetRow(card, 1);
        root.Children.Add(card);
        return root;
    }
}
