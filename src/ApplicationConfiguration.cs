/// <summary>
/// Stands in for the generated WinForms bootstrap so Program.Main can call one initializer before
/// any window exists.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // .NET Framework takes the per-monitor V2 DPI mode from the DpiAwareness key in App.config.
    }
}
