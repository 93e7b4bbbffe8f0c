namespace LanlaRia.HQPlayerBridge.Installer;

internal static partial class InstallerCore
{
    internal static string? GetInstalledVersion() => throw new NotImplementedException();
    internal static BridgeConfig? ReadConfig() => throw new NotImplementedException();
    internal static bool RequiresExistingDataDecision(string? installedVersion) => throw new NotImplementedException();
    internal static string GetPrimaryIPv4() => throw new NotImplementedException();
    internal static void InstallOrUpgrade(string serverIp, string hqpHost, bool hqpLocal, bool autostart) => throw new NotImplementedException();
    internal static void Uninstall(bool deleteData) => throw new NotImplementedException();
    internal static void RemoveInstallDirectoryForReinstall() => throw new NotImplementedException();
    internal static void ScheduleInstallDirectoryCleanup() => throw new NotImplementedException();
    internal static void StartService() => throw new NotImplementedException();
    internal static void StopServiceForUi() => throw new NotImplementedException();
    internal static void SetServiceAutoStart(bool enabled) => throw new NotImplementedException();
    internal static void StartBridge() => throw new NotImplementedException();
    internal static void WriteCaInfoPdf(string path) => throw new NotImplementedException();
}
internal static partial class InstallerCore
{
    internal static void WriteConfig(BridgeConfig config) => throw new NotImplementedException();
}
