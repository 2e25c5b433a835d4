/*
 * Entry point that opens the setup window on an STA thread.
 */
namespace FenriLor.Setup;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new SetupForm());
    }
}
