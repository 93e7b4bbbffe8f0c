extern alias manager;
using System.Diagnostics;
using LanlaRia.HQPlayerBridge.Installer;
using Microsoft.Win32;
using Polyfills;
using ManagerForm = manager::LanlaRia.HQPlayerBridge.Installer.MainForm;

namespace LanlaRia.Tests;

/// <summary>The Manager's certificate, document and maintenance jobs, and the Setup's command-line jobs.</summary>
public class MaintenanceJobTests(InstalledBridge bridge) : IClassFixture<InstalledBridge>
{
    private static readonly string State = Environment.GetEnvironmentVariable("STUBS_STATE")!;

    /// <summary>
    /// The form is handed back only once its stop button is enabled, so each test starts from the
    /// same point.
    /// </summary>
    private static ManagerForm Open()
    {
        var form = new ManagerForm(false);
        form.Show();
        Assert.True(Ui.Until(() => Ui.Field<Button>(form, "stopButton").Enabled));
        return form;
    }

    /// <summary>
    /// A log that does not exist yet reads as no lines, so the counts before an action start at 0.
    /// </summary>
    private static string[] Lines(string log) =>
        File.Exists(Path.Combine(State, log)) ? File.ReadAllLines(Path.Combine(State, log)) : [];

    /// <summary>Runs the built Setup as Windows would, with this test's folders and stand-ins.</summary>
    private static void Setup(params string[] arguments)
    {
        // The first argument is the test assembly's own Program, so the Setup code runs in a
        // separate process; it must finish within 60 seconds.
        var start = new ProcessStartInfo("mono") { UseShellExecute = false };
        start.ArgumentList.Add(typeof(Program).Assembly.Location);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var setup = Process.Start(start)!;
        Assert.True(setup.WaitForExit(60000));
    }

    /// <summary>The document that the action had the desktop open (the xdg-open stand-in records it).</summary>
    internal static string Opens(Action action)
    {
        // The line count taken before the action makes a line left by an earlier test no match; if
        // nothing new is logged, the assertion fails.
        var before = Lines("opened.log").Length;
        action();
        Assert.True(Ui.Until(() => Lines("opened.log").Length > before));
        return Lines("opened.log")[^1];
    }

    /// <summary>
    /// It scans the numeric /proc folders except this process. Command-line arguments there are
    /// NUL-separated, so they are joined by spaces before matching. A process that ends mid-scan
    /// throws an IOException and is skipped.
    /// </summary>
    private static Process[] Running(string text) => Directory.GetDirectories("/proc")
        .Select(folder => int.TryParse(Path.GetFileName(folder), out var id) ? id : 0)
        .Where(id => id > 0 && id != Process.GetCurrentProcess().Id)
        .Where(id => { try { return File.ReadAllText($"/proc/{id}/cmdline").Replace('\0', ' ').Contains(text); } catch (IOException) { return false; } })
        .Select(Process.GetProcessById).ToArray();

    [Fact]
    public void ProvideCaSelectsTheCertificateAndExplainsIt() => Ui.Run(() =>
    {
        var form = Open();
        var certificate = Program.VersionedCertPath(Program.Version);
        var explained = false;
        // Clicking the certificate button must show the explanation and have explorer show the
        // certificate file.
        Ui.Answer(dialog => dialog.Text == "Provide CA certificate for client devices", dialog => { explained = true; dialog.Close(); });
        Ui.Field<Button>(form, "certButton").PerformClick();
        Assert.True(Ui.Until(() => explained));
        Assert.Equal(certificate, Lines("explorer.log")[^1]);

        // With the certificate moved away, ShowCertificate must report it in a dialog. The file is
        // moved back before any assertion can throw, so a failure cannot leave it missing.
        File.Move(certificate, certificate + ".away");
        var told = false;
        Ui.Answer(dialog => dialog.Text == "LanlaRia HQPlayer Bridge", dialog => { told = true; dialog.Close(); });
        Ui.Call(form, "ShowCertificate");
        File.Move(certificate + ".away", certificate);
        Assert.True(told);
        Assert.Equal(certificate, Lines("explorer.log")[^1]);
        // The path still occurs once in explorer.log, so nothing was passed to explorer for the
        // missing file.
        Assert.Single(Lines("explorer.log"), certificate);
        form.Close();
    });

    [Fact]
    public void CaInformationLegalAndVersionDocumentsOpen() => Ui.Run(() =>
    {
        var form = Open();
        var information = Opens(() => Ui.Field<Button>(form, "caInfoButton").PerformClick());
        // ChangeExtension with null drops ".cer", so the information PDF sits beside the
        // certificate under the same name.
        Assert.Equal(Path.ChangeExtension(Program.VersionedCertPath(Program.Version), null) + "-Information.pdf", information);
        Assert.StartsWith("%PDF-", File.ReadAllText(information));
        foreach (var (button, document) in new[] { ("licenseButton", Program.LicenseEnPdfPath),
            ("noticesButton", Program.ThirdPartyEnPdfPath), ("versionButton", Program.VersionPdfPath) })
        {
            Assert.Equal(document, Opens(() => Ui.Field<Button>(form, button).PerformClick()));
        }

        // With the version PDF deleted, the button reports it in a "Version" dialog, and no new
        // line reaches opened.log.
        File.Delete(Program.VersionPdfPath);
        var opened = Lines("opened.log").Length;
        var missing = false;
        Ui.Answer(dialog => dialog.Text == "Version", dialog => { missing = true; dialog.Close(); });
        Ui.Field<Button>(form, "versionButton").PerformClick();
        Assert.True(missing);
        Assert.False(Ui.Until(() => Lines("opened.log").Length > opened, 2));
        form.Close();
    });

    [Fact]
    public void RepairChecksTheAddressAsksAndHandsOverToTheRetainedSetup() => Ui.Run(() =>
    {
        var form = Open();
        var address = Ui.Field<TextBox>(form, "serverIp");
        // Text that is not an address must bring up a warning rather than start a repair.
        address.Text = "no address";
        var warned = false;
        Ui.Answer(dialog => dialog.Text == "LanlaRia HQPlayer Bridge", dialog => { warned = true; dialog.Close(); });
        Ui.Field<Button>(form, "repairButton").PerformClick();
        Assert.True(warned);
        address.Text = bridge.Address;
        // The repair button must be enabled again before the next click.
        Assert.True(Ui.Until(() => Ui.Field<Button>(form, "repairButton").Enabled));
        // Answering "No" to the confirmation starts no helper and leaves the form open.
        Ui.Click("No");
        Ui.Field<Button>(form, "repairButton").PerformClick();
        Assert.Empty(Running("--repair-helper"));
        Assert.False(form.IsDisposed);

        // Answering "Yes" closes the form and starts exactly one helper. The helper gets this test
        // process's id as the Manager and the chosen address, and its second command-line field
        // names a file containing "LanlaRia-HQPlayer-Bridge-Repair-".
        Ui.Click("Yes");
        Ui.Field<Button>(form, "repairButton").PerformClick();
        Assert.True(Ui.Until(() => form.IsDisposed));
        var helper = Assert.Single(Running("--repair-helper"));
        var command = File.ReadAllText($"/proc/{helper.Id}/cmdline").Split('\0');
        Assert.Equal(Process.GetCurrentProcess().Id.ToString(), command[Array.IndexOf(command, "--manager-pid") + 1]);
        Assert.Equal(bridge.Address, command[Array.IndexOf(command, "--server-ip") + 1]);
        Assert.Contains("LanlaRia-HQPlayer-Bridge-Repair-", command[1]);
        // The helper is killed so that it does not reinstall while later tests run.
        helper.Kill();
    });

    [Fact]
    public void RepairHelperReinstallsKeepingConfigAndCaAndReopensTheManager()
    {
        var before = InstallerCore.ReadConfig()!;
        // A two-second sleep stands in for the Manager; its pid and its start time as UTC ticks go
        // to the helper.
        using var manager = Process.Start("sleep", "2")!;
        Setup("--repair-helper", "--manager-pid", manager.Id.ToString(),
            "--manager-start", manager.StartTime.ToUniversalTime().Ticks.ToString(), "--server-ip", bridge.Address,
            "--hqp-host", "", "--hqp-local", "false", "--autostart", "false");
        Assert.True(manager.HasExited);
        var after = InstallerCore.ReadConfig()!;
        Assert.Equal(before.CaCertificateThumbprint, after.CaCertificateThumbprint);
        Assert.NotEqual(before.CertificateThumbprint, after.CertificateThumbprint);
        var service = WindowsServiceProbe.ReadAsync(Program.ServiceName, CancellationToken.None).Result;
        // The reinstall keeps the CA, issues a new server certificate and applies the autostart
        // argument, off.
        Assert.Equal((WindowsServiceState.Running, (bool?)false), (service.State, service.AutoStart));
        // The helper reopens the installed Manager, which is then killed.
        var reopened = Assert.Single(Running(Program.ManagerExe));
        reopened.Kill();
        // Turns automatic start back on, as the shared fixture had it.
        InstallerCore.SetServiceAutoStart(true);
    }

    [Fact]
    public void ServiceFlagsActWithoutAWindow()
    {
        // Each flag acts without opening a window. The order stop, off, on, start leaves the
        // service running with automatic start on, as the fixture had it.
        Setup("--stop-service");
        Assert.Equal(WindowsServiceState.Stopped, InstalledBridge.State);
        Setup("--set-autostart", "off");
        Assert.False(WindowsServiceProbe.ReadAsync(Program.ServiceName, CancellationToken.None).Result.AutoStart);
        Setup("--set-autostart", "on");
        Setup("--start-service");
        var service = WindowsServiceProbe.ReadAsync(Program.ServiceName, CancellationToken.None).Result;
        Assert.Equal((WindowsServiceState.Running, (bool?)true), (service.State, service.AutoStart));
    }

    [Fact]
    public void CloseWaitsForARunningAction() => Ui.Run(() =>
    {
        var form = Open();
        var titleClose = Ui.Controls(form).OfType<Button>().Single(button => button.AccessibleName == "Close");
        // Setting the private busy field by reflection makes the title-bar Close click be ignored,
        // and clearing it lets the same click close the form.
        typeof(ManagerForm).GetField("busy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(form, true);
        titleClose.PerformClick();
        Assert.False(form.IsDisposed);
        typeof(ManagerForm).GetField("busy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(form, false);
        titleClose.PerformClick();
        Assert.True(Ui.Until(() => form.IsDisposed));
        var again = Open();
        // The separate close button also closes the form.
        Ui.Field<Button>(again, "closeButton").PerformClick();
        Assert.True(Ui.Until(() => again.IsDisposed));
    });

    [Fact]
    public void UninstallFromTheManagerKeepsDataAsChosen() => Ui.Run(() =>
    {
        var form = Open();
        // Answering "Cancel" must leave the installed version unchanged.
        Ui.Click("Cancel");
        Ui.Field<Button>(form, "uninstallButton").PerformClick();
        Assert.Equal("5.0.3", InstallerCore.GetInstalledVersion());

        var told = false;
        // Answering "Keep data" removes the service, the uninstall key and the program files but
        // keeps the config and the versioned CA file.
        Ui.Click("Keep data");
        Ui.Answer(dialog => dialog.Text == "LanlaRia HQPlayer Bridge", dialog => { told = true; dialog.Close(); });
        Ui.Field<Button>(form, "uninstallButton").PerformClick();
        Assert.True(Ui.Until(() => form.IsDisposed));
        Assert.True(told);
        Assert.Equal(WindowsServiceState.NotFound, InstalledBridge.State);
        Assert.Null(Registry.LocalMachine.OpenSubKey(Program.UninstallKey));
        Assert.False(File.Exists(Program.BridgeExe));
        Assert.True(File.Exists(Program.ConfigPath));
        Assert.True(File.Exists(Program.VersionedCertPath(Program.Version)));
        // Reinstalls so the shared fixture's Bridge exists again for the other tests.
        InstallerCore.InstallOrUpgrade(bridge.Address, "", false, true);
    });
}
