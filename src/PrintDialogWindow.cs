/*
 * Builds a modal print dialog that fills its printer list from PrintService, preselects the
 * default printer and closes with true for "Drucken" or false for "Abbrechen". After the dialog
 * closes, the caller reads SelectedPrinter and Copies. The copies box is limited to 1–99.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace Pelvonor.ERechnung.Viewer;

/// <summary>Druck-Dialog: Drucker und Exemplare wählen.</summary>
public sealed class PrintDialogWindow : Window
{
    private readonly ComboBox printers = new() { MinWidth = 320, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly NumericUpDown copies = new()
    {
        Minimum = 1, Maximum = 99, Value = 1, Increment = 1, FormatString = "0",
        Width = 120, HorizontalAlignment = HorizontalAlignment.Left,
    };

    /// <summary>Gewählter Drucker oder <c>null</c> für den Standarddrucker.</summary>
    public string? SelectedPrinter => printers.SelectedItem as string;

    /// <summary>
    /// Value is a nullable decimal. A cleared box gives null, which falls back to one copy.
    /// </summary>
    public int Copies => (int)(copies.Value ?? 1);

    public PrintDialogWindow()
    {
        Title = "Drucken";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.Dyn(BackgroundProperty, "BgPaper");

        var all = PrintService.Printers();
        printers.ItemsSource = all;
        var def = PrintService.DefaultPrinter();
        // The default printer is preselected only if it appears in the list. Otherwise the first
        // entry is used. With an empty list this is null, so SelectedPrinter is null as well.
        printers.SelectedItem = def != null && all.Contains(def) ? def : all.FirstOrDefault();

        var panel = new StackPanel { Margin = new Avalonia.Thickness(26, 22), Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = "Rechnung drucken", FontSize = 18, FontWeight = Avalonia.Media.FontWeight.Bold });
        panel.Children.Add(new TextBlock { Text = "Gedruckt wird die lesbare Darstellung (A4).", FontSize = 12 }.Dyn(TextBlock.ForegroundProperty, "TextMuted"));
        panel.Children.Add(new TextBlock { Text = "Drucker", FontSize = 12, Margin = new Avalonia.Thickness(0, 12, 0, 0) }.Dyn(TextBlock.ForegroundProperty, "TextMuted"));
        panel.Children.Add(printers);
        panel.Children.Add(new TextBlock { Text = "Exemplare", FontSize = 12, Margin = new Avalonia.Thickness(0, 8, 0, 0) }.Dyn(TextBlock.ForegroundProperty, "TextMuted"));
        panel.Children.Add(copies);
        // An empty printer list happens on every non-Windows system and on Windows machines
        // without installed printers. A red hint points the user to PDF export instead.
        if (all.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Es wurde kein Drucker gefunden. Alternativ „Als PDF speichern“ verwenden.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            }.Dyn(TextBlock.ForegroundProperty, "ErrBrush"));
        }

        // With no printers the print button stays disabled, so the buttons can only close the
        // dialog with false.
        var print = new Button { Content = "Drucken" }; print.Classes.Add("primary"); print.IsEnabled = all.Count > 0;
        var cancel = new Button { Content = "Abbrechen" }; cancel.Classes.Add("ghost");
        print.Click += (_, _) => Close(true);
        cancel.Click += (_, _) => Close(false);
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Avalonia.Thickness(0, 16, 0, 0),
            Children = { cancel, print },
        });
        Content = panel;
    }
}
