using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace Pelvonor.ERechnung.Viewer.Tests;

public class ViewerTests
{
    [AvaloniaFact]
    public void Window_opens_in_empty_state_with_version_in_footer()
    {
        var w = new MainWindow();
        w.Show();
        Assert.True(w.FindControl<Border>("EmptyState")!.IsVisible);
        Assert.False(w.FindControl<Border>("TabBar")!.IsVisible);
        Assert.Matches(@"^Version \d+\.\d+\.\d+$", w.FindControl<TextBlock>("VersionText")!.Text);
    }
}
