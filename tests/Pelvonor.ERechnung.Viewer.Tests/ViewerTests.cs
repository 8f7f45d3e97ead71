/*
 * Drives the real MainWindow headlessly. Tests open files, press shortcuts, click buttons and drop
 * files, then read named controls, the window title, the saved settings and the clipboard. Two
 * pure helpers, XmlHighlighter.Tokenize and InvoiceViewBuilder.FormatSize, are tested without a
 * window. App.Settings is shared across tests, so a test that depends on a setting sets it first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;

namespace Pelvonor.ERechnung.Viewer.Tests;

public class ViewerTests
{
    static MainWindow NewWindow()
    {
        var w = new MainWindow();
        // The window is shown so that key presses and drag events reach it.
        w.Show();
        return w;
    }

    /// <summary>
    /// The null-forgiving lookup throws on use if a control name does not exist.
    /// </summary>
    static T Get<T>(MainWindow w, string name) where T : Control => w.FindControl<T>(name)!;

    static int TabCount(MainWindow w) => Get<StackPanel>(w, "TabStrip").Children.Count;

    [AvaloniaFact]
    public void Window_opens_in_empty_state_with_version_in_footer()
    {
        var w = NewWindow();
        Assert.True(Get<Border>(w, "EmptyState").IsVisible);
        Assert.False(Get<Border>(w, "TabBar").IsVisible);
        Assert.False(Get<Button>(w, "BtnPdf").IsEnabled);
        Assert.Matches(@"^Version \d+\.\d+\.\d+$", Get<TextBlock>(w, "VersionText").Text);
    }

    [AvaloniaFact]
    public void Design_cycles_auto_light_dark_and_is_saved()
    {
        // The theme is reset to "auto" so the cycle below starts from a known state.
        App.Settings.Theme = "auto";
        var w = NewWindow();
        var btn = Get<Button>(w, "BtnTheme");
        foreach (var (theme, label) in new[] { ("light", "Hell"), ("dark", "Dunkel"), ("auto", "Auto") })
        {
            btn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal("Design: " + label, btn.Content);
            // AppSettings.Load rereads the settings file, which proves each click is saved
            // immediately.
            Assert.Equal(theme, AppSettings.Load().Theme);
        }
    }

    [Fact]
    public void Tokenize_colours_tags_attributes_values_comments_and_cuts_long_lines()
    {
        // The second input line has 1500 characters, while the first line checks that a comment's
        // opening marker and its body come out as separate Comment tokens.
        var lines = XmlHighlighter.Tokenize("<a x=\"1\"><!-- c -->t</a>\n" + new string('z', 1500));
        Assert.Equal(
            new (string, XmlTok)[]
            {
                ("<", XmlTok.Punct), ("a", XmlTok.Tag), (" ", XmlTok.Text), ("x", XmlTok.Attr), ("=", XmlTok.Punct),
                ("\"1\"", XmlTok.Value), (">", XmlTok.Punct), ("<!--", XmlTok.Comment), (" c -->", XmlTok.Comment),
                ("t", XmlTok.Text), ("</", XmlTok.Punct), ("a", XmlTok.Tag), (">", XmlTok.Punct),
            },
            lines[0].Tokens);
        // 1500 − 300 hidden characters means MaxLine is 1200 visible characters.
        Assert.Equal(300, lines[1].Hidden);
        Assert.Equal(XmlHighlighter.MaxLine, lines[1].Tokens.Sum(t => t.Text.Length));
    }

    /// <summary>
    /// The decimal comma in "1,5 KB" comes from German formatting. 1048575 bytes is 1023.999 KB,
    /// which shows as "1024 KB", and the unit changes only at 1048576.
    /// </summary>
    [Theory]
    [InlineData(1023, "1023 Byte")]
    [InlineData(1024, "1 KB")]
    [InlineData(1536, "1,5 KB")]
    [InlineData(1048575, "1024 KB")]
    [InlineData(1048576, "1 MB")]
    public void FormatSize_switches_units_at_powers_of_1024(long n, string text)
        => Assert.Equal(text, InvoiceViewBuilder.FormatSize(n));

    [AvaloniaFact]
    public async Task Opening_shows_one_tab_per_document_and_ctrl_w_returns_to_empty_state()
    {
        var w = NewWindow();
        string ubl = TestApp.Sample("ubl-invoice.xml"), cii = TestApp.Sample("cii-invoice.xml");
        await w.OpenPathsAsync(new[] { ubl, cii });
        // Reopening a file that is already open adds no tab, and the title shows the UBL invoice
        // again.
        await w.OpenPathsAsync(new[] { ubl });
        Assert.Equal(2, TabCount(w));
        Assert.StartsWith("RE-2026-0042 – ", w.Title);

        // Ctrl+Tab moves to the next tab, which is the CII invoice.
        w.KeyPress(Key.Tab, RawInputModifiers.Control);
        Assert.StartsWith("R-CII-1001 – ", w.Title);
        w.KeyPress(Key.W, RawInputModifiers.Control);
        Assert.Equal(1, TabCount(w));
        Assert.StartsWith("RE-2026-0042 – ", w.Title);
        // Closing the last tab brings back the empty state and the plain window title.
        w.KeyPress(Key.W, RawInputModifiers.Control);
        Assert.True(Get<Border>(w, "EmptyState").IsVisible);
        Assert.Equal("Pelvonor E-Rechnung Viewer", w.Title);
        // Opened files go into the recent list, which the empty state then displays.
        Assert.Contains(App.Settings.Recent, p => p == ubl);
        Assert.True(Get<StackPanel>(w, "RecentPanel").IsVisible);
    }

    [AvaloniaFact]
    public async Task Ctrl_u_shows_the_xml_and_copy_puts_all_of_it_on_the_clipboard()
    {
        var w = NewWindow();
        await w.OpenPathsAsync(new[] { TestApp.Sample("cii-invoice.xml") });
        // Ctrl+U swaps the document view for the XML view.
        w.KeyPress(Key.U, RawInputModifiers.Control);
        var xml = Get<ContentControl>(w, "XmlHost");
        Assert.True(xml.IsVisible);
        Assert.False(Get<ScrollViewer>(w, "DocScroll").IsVisible);
        var copy = xml.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Alles kopieren"));
        copy.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The copy button puts the whole file text on the clipboard, unchanged.
        Assert.Equal(File.ReadAllText(TestApp.Sample("cii-invoice.xml")), await w.Clipboard!.GetTextAsync());
    }

    [AvaloniaFact]
    public async Task A_broken_file_shows_in_the_banner_while_the_rest_of_the_batch_opens()
    {
        var bad = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        File.WriteAllText(bad, "<Invoice><unclosed></Invoice>");
        var w = NewWindow();
        // The broken file comes first to show that its failure does not stop the PDF from opening.
        await w.OpenPathsAsync(new[] { bad, TestApp.Sample("zugferd.pdf") });
        Assert.Equal(1, TabCount(w));
        Assert.Equal("XML speichern (aus PDF)", Get<Button>(w, "BtnXmlSave").Content);
        Assert.True(Get<Border>(w, "Banner").IsVisible);
        Assert.StartsWith($"„{Path.GetFileName(bad)}“: ", Get<SelectableTextBlock>(w, "BannerText").Text);
    }

    [AvaloniaFact]
    public async Task Dropping_a_file_opens_it()
    {
        var w = NewWindow();
        // The managed storage provider set up in TestApp can build a storage item from a real
        // path.
        var file = await w.StorageProvider.TryGetFileFromPathAsync(TestApp.Sample("ubl-creditnote.xml"));
        Assert.NotNull(file);
        var data = new DataObject();
        data.Set(DataFormats.Files, new IStorageItem[] { file });
        // A DragEnter is sent before the Drop, as a real drag would do.
        w.DragDrop(new Point(300, 300), RawDragEventType.DragEnter, data, DragDropEffects.Copy, RawInputModifiers.None);
        w.DragDrop(new Point(300, 300), RawDragEventType.Drop, data, DragDropEffects.Copy, RawInputModifiers.None);
        // The drop opens the file asynchronously, so the test polls for up to 100 × 20 ms = 2 s
        // until a tab appears.
        for (int i = 0; i < 100 && TabCount(w) == 0; i++)
            await Task.Delay(20);
        Assert.Equal(1, TabCount(w));
        Assert.StartsWith("GS-2026-0007 – ", w.Title);
    }
}
