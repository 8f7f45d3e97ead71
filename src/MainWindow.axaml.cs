/*
 * Main viewer window that loads e-invoice files and shows each one as a tab, with either a
 * rendered invoice view or highlighted XML. Files come from the picker, drag and drop, the recent
 * list or outside callers, and all of them pass through OpenPathsAsync. That method parses off the
 * UI thread and hands each result to AddDocument for validation and block building. Activate then
 * sets the shared current tab, shows it, redraws the strip and refreshes button states. The save,
 * print and copy commands read the tabs list and current, and return early when no tab is current.
 * They report through a footer message that resets after six seconds, or through an error banner.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace Pelvonor.ERechnung.Viewer;

public partial class MainWindow : Window
{
    /// <summary>Anzeigeversion = Assembly-Version.</summary>
    public static string VersionString
    {
        get
        {
            var v = typeof(MainWindow).Assembly.GetName().Version;
            return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>
    /// Tabs in strip order; Ctrl+Tab cycling and the choice of neighbour on close both depend on
    /// this order, and current is either null or one of these entries.
    /// </summary>
    private readonly List<DocTab> tabs = new();
    private DocTab? current;
    /// <summary>
    /// Holds the pending footer reset so that a newer info message can cancel the timer of an older
    /// one.
    /// </summary>
    private CancellationTokenSource? infoCts;

    public MainWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version " + VersionString;
        FooterLink.Click += (_, _) => CompanyInfo.OpenExternal("https://www.musterfirma.example/");

        // Drag & Drop
        DragDrop.SetAllowDrop(this, true);
        // DragEnter and DragOver share one handler, so the overlay and copy effect appear from the
        // first entry; Direct|Bubble also catches events raised on child controls.
        AddHandler(DragDrop.DragEnterEvent, OnDragOver,
            Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragOverEvent, OnDragOver,
            Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => DropOverlay.IsVisible = false,
            Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop,
            Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);

        // Verdrahtung
        BtnOpen.Click += async (_, _) => await PickFilesAsync();
        BtnOpenBig.Click += async (_, _) => await PickFilesAsync();
        BtnPdf.Click += async (_, _) => await SavePdfAsync();
        BtnPrint.Click += async (_, _) => await PrintAsync();
        BtnXmlSave.Click += async (_, _) => await SaveXmlAsync();
        // The mode is stored on the tab, so each tab keeps its own invoice/XML choice when the
        // user switches back to it.
        BtnXml.Click += (_, _) =>
        {
            if (current is not null)
            {
                current.XmlMode = BtnXml.IsChecked == true;
                Show(current);
            }
        };
        BtnTheme.Click += (_, _) => CycleTheme();
        BtnAbout.Click += async (_, _) => await new AboutWindow().ShowDialog(this);
        BannerClose.Click += (_, _) => Banner.IsVisible = false;

        // Tunnel: the window's keyboard navigation would otherwise take Ctrl+Tab before this handler.
        AddHandler(KeyDownEvent, OnKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // No tab exists yet, so the UpdateState call below disables every document command.
        UpdateThemeButton();
        RefreshRecent();
        UpdateState();
    }

    // ---------- Öffnen ----------
    public async Task OpenPathsAsync(IEnumerable<string> paths)
    {
        var errors = new List<string>();
        DocTab? last = null;
        foreach (var p in paths)
        {
            // bereits offen? → nur anzeigen
            var existing = tabs.FirstOrDefault(t =>
                string.Equals(t.Loaded.SourcePath, p, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                last = existing;
                continue;
            }
            try
            {
                // Parsing runs on a worker thread; after the await, AddDocument and the settings
                // update continue in the caller's context.
                var li = await Task.Run(() => InvoiceReader.LoadFile(p));
                last = AddDocument(li);
                // Only files that loaded successfully enter the recent list.
                App.Settings.AddRecent(p);
            }
            catch (InvoiceFormatException fe)
            {
                // Errors are collected instead of thrown, so one bad file doesn't stop the others;
                // each line reads „name“: message.
                errors.Add($"„{Path.GetFileName(p)}“: {fe.Message}");
            }
            catch (Exception ex)
            {
                errors.Add($"„{Path.GetFileName(p)}“: {ex.Message}");
            }
        }
        // Settings are saved once after the loop rather than per file.
        App.Settings.Save();
        RefreshRecent();
        // last is the final path that loaded or was already open, so opening three files shows the
        // third; if all fail, the view stays unchanged and only the banner appears.
        if (last is not null)
        {
            // The banner is hidden before the errors are checked, so a mixed result still ends
            // with the failures showing.
            Banner.IsVisible = false;
            Activate(last);
        }
        if (errors.Count > 0)
            ShowError(string.Join("\n", errors));
    }

    /// <summary>
    /// Takes an already parsed invoice; unlike OpenPathsAsync it does no duplicate check and adds
    /// no recent entry.
    /// </summary>
    public DocTab OpenLoaded(LoadedInvoice li)
    {
        var doc = AddDocument(li);
        Activate(doc);
        return doc;
    }

    private DocTab AddDocument(LoadedInvoice li)
    {
        // Validation runs once per document at load, and its results feed both the presentation
        // blocks and the invoice view built later in Show.
        var checks = Validator.Check(li.Invoice);
        // Only data is stored here; the view controls are built lazily in Show the first time each
        // mode is shown.
        var tab = new DocTab
        {
            Loaded = li,
            Blocks = InvoicePresenter.Build(li.Invoice, checks, showRaw: false),
            Checks = checks
        };
        tabs.Add(tab);
        return tab;
    }

    private async Task PickFilesAsync()
    {
        var opts = new FilePickerOpenOptions
        {
            Title = "E-Rechnung öffnen",
            AllowMultiple = true,
            FileTypeFilter = new FilePickerFileType[]
            {
                new("E-Rechnungen (XML, PDF)") { Patterns = new[] { "*.xml", "*.pdf" } },
                new("XML-Dateien") { Patterns = new[] { "*.xml" } },
                new("PDF-Dateien (ZUGFeRD / Factur-X)") { Patterns = new[] { "*.pdf" } },
                new("Alle Dateien") { Patterns = new[] { "*" } }
            }
        };
        var last = App.Settings.LastDirectory;
        // The remembered folder is only suggested if it still exists.
        if (!string.IsNullOrEmpty(last) && Directory.Exists(last))
            opts.SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(last);
        var files = await StorageProvider.OpenFilePickerAsync(opts);
        // Entries without a local path are dropped; Cast<string> only narrows the nullable type
        // after that filter.
        var paths = files.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).Cast<string>().ToList();
        if (paths.Count > 0)
            await OpenPathsAsync(paths);
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Only file drags are accepted; anything else gets no drop effect and hides the overlay.
        var has = e.Data.Contains(DataFormats.Files);
        e.DragEffects = has ? DragDropEffects.Copy : DragDropEffects.None;
        DropOverlay.IsVisible = has;
        e.Handled = true;
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        DropOverlay.IsVisible = false;
        var items = e.Data.GetFiles();
        // With no file list the drop returns without marking the event handled.
        if (items is null) return;
        var paths = items.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).Cast<string>().ToList();
        e.Handled = true;
        if (paths.Count > 0)
            await OpenPathsAsync(paths);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Every shortcut requires Ctrl; Shift is read only for Tab.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
        switch (e.Key)
        {
            case Key.O:
                // The key handler is synchronous, so the async commands are started and their
                // tasks discarded.
                _ = PickFilesAsync();
                e.Handled = true;
                break;
            case Key.P:
                _ = PrintAsync();
                e.Handled = true;
                break;
            case Key.S:
                _ = SavePdfAsync();
                e.Handled = true;
                break;
            case Key.U:
                if (current is not null)
                {
                    // Ctrl+U flips the toggle button itself, so the button and the tab's mode stay
                    // in step, as they do after a click.
                    BtnXml.IsChecked = !(BtnXml.IsChecked == true);
                    current.XmlMode = BtnXml.IsChecked == true;
                    Show(current);
                }
                e.Handled = true;
                break;
            case Key.W:
                if (current is not null) CloseTab(current);
                e.Handled = true;
                break;
            case Key.Tab:
                // Needs at least two tabs; otherwise Handled stays false and Ctrl+Tab reaches
                // normal focus navigation.
                if (tabs.Count > 1 && current is not null)
                {
                    int idx = tabs.IndexOf(current);
                    int dir = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1;
                    // Adding tabs.Count keeps the index non-negative: with 3 tabs, Shift from
                    // index 0 gives (0-1+3)%3 = 2, and forward from 2 gives (2+1+3)%3 = 0.
                    Activate(tabs[(idx + dir + tabs.Count) % tabs.Count]);
                    e.Handled = true;
                }
                break;
        }
    }

    // ---------- Anzeige ----------
    private void Activate(DocTab tab)
    {
        current = tab;
        // Show doesn't set IsChecked, so the toggle is synced from the tab first.
        BtnXml.IsChecked = tab.XmlMode;
        Show(tab);
        RebuildTabs();
        UpdateState();
    }

    private void Show(DocTab tab)
    {
        Title = tab.Title + " – Pelvonor E-Rechnung Viewer";
        if (tab.XmlMode)
        {
            // ??= builds the XML view once per tab and reuses it; the copy callback captures this
            // tab rather than whichever tab is current later.
            tab.XmlControl ??= XmlHighlighter.Build(tab.Loaded.XmlText, () => CopyXmlAsync(tab));
            XmlHost.Content = tab.XmlControl;
            XmlHost.IsVisible = true;
            DocScroll.IsVisible = false;
        }
        else
        {
            // Also built once per tab; attachment links in the view call back into
            // SaveAttachmentAsync.
            tab.InvoiceControl ??= InvoiceViewBuilder.BuildDocument(tab.Loaded.Invoice, tab.Blocks, tab.Checks,
                a => SaveAttachmentAsync(a));
            DocHost.Content = tab.InvoiceControl;
            DocScroll.IsVisible = true;
            XmlHost.IsVisible = false;
            // The invoice view scrolls to the top on every show, including when switching back
            // from XML.
            DocScroll.Offset = new Avalonia.Vector(0, 0);
        }
        EmptyState.IsVisible = false;
        BtnXml.Content = tab.XmlMode ? "Rechnung anzeigen" : "XML anzeigen";
    }

    private void RebuildTabs()
    {
        // The strip is rebuilt from tabs each time; each handler captures its tab object, not an
        // index, so it stays correct after other tabs close.
        TabStrip.Children.Clear();
        TabBar.IsVisible = tabs.Count > 0;
        foreach (var tab in tabs)
        {
            var txt = new TextBlock
            {
                Text = tab.Title,
                MaxWidth = 220,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            var close = new Button
            {
                Content = "✕",
                Classes = { "close" },
                FontSize = 10
            };
            ToolTip.SetTip(close, "Schließen (Strg+W)");
            var inner = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
            inner.Children.Add(txt);
            inner.Children.Add(close);
            var btn = new Button { Content = inner, Classes = { "tab" } };
            // The active class marks the current tab for styling.
            if (tab == current) btn.Classes.Add("active");
            // The tooltip falls back to SourceName when there is no source path.
            ToolTip.SetTip(btn, tab.Loaded.SourcePath ?? tab.Loaded.SourceName);
            btn.Click += (_, _) => Activate(tab);
            // Marking the click handled keeps it from bubbling to the tab button, which would
            // otherwise activate the tab being closed.
            close.Click += (_, ev) => { ev.Handled = true; CloseTab(tab); };
            TabStrip.Children.Add(btn);
        }
    }

    private void CloseTab(DocTab t)
    {
        // The index is read before removal so the neighbour can be chosen afterwards.
        int idx = tabs.IndexOf(t);
        tabs.Remove(t);
        // The last tab was closed: every view is cleared and the empty state is shown.
        if (tabs.Count == 0)
        {
            current = null;
            DocHost.Content = null;
            XmlHost.Content = null;
            DocScroll.IsVisible = false;
            XmlHost.IsVisible = false;
            EmptyState.IsVisible = true;
            Title = "Pelvonor E-Rechnung Viewer";
            BtnXml.IsChecked = false;
            RebuildTabs();
            UpdateState();
        }
        // Closing a tab that is not shown keeps the shown one and only redraws the strip.
        else if (t != current) RebuildTabs();
        else
        {
            // Math.Min picks the tab that slid into the closed slot, or the new last tab: closing
            // index 2 of 3 leaves 2 tabs and selects min(2, 1) = 1.
            Activate(tabs[Math.Min(idx, tabs.Count - 1)]);
        }
    }

    private void UpdateState()
    {
        bool any = current is not null;
        // The chained assignment enables or disables all four document buttons together.
        BtnXml.IsEnabled = BtnXmlSave.IsEnabled = BtnPdf.IsEnabled = BtnPrint.IsEnabled = any;
        // The label says when the XML was taken from a PDF.
        BtnXmlSave.Content = current?.Loaded.FromPdf == true ? "XML speichern (aus PDF)" : "XML speichern";
    }

    private void ShowError(string text)
    {
        BannerText.Text = text;
        Banner.IsVisible = true;
    }

    // ---------- Zuletzt / Design ----------
    private void RefreshRecent()
    {
        RecentList.Children.Clear();
        // Entries whose files no longer exist are skipped, though not removed from settings; at
        // most six are shown, in stored order.
        var items = App.Settings.Recent.Where(File.Exists).Take(6).ToList();
        RecentPanel.IsVisible = items.Count > 0;
        foreach (var p in items)
        {
            var b = new Button
            {
                Classes = { "link" },
                Padding = new Avalonia.Thickness(0, 3),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
            };
            b.Content = InvoiceViewBuilder.Dyn(new TextBlock
            {
                Text = Path.GetFileName(p),
                FontSize = 13,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                MaxWidth = 420
            }, TextBlock.ForegroundProperty, "AccentText");
            ToolTip.SetTip(b, p);
            // A click goes through OpenPathsAsync, so an already open file is just selected.
            b.Click += async (_, _) => await OpenPathsAsync(new[] { p });
            RecentList.Children.Add(b);
        }
    }

    private void CycleTheme()
    {
        // Cycles auto → light → dark → auto; any unknown value falls back to auto.
        App.Settings.Theme = App.Settings.Theme switch
        {
            "auto" => "light",
            "light" => "dark",
            _ => "auto"
        };
        App.ApplyTheme(App.Settings.Theme);
        App.Settings.Save();
        UpdateThemeButton();
    }

    private void UpdateThemeButton()
    {
        // Unknown values display as Auto, matching CycleTheme's fallback.
        BtnTheme.Content = "Design: " + App.Settings.Theme switch
        {
            "light" => "Hell",
            "dark" => "Dunkel",
            _ => "Auto"
        };
    }

    /// <summary>
    /// Public counterpart of the XML toggle; it does nothing when no tab is open.
    /// </summary>
    public void SetXmlMode(bool on)
    {
        if (current is null) return;
        current.XmlMode = on;
        BtnXml.IsChecked = on;
        Show(current);
    }

    /// <summary>
    /// Applies and stores the mode in memory; unlike CycleTheme, it doesn't call Save itself.
    /// </summary>
    public void SetTheme(string mode)
    {
        App.Settings.Theme = mode;
        App.ApplyTheme(mode);
        UpdateThemeButton();
    }

    // ---------- Speichern ----------
    private static string Safe(string s)
    {
        // Each character that is invalid in file names becomes an underscore, then the result is
        // trimmed, e.g. "Rechnung_A/17" → "Rechnung_A_17" where '/' is invalid.
        foreach (char c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        return s.Trim();
    }

    private async Task SavePdfAsync()
    {
        if (current is null) return;
        var inv = current.Loaded.Invoice;
        // When the invoice has no number, the source file name without its extension is used.
        string defName = (inv.IsCreditNote ? "Gutschrift" : "Rechnung") + "_" +
                         (inv.Number ?? Path.GetFileNameWithoutExtension(current.Loaded.SourceName));
        defName = Safe(defName) + ".pdf";
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Lesbare Rechnung als PDF speichern",
            SuggestedFileName = defName,
            DefaultExtension = "pdf",
            FileTypeChoices = new[] { new FilePickerFileType("PDF-Dokument") { Patterns = new[] { "*.pdf" } } }
        });
        if (file is null) return;
        try
        {
            using var renderer = new PdfRenderer(inv);
            await using var s = await file.OpenWriteAsync();
            // Truncates an existing file so that shorter new content leaves no old bytes at the
            // end.
            s.SetLength(0);
            renderer.SavePdf(s, (inv.IsCreditNote ? "Gutschrift" : "Rechnung") + " " + inv.Number);
            ShowInfo("PDF gespeichert: " + file.Name);
        }
        catch (Exception ex)
        {
            ShowError("Das PDF konnte nicht gespeichert werden: " + ex.Message);
        }
    }

    private async Task SaveXmlAsync()
    {
        if (current is null) return;
        var li = current.Loaded;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "XML-Datei speichern",
            SuggestedFileName = Safe(li.SuggestedXmlFileName),
            DefaultExtension = "xml",
            FileTypeChoices = new[] { new FilePickerFileType("XML-Datei") { Patterns = new[] { "*.xml" } } }
        });
        if (file is null) return;
        try
        {
            await using var s = await file.OpenWriteAsync();
            s.SetLength(0);
            // Writes the stored original bytes rather than XmlText, so encoding and whitespace
            // stay exactly as loaded.
            await s.WriteAsync(li.XmlBytes); // byte-genau unverändert
            ShowInfo($"XML gespeichert: {file.Name} (unverändert, {InvoiceViewBuilder.FormatSize(li.XmlBytes.Length)})");
        }
        catch (Exception ex)
        {
            ShowError("Die XML-Datei konnte nicht gespeichert werden: " + ex.Message);
        }
    }

    private async Task SaveAttachmentAsync(InvoiceAttachment a)
    {
        // Attachments without data do nothing; the dialog offers no type filter and relies on the
        // suggested name.
        if (a.Data is null) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Anlage speichern",
            SuggestedFileName = a.SuggestedFileName
        });
        if (file is null) return;
        try
        {
            await using var s = await file.OpenWriteAsync();
            s.SetLength(0);
            await s.WriteAsync(a.Data);
            ShowInfo("Anlage gespeichert: " + file.Name);
        }
        catch (Exception ex)
        {
            ShowError("Die Anlage konnte nicht gespeichert werden: " + ex.Message);
        }
    }

    private async Task CopyXmlAsync(DocTab t)
    {
        var cb = Clipboard; // Unterklasse Window → Clipboard direkt nutzbar
        if (cb is not null)
            await cb.SetTextAsync(t.Loaded.XmlText);
        ShowInfo("XML in die Zwischenablage kopiert.");
    }

    private async Task PrintAsync()
    {
        if (current is null) return;
        var inv = current.Loaded.Invoice;
        try
        {
            // A dialog result of false or a cancel returns without any message.
            var dlg = new PrintDialogWindow();
            bool ok = await dlg.ShowDialog<bool>(this);
            if (!ok) return;
            string? printer = dlg.SelectedPrinter;
            int copies = dlg.Copies;
            string title = (inv.IsCreditNote ? "Gutschrift" : "Rechnung") + " " + inv.Number;
            // Printer and copies are read from the dialog before printing moves to a worker
            // thread; exceptions there are rethrown at the await and reported below.
            await Task.Run(() => PrintService.Print(inv, printer, copies, title));
            ShowInfo("An den Drucker gesendet.");
        }
        catch (Exception ex)
        {
            ShowError("Drucken nicht möglich: " + ex.Message +
                      "\nTipp: „Als PDF speichern“ und die PDF-Datei drucken.");
        }
    }

    private void ShowInfo(string text)
    {
        FooterText.Text = text;
        // Cancelling the previous timer keeps its reset from clearing this newer message.
        infoCts?.Cancel();
        infoCts = new CancellationTokenSource();
        var token = infoCts.Token;
        // The continuation runs even when the delay was cancelled, which is why the token is
        // checked again inside it.
        Task.Delay(6000, token).ContinueWith(_ =>
        {
            if (!token.IsCancellationRequested)
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    FooterText.Text = " · Offline – keine Datenübertragung, keine Telemetrie");
        });
    }

}
