using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Pelvonor.ERechnung.Viewer;

/// <summary>
/// Info-Dialog des Viewers: großes Logo, Versions-Pill, Sektions-Blöcke und Links als anklickbare Knöpfe.
/// </summary>
public sealed class AboutWindow : Window
{
    public AboutWindow()
    {
        Title = "Info – Pelvonor E-Rechnung Viewer";
        Width = 640;
        // Width stays at 640 while the height is computed from the stacked content; with CanResize
        // false the user cannot change either.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // AssetLoader.Open reads the image from the embedded avares resources, so the constructor
        // fails if the asset is not packaged.
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Pelvonor-E-Rechnung-Viewer/Assets/pelvonor-256.png")));

        InvoiceViewBuilder.Dyn(this, BackgroundProperty, "BgPaper");

        var root = new StackPanel { Margin = new Thickness(34, 28, 34, 26), Spacing = 6 };

        // große Logo-Wortmarke
        root.Children.Add(new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://Pelvonor-E-Rechnung-Viewer/Assets/pelvonor-logo.png"))),
            Height = 58,
            HorizontalAlignment = HorizontalAlignment.Left
        });

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 16, 0, 0) };
        titleRow.Children.Add(new TextBlock { Text = "Pelvonor E-Rechnung Viewer", FontSize = 22, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center });
        // The corner radius of 20 is larger than half the height of a 12-point line with 3 px
        // padding, so the border's short ends round off into a pill around the version text.
        titleRow.Children.Add(InvoiceViewBuilder.Dyn(new Border
        {
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(10, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = InvoiceViewBuilder.Dyn(new TextBlock { Text = "Version " + CompanyInfo.Version, FontSize = 12, FontWeight = FontWeight.SemiBold },
                TextBlock.ForegroundProperty, "AccentText")
        }, Border.BackgroundProperty, "AccentSoft"));

        root.Children.Add(titleRow);
        root.Children.Add(InvoiceViewBuilder.Dyn(
            new TextBlock { Text = "© 2026 Pelvonor IT & Service GmbH. Alle Rechte vorbehalten.", FontSize = 12 },
            TextBlock.ForegroundProperty, "TextMuted"));

        root.Children.Add(Divider());
        // The left column is fixed at 230 px and the right takes the rest: 640 minus the 34 px
        // side margins on each side leaves 572, so about 342 px go to the links.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("230,*") };
        var left = new StackPanel { Spacing = 2 };
        left.Children.Add(Caption("HERSTELLER"));
        left.Children.Add(new TextBlock { Text = "Pelvonor IT & Service GmbH", FontWeight = FontWeight.SemiBold, FontSize = 14, Margin = new Thickness(0, 2, 0, 0) });
        left.Children.Add(Soft("Musterstraße 1"));
        left.Children.Add(Soft("12345 Musterstadt"));
        left.Children.Add(Soft("Telefon 0000 000 000 0"));
        grid.Children.Add(left);

        var right = new StackPanel { Spacing = 4 };
        right.Children.Add(Caption("KONTAKT & LINKS"));
        right.Children.Add(Link("Website: www.pelvonor-it-service.example", "https://www.pelvonor-it-service.example/"));
        right.Children.Add(Link("E-Mail: info@pelvonor-it-service.example", "mailto:info@pelvonor-it-service.example"));
        right.Children.Add(Link("E-Rechnung-Portal: erechnung.pelvonor-it-service.example", "https://erechnung.pelvonor-it-service.example/"));
        right.Children.Add(Link("Impressum", "https://www.pelvonor-it-service.example/impressum/"));
        // Without this the right panel would stay in column 0 and overlap the left one, which uses
        // the default column.
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        root.Children.Add(grid);

        root.Children.Add(Divider());
        root.Children.Add(P("Kostenlos. Läuft vollständig offline: Es werden keine Daten übertragen, es gibt keine Telemetrie und keine Update-Abfrage."));
        root.Children.Add(P("Die Plausibilitätsprüfung prüft nur Pflichtangaben und Summen. Sie ist keine amtliche KoSIT-Validierung und ersetzt sie nicht. Das PDF aus „Als PDF speichern“ ist eine lesbare Darstellung – maßgeblich ist die strukturierte XML-Datei."));
        root.Children.Add(InvoiceViewBuilder.Dyn(new TextBlock
        {
            Text = "Verwendete Komponenten: Avalonia UI (MIT) · SkiaSharp (MIT) · PdfPig (Apache-2.0) · System.Drawing.Common (MIT) · Schrift Inter (SIL Open Font License 1.1) · .NET Runtime (MIT)",
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        }, TextBlock.ForegroundProperty, "TextMuted"));

        var close = new Button { Content = "Schließen", Classes = { "primary" }, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        close.Click += (_, _) => Close();
        root.Children.Add(close);

        // Content is assigned only after the stack is complete, so the window measures its height
        // from the full set of children.
        Content = root;
    }

    /// <summary>
    /// Public and static, so any window can create the same styled link button.
    /// </summary>
    public static Button Link(string text, string target)
    {
        var btn = new Button
        {
            Content = InvoiceViewBuilder.Dyn(new TextBlock { Text = text, FontSize = 13, TextDecorations = TextDecorations.Underline }, TextBlock.ForegroundProperty, "AccentText"),
            Classes = { "link" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(0, 1),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // For mail links the seven-character prefix "mailto:" is cut off, so "mailto:x@y" shows
        // "x@y" after the German prompt; any other target appears unchanged.
        ToolTip.SetTip(btn, target.StartsWith("mailto:") ? "E-Mail schreiben an " + target[7..] : target);
        // The raw target, including a mailto prefix, is passed on as given.
        btn.Click += (_, _) => CompanyInfo.OpenExternal(target);
        return btn;
    }

    /// <summary>
    /// The line is just a 1 px high border whose background key LineBrush supplies the color, with
    /// 12 px spacing above and below.
    /// </summary>
    private static Border Divider() => InvoiceViewBuilder.Dyn(new Border { Height = 1, Margin = new Thickness(0, 12) }, Border.BackgroundProperty, "LineBrush");
    private static TextBlock Caption(string t) => InvoiceViewBuilder.Dyn(new TextBlock { Text = t, FontSize = 11, FontWeight = FontWeight.SemiBold, LetterSpacing = 0.8, Margin = new Thickness(0, 0, 0, 2) }, TextBlock.ForegroundProperty, "AccentText");
    private static TextBlock Soft(string t) => InvoiceViewBuilder.Dyn(new TextBlock { Text = t, FontSize = 13 }, TextBlock.ForegroundProperty, "TextSoft");
    /// <summary>
    /// Paragraphs wrap within the window width, and the wrapped height feeds into the window's
    /// computed height.
    /// </summary>
    private static TextBlock P(string t) => InvoiceViewBuilder.Dyn(new TextBlock { Text = t, TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Margin = new Thickness(0, 4, 0, 0) }, TextBlock.ForegroundProperty, "TextSoft");
}
