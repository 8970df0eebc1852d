using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;
using WpfApplication = System.Windows.Application;

namespace AlriMex.Launcher;

/// <summary>
/// One chromeless window for both launcher and server admin. Title bar is fully
/// drawn by us (ShellView custom buttons); DWM only forwards resize hit-tests
/// via WindowChrome.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel vm;
    private System.Windows.Forms.NotifyIcon? tray;

    public MainWindow(MainViewModel vm)
    {
        this.vm = vm;
        InitializeComponent();

        // Fit the work area like the old WinForms auto-scale did: whole app at 1280x720 when possible.
        var wa = SystemParameters.WorkArea;
        // Scale never exceeds 1 and leaves a 4% margin. For example, a 1366x728 work area gives
        // min(1.0, 1.0245, 0.9707) = 0.9707, which makes the window about 1242x699.
        double scale = Math.Min(1.0, Math.Min(wa.Width * 0.96 / 1280.0, wa.Height * 0.96 / 720.0));
        Width = 1280 * scale;
        Height = 720 * scale;
        Chrome.CaptionHeight = 64 * scale; // title strip is draggable; buttons are not

        Shell.DataContext = vm;
        Shell.MinimizeRequested += () => WindowState = WindowState.Minimized;
        Shell.CloseRequested += Close;

        // Active only when shown and not minimized. Hiding to the tray fires IsVisibleChanged, not
        // StateChanged, so both handlers are needed.
        StateChanged += (_, _) => vm.SetWindowActive(WindowState != WindowState.Minimized && IsVisible);
        IsVisibleChanged += (_, _) => vm.SetWindowActive(WindowState != WindowState.Minimized && IsVisible);
        vm.GameStateChanged += OnGameState;

        SourceInitialized += (_, _) =>
        {
            int round = 2; // DWMWA_WINDOW_CORNER_PREFERENCE = 33, ROUND
            DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 33, ref round, sizeof(int));
        };
        Closing += OnClosing;
        Closed += (_, _) =>
        {
            vm.StopServer();
            tray?.Dispose();
        };
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>Server admin running → asks whether to quit, keep the server running from the tray, or cancel.</summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // With no server running, the window closes without a prompt.
        if (!vm.ServerRunning) return;
        var r = MessageBox.Show(this, vm.T["server_close_text"], vm.T["server_close_title"],
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        switch (r)
        {
            case MessageBoxResult.Yes: return; // Close → Closed handler stops the server
            // No cancels the close and hides to the tray, so the process and the server keep
            // running.
            case MessageBoxResult.No: e.Cancel = true; HideToTray(); break;
            // Cancel, or dismissing the box, keeps the window open.
            default: e.Cancel = true; break;
        }
    }

    private void OnGameState(PlayState state)
    {
        if (state == PlayState.Playing)
        {
            switch (vm.OnPlay)
            {
                case Core.OnPlayAction.Keep: break;
                case Core.OnPlayAction.Minimize: HideToTray(); break;
                // Goes through Close, so OnClosing still asks first if a server runs.
                case Core.OnPlayAction.Close: Close(); break;
            }
        }
        // Game window found → come back from the tray so the user can sign in.
        else if (state == PlayState.Ready && !IsVisible)
            RestoreFromTray();
    }

    public void HideToTray()
    {
        // The tray icon is created on first hide and reused afterwards. The Closed handler
        // disposes it.
        tray ??= CreateTray();
        tray.Visible = true;
        Hide();
    }

    public void RestoreFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
        // The icon is only hidden, so the next hide reuses it.
        if (tray is not null) tray.Visible = false;
    }

    private System.Windows.Forms.NotifyIcon CreateTray()
    {
        var stream = WpfApplication.GetResourceStream(
            new Uri("pack://application:,,,/Assets/alrimex.ico")).Stream;

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open AlriMex", null, (_, _) => RestoreFromTray());
        // Tray Exit also passes through OnClosing and may prompt again.
        menu.Items.Add("Exit", null, (_, _) => Close());

        var icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = new System.Drawing.Icon(stream),
            Text = "AlriMex",
            ContextMenuStrip = menu
        };
        icon.DoubleClick += (_, _) => RestoreFromTray();
        return icon;
    }
}
