/*
 * Renders the shell offscreen to one PNG per demo state. For each Views entry it builds a fresh
 * ShellView bound to MainViewModel.Demo, clips it in a 14-radius rounded border at a fixed
 * 1280x720, runs layout, and yields once to the dispatcher. It then lays out again and writes the
 * bitmap. Application.Current must exist because its dispatcher is used.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfApplication = System.Windows.Application;

namespace AlriMex.Launcher;

/// <summary>
/// Headless visual-verification renderer: builds the real ShellView shell with
/// demo state, renders it to PNG in-process (no screen dependency).
/// </summary>
public static class Screenshots
{
    /// <summary>
    /// The numeric prefix makes the files sort in view order; the second value is the state key
    /// passed to MainViewModel.Demo.
    /// </summary>
    private static readonly (string File, string View)[] Views =
    {
        ("01_login", "login"), ("02_nick", "nick"), ("03_home", "home"),
        ("04_updating", "updating"), ("05_banned", "banned"), ("06_admin", "admin"),
        ("07_settings", "settings"), ("08_admin_ban", "admin_ban"),
        ("09_maintenance", "maintenance"), ("10_offline", "offline"),
        ("11_server", "server"), ("12_flag_picker", "flag"),
        ("13_flag_search", "flag_search"), ("14_flag_current", "flag_current")
    };

    /// <summary>
    /// Creates the directory if needed; File.Create overwrites any PNG of the same name.
    /// </summary>
    public static void Render(string directory)
    {
        Directory.CreateDirectory(directory);
        foreach (var (file, view) in Views)
        {
            var shell = new ShellView { DataContext = MainViewModel.Demo(view) };
            // match the real window's rounded corners
            var card = new Border { Child = shell, CornerRadius = new CornerRadius(14), ClipToBounds = true, Width = 1280, Height = 720 };
            // Measure and Arrange are called by hand because the border is never placed in a
            // window.
            card.Measure(new Size(1280, 720));
            card.Arrange(new Rect(0, 0, 1280, 720));
            card.UpdateLayout();
            // let bound Images/converters resolve
            WpfApplication.Current.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
            card.UpdateLayout();

            // At 96 DPI one device-independent unit equals one pixel, so the 1280x720 layout fills
            // the bitmap exactly.
            var bmp = new RenderTargetBitmap(1280, 720, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(card);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            using var fs = File.Create(Path.Combine(directory, file + ".png"));
            png.Save(fs);
        }
    }
}
