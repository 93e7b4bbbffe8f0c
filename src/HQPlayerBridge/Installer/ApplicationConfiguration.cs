namespace LanlaRia.HQPlayerBridge.Installer;

/// <summary>
/// The .NET Framework counterpart of the startup settings that the Windows Forms generator writes for
/// .NET 6 and later.
/// </summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
