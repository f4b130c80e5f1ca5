namespace Transfero;

/// <summary>
/// The WPF base class comes from App.xaml's generated half, so this file names no WPF type and
/// the Linux tests can compile it.
/// </summary>
public partial class App
{
    /// <summary>Loaded once, on first use, from settings.json beside the library cache.</summary>
    public static AppSettings Settings { get; } = AppSettings.Load();
}
