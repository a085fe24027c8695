namespace MelsaNo.Installer;

/// <summary>
/// What the SDK generates for .NET 6 and later, written for net48.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
