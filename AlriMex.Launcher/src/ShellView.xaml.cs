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

    /// <summary>The current flag is selected when the list fills, but the player sees its mark only once it is in view.</summary>
    private void OnFlagSelected(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox { SelectedItem: { } item } list) list.ScrollIntoView(item);
    }

    /// <summary>The tail's newest line is its last, so every refresh keeps the box at its end.</summary>
    private void OnLogChanged(object sender, TextChangedEventArgs e) => ((TextBox)sender).ScrollToEnd();
}
