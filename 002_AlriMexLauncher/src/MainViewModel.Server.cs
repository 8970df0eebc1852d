using System.Diagnostics;

namespace AlriMex.Launcher;

/// <summary>The dedicated server panel (J14–J17).</summary>
public sealed partial class MainViewModel
{
    private Process? server;
    public RelayCommand ServerCmd { get; private set; } = null!;
    public bool ServerRunning => server is { HasExited: false };

    private void InitServer() => ServerCmd = new RelayCommand(_ => { });

    public void SetWindowActive(bool active) { }

    public void StopServer() { }

    private void DemoServer(string view) { }
}
