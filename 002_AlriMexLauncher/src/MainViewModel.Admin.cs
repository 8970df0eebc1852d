namespace AlriMex.Launcher;

/// <summary>The admin panel (J11–J13), shown to an account whose role is admin.</summary>
public sealed partial class MainViewModel
{
    public RelayCommand AdminCmd { get; private set; } = null!;

    private void InitAdmin() => AdminCmd = new RelayCommand(_ => Page = "admin");

    private void DemoAdmin(string view) { }
}
