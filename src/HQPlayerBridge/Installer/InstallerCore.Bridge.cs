using System.Net.Http;
using LanlaRia.Shared;

namespace LanlaRia.HQPlayerBridge.Installer;

/// <summary>
/// The installer's calls that go to the running Bridge over its HTTPS API.
/// </summary>
internal static partial class InstallerCore
{
    /// <summary>One HQPlayer in the Manager's list; value equality lets the list skip unchanged polls.</summary>
    internal sealed record HqPlayerChoice(string Id, string Name, string Address, bool Local, bool Reachable, bool Active)
    {
        public override string ToString() => CompactManagerGeometry.DeviceText(Name, Address, Local);
    }

    internal static async Task<ConnectionInspectorSnapshot> GetConnectionInspectorAsync(string serverIp, bool includeConnections)
    {
        using var client = new BridgeApiClient();
        return await client.GetConnectionInspectorAsync(serverIp, includeConnections);
    }

    internal static Task<string> GetDiagnosticLogTextAsync(string serverIp) => GetTextAsync(serverIp, "/api/logs/diagnostic");

    internal static Task<string> GetRankingLogTextAsync(string serverIp) => GetTextAsync(serverIp, "/api/logs/ranking");

    internal static Task<string> GetRoonLogTextAsync(string serverIp) => GetTextAsync(serverIp, "/api/logs/roon");

    internal static Task<string> GetRawStatusTextAsync(string serverIp) => GetTextAsync(serverIp, "/api/raw-status");

    private static async Task<string> GetTextAsync(string serverIp, string path)
    {
        using var client = new BridgeApiClient();
        return await client.GetTextAsync(serverIp, path);
    }

    /// <summary>
    /// Asks the Bridge at target to shut down, then makes sure its service has stopped; the service is
    /// stopped even when that Bridge does not answer.
    /// </summary>
    internal static async Task StopBridgeAsync(string target)
    {
        try
        {
            using var client = new BridgeApiClient();
            await client.PostJsonAsync(target, "/api/shutdown", "{}", CancellationToken.None);
        }
        catch (Exception error) when (error is HttpRequestException or TimeoutException) { }
        StopServiceForUi();
    }

    /// <summary>Saves the Bridge and HQPlayer addresses and restarts the service with them.</summary>
    internal static void UpdateConfiguration(string target, string device, bool local)
    {
        var config = ReadConfig() ?? new BridgeConfig { DataDirectory = Program.DataDir };
        config.AdvertisedAddress = config.ListenAddress = target;
        config.HqPlayerHost = device;
        config.HqPlayerLocal = local;
        WriteConfig(config);
        StopServiceForUi();
        StartService();
    }
}
