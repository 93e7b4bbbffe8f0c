using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using LanlaRia.HQPlayerBridge.Installer;
using Microsoft.Win32;

namespace LanlaRia.Tests;

/// <summary>
/// The Setup's and the Manager's install jobs through InstallerCore, against the stand-ins for
/// sc.exe and netsh.exe. Each test starts and ends with nothing installed.
/// </summary>
public class InstallerCoreTests : IDisposable
{
    /// <summary>
    /// Used as the address the Bridge listens on and advertises, and ServedCertificate connects
    /// here by default.
    /// </summary>
    private const string ServerIp = "127.0.0.1";

    public InstallerCoreTests()
    {
        // Program's folders and the stand-ins' state follow these variables; without them the tests
        // would install into the machine's own folders.
        foreach (var name in new[] { "ProgramFiles", "ProgramData", "STUBS_STATE" })
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)), name + " must name a test folder");
        // The constructor also clears any earlier install, so a run whose Dispose never happened
        // cannot leak state into this test.
        InstallerCore.Uninstall(deleteData: true);
    }

    public void Dispose() => InstallerCore.Uninstall(deleteData: true);

    [Fact]
    public void FreshInstallLeavesFilesConfigCaServiceFirewallShortcutAndUninstallEntry()
    {
        // Before the install there is no version and a null version needs no keep-or-delete
        // decision; at 237 the same call with the installed version returns true.
        Assert.Null(InstallerCore.GetInstalledVersion());
        Assert.False(InstallerCore.RequiresExistingDataDecision(null));

        // Judging by the other tests, the arguments are the server address, the HQPlayer host,
        // whether HQPlayer is local, and whether the service starts automatically.
        InstallerCore.InstallOrUpgrade(ServerIp, "", false, true);

        foreach (var file in new[] { Program.BridgeExe, Program.TrayExe, Program.ManagerExe, Program.SetupExe,
            Program.LicenseDePath, Program.LicenseEnPath, Program.ThirdPartyDePath, Program.ThirdPartyEnPath,
            Program.LicenseDePdfPath, Program.LicenseEnPdfPath, Program.ThirdPartyDePdfPath, Program.ThirdPartyEnPdfPath,
            Program.VersionPdfPath })
            Assert.True(File.Exists(file), file);
        Assert.StartsWith("%PDF-", File.ReadAllText(Program.LicenseEnPdfPath));

        var config = InstallerCore.ReadConfig()!;
        Assert.Equal(ServerIp, config.AdvertisedAddress);
        Assert.Equal(ServerIp, config.ListenAddress);
        Assert.Equal(Program.DataDir, config.DataDirectory);
        Assert.Equal(Program.Version, config.CaCreatedByVersion);
        // The CA file is named after the current version and must match the config's thumbprint
        // and be trusted in the machine root store.
        var ca = new X509Certificate2(Program.VersionedCertPath(Program.Version));
        Assert.Equal("CN=" + Program.CaDisplayName, ca.Subject);
        Assert.Equal(config.CaCertificateThumbprint, ca.Thumbprint);
        Assert.True(InRootStore(ca.Thumbprint));

        var service = Service();
        Assert.Equal(WindowsServiceState.Running, service.State);
        Assert.True(service.AutoStart);
        // The service answers TLS with the server certificate that the config names, issued by the CA.
        var served = ServedCertificate();
        Assert.Equal(config.CertificateThumbprint, served.Thumbprint);
        // The issuer check ties the server certificate to the CA installed above rather than to
        // any certificate with the right thumbprint.
        Assert.Equal(ca.Subject, served.Issuer);

        var rule = Tool("netsh.exe", "advfirewall", "firewall", "show", "rule", "name=" + Program.FirewallRule);
        Assert.Equal(0, rule.ExitCode);
        Assert.Contains("43822", rule.StandardOutput);

        var link = File.ReadAllBytes(Program.StartMenuShortcut);
        // A shell link starts with its header size, 0x4C (76); reading LinkInfo right at byte 76
        // holds only when the link carries no LinkTargetIDList.
        Assert.Equal(0x4C, BitConverter.ToInt32(link, 0));
        var unicodePath = 76 + BitConverter.ToInt32(link, 76 + 28); // LinkInfo's LocalBasePathOffsetUnicode
        // The path is null-terminated UTF-16, hence two bytes per character plus two for the
        // terminator; if the offset field at byte 104 holds 60, the path starts at byte 136.
        Assert.Equal(Program.ManagerExe + "\0", Encoding.Unicode.GetString(link, unicodePath, Program.ManagerExe.Length * 2 + 2));

        Assert.Equal("5.0.3", InstallerCore.GetInstalledVersion());
        Assert.True(InstallerCore.RequiresExistingDataDecision(InstallerCore.GetInstalledVersion()));
        using var entry = Registry.LocalMachine.OpenSubKey(Program.UninstallKey)!;
        // The uninstall entry must call the installed Setup with /uninstall and name the install
        // folder.
        Assert.Equal("\"" + Program.SetupExe + "\" /uninstall", entry.GetValue("UninstallString"));
        Assert.Equal(Program.InstallDir, entry.GetValue("InstallLocation"));
    }

    [Fact]
    public void InstallOverAnInstallKeepsConfigAndCaOrStartsAfreshWithANewCa()
    {
        // Sets an HQPlayer host and local flag, so the keep-data reinstall below can show they
        // survive.
        InstallerCore.InstallOrUpgrade(ServerIp, "127.0.0.5", true, true);
        var config = JsonNode.Parse(File.ReadAllText(Program.ConfigPath))!.AsObject();
        // Favorites is a key written by hand, not by the installer; it checks that a reinstall
        // keeps config entries it does not itself manage.
        config["Favorites"] = new JsonArray("Radio");
        File.WriteAllText(Program.ConfigPath, config.ToJsonString());
        var first = InstallerCore.ReadConfig()!;

        // Keep data, as the Setup's InstallAsync does it.
        InstallerCore.Uninstall(deleteData: false);
        InstallerCore.RemoveInstallDirectoryForReinstall();
        // The install folder must be gone before reinstalling, even though the data was kept.
        Assert.False(Directory.Exists(Program.InstallDir));
        InstallerCore.InstallOrUpgrade(ServerIp, "", false, true);
        var kept = InstallerCore.ReadConfig()!;
        Assert.Equal(first.CaCertificateThumbprint, kept.CaCertificateThumbprint);
        // The CA is kept, but the server certificate is issued anew, and the running service
        // presents the new one.
        Assert.NotEqual(first.CertificateThumbprint, kept.CertificateThumbprint);
        Assert.Equal("127.0.0.5", kept.HqPlayerHost);
        Assert.True(kept.HqPlayerLocal);
        Assert.Equal("Radio", (string?)JsonNode.Parse(File.ReadAllText(Program.ConfigPath))!["Favorites"]![0]);
        Assert.Equal(kept.CertificateThumbprint, ServedCertificate().Thumbprint);

        // Do not keep data.
        InstallerCore.Uninstall(deleteData: true);
        InstallerCore.RemoveInstallDirectoryForReinstall();
        InstallerCore.InstallOrUpgrade(ServerIp, "", false, true);
        var fresh = InstallerCore.ReadConfig()!;
        // After a delete-data uninstall the settings reset, a new CA is made and the old CA leaves
        // the root store.
        Assert.NotEqual(first.CaCertificateThumbprint, fresh.CaCertificateThumbprint);
        Assert.Null(fresh.HqPlayerHost);
        Assert.False(InRootStore(first.CaCertificateThumbprint!));
        Assert.True(InRootStore(fresh.CaCertificateThumbprint!));
    }

    [Fact]
    public void UninstallRemovesTheBridgeAndKeepsOrDeletesTheData()
    {
        InstallerCore.InstallOrUpgrade(ServerIp, "", false, true);
        var thumbprint = InstallerCore.ReadConfig()!.CaCertificateThumbprint!;
        var cer = Program.VersionedCertPath(Program.Version);
        using var tray = Process.Start(new ProcessStartInfo(Program.TrayExe) { UseShellExecute = false })!;

        InstallerCore.Uninstall(deleteData: false);
        Assert.True(tray.WaitForExit(5000), "the tray program was not closed");
        Assert.Equal(WindowsServiceState.NotFound, Service().State);
        // A nonzero netsh exit code means the firewall rule no longer exists.
        Assert.NotEqual(0, Tool("netsh.exe", "advfirewall", "firewall", "show", "rule", "name=" + Program.FirewallRule).ExitCode);
        Assert.False(File.Exists(Program.StartMenuShortcut));
        Assert.Null(InstallerCore.GetInstalledVersion());
        Assert.False(Directory.Exists(Program.InstallDir));
        // A keep-data uninstall removes the program but leaves config, CA file and the trusted CA
        // in place.
        Assert.True(File.Exists(Program.ConfigPath));
        Assert.True(File.Exists(cer));
        Assert.True(InRootStore(thumbprint));

        // A second uninstall, with nothing installed, still deletes the data folder and untrusts
        // the CA.
        InstallerCore.Uninstall(deleteData: true);
        Assert.False(Directory.Exists(Program.DataDir));
        Assert.False(InRootStore(thumbprint));
    }

    [Fact]
    public void ServiceControlSetsStartTypeAndState()
    {
        // Installs with automatic start off, which the probe reports as AutoStart false.
        InstallerCore.InstallOrUpgrade(ServerIp, "", false, false);
        Assert.False(Service().AutoStart);

        InstallerCore.SetServiceAutoStart(true);
        Assert.True(Service().AutoStart);
        InstallerCore.StopServiceForUi();
        Assert.Equal(WindowsServiceState.Stopped, Service().State);
        // Stopping a stopped service and starting a running one must succeed without error.
        InstallerCore.StopServiceForUi(); // not running: nothing to do
        InstallerCore.StartBridge();
        Assert.Equal(WindowsServiceState.Running, Service().State);
        InstallerCore.StartService(); // already running: nothing to do
        InstallerCore.SetServiceAutoStart(false);
        // The snapshot is compared as a whole: running, with automatic start off.
        Assert.Equal(new WindowsServiceSnapshot(WindowsServiceState.Running, false), Service());
    }

    [Fact]
    public void CaInfoPdfNamesTheCaBesideItsCertificate()
    {
        var missing = Path.Combine(Program.DataDir, "nothing-Information.pdf");
        // With nothing installed, the job throws FileNotFoundException instead of writing a page.
        Assert.Throws<FileNotFoundException>(() => InstallerCore.WriteCaInfoPdf(missing));

        InstallerCore.InstallOrUpgrade(ServerIp, "", false, true);
        var config = InstallerCore.ReadConfig()!;
        var cer = Program.VersionedCertPath(config.CaCreatedByVersion!);
        // Strips the four characters of ".cer", so X.cer gives X-Information.pdf beside it.
        var pdf = cer.Substring(0, cer.Length - 4) + "-Information.pdf";
        InstallerCore.WriteCaInfoPdf(pdf);

        // The page text is stored uncompressed in Windows-1252.
        var text = new string(File.ReadAllBytes(pdf).Select(b => (char)b).ToArray());
        Assert.StartsWith("%PDF-1.4", text);
        Assert.EndsWith("%%EOF\n", text);
        Assert.Contains(config.CaCertificateThumbprint!, text);
        Assert.Contains(Program.CaDisplayName, text);
        Assert.Contains("Gültig bis", text);
        Assert.Contains("iPhone/iPad", text);
    }

    private static WindowsServiceSnapshot Service() =>
        WindowsServiceProbe.ReadAsync(Program.ServiceName, CancellationToken.None).GetAwaiter().GetResult();

    private static ProcessRunResult Tool(string tool, params string[] arguments) =>
        BoundedProcessRunner.RunAsync(tool, arguments, TimeSpan.FromSeconds(15), CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// validOnly is false, so a CA counts as present whether or not its chain validates.
    /// </summary>
    private static bool InRootStore(string thumbprint)
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Count > 0;
    }

    /// <summary>The certificate the running Bridge service presents on its HTTPS port.</summary>
    internal static X509Certificate2 ServedCertificate(string address = ServerIp)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            try
            {
                using var client = new TcpClient(address, 43822);
                X509Certificate2? served = null;
                using var tls = new SslStream(client.GetStream(), false, (_, certificate, _, _) =>
                {
                    served = new X509Certificate2(certificate!);
                    return true;
                });
                tls.AuthenticateAsClient(address);
                // served was set by the callback during AuthenticateAsClient.
                return served!;
            }
            catch (Exception) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(250);
            }
        }
    }
}
