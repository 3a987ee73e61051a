/*
 * The net48 form of the WinForms start-up configuration that newer frameworks generate.
 */
namespace ZenreTix;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
