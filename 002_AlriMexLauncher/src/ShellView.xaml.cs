using System.Windows;
using System.Windows.Controls;

namespace AlriMex.Launcher;

/// <summary>
/// Every view of the launcher under its own title bar. The window's minimize and close belong to
/// the window, so the title-bar buttons only raise these events and MainWindow decides.
/// </summary>
public partial class ShellView : UserControl
{
    public event Action? MinimizeRequested;
    public event Action? CloseRequested;

    public ShellView() => InitializeComponent();

    private void OnMinimize(object sender, RoutedEventArgs e) => MinimizeRequested?.Invoke();
    private void OnClose(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();
}
