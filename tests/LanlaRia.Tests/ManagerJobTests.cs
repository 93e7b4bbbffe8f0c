/*
 * Drives the Manager window against a Bridge really installed on this machine and checks both what
 * the window reports and the actual outcome: the Windows service state, the Bridge config file or
 * the shared language file. InstalledBridge wipes any earlier install with its data, installs at
 * the detected primary IPv4, pins English and wipes everything again once the class is done. Each
 * test runs through Ui.Run on the one window thread, opens the window with Open, then clicks or
 * sets controls it reaches by their private field names. All tests share that one installation, so
 * the three that stop the service start it again before closing their windows.
 */
extern alias manager;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using LanlaRia.HQPlayerBridge.Installer;
using LanlaRia.Shared;
using ManagerForm = manager::LanlaRia.HQPlayerBridge.Installer.MainForm;
using MonitorForm = manager::LanlaRia.HQPlayerBridge.Installer.ConnectionMonitorForm;
using ManagerLanguage = manager::LanlaRia.HQPlayerBridge.Installer.UiLanguage;
using ManagerChoice = manager::LanlaRia.HQPlayerBridge.Installer.InstallerCore.HqPlayerChoice;

namespace LanlaRia.Tests;

/// <summary>A Bridge installed as the Setup's Install does it, at the address this machine detects.</summary>
public sealed class InstalledBridge : IDisposable
{
    /// <summary>
    /// Computed once per fixture instance; the endpoint label and the serverIp box are both
    /// compared with it, so the install and the window must agree on this address.
    /// </summary>
    internal readonly string Address = InstallerCore.GetPrimaryIPv4();

    public InstalledBridge()
    {
        // Uninstalling with its data first keeps switches, language or certificates from an
        // earlier run out of these tests.
        InstallerCore.Uninstall(deleteData: true);
        InstallerCore.InstallOrUpgrade(Address, "", false, true);
        // Pins English so the status texts compared below, such as "● Running / reachable", come
        // out in English; the language test rewrites this same file.
        UiLanguageFile.Write(Program.DataDir, new UiLanguagePreference("en", 1));
    }

    /// <summary>
    /// Blocks on the async probe so an assertion checks the real service, not only what the window
    /// shows.
    /// </summary>
    internal static WindowsServiceState State =>
        WindowsServiceProbe.ReadAsync(Program.ServiceName, CancellationToken.None).Result.State;

    /// <summary>
    /// Parsed anew on each access, so a read right after a window action sees the file as it is
    /// then.
    /// </summary>
    internal static JsonNode Config => JsonNode.Parse(File.ReadAllText(Program.ConfigPath))!;

    /// <summary>
    /// Runs once after all tests of the class and repeats the constructor's first step.
    /// </summary>
    public void Dispose() => InstallerCore.Uninstall(deleteData: true);
}

/// <summary>The Manager's Bridge jobs, through its window against the Bridge stand-in.</summary>
public class ManagerJobTests(InstalledBridge bridge) : IClassFixture<InstalledBridge>
{
    /// <summary>
    /// Waits up to Ui.Until's default 20 seconds for the first running status; on a timeout the
    /// failure message is the status text actually shown.
    /// </summary>
    private static ManagerForm Open()
    {
        var form = new ManagerForm(false);
        form.Show();
        Assert.True(Ui.Until(() => Status(form) == "● Running / reachable"), Status(form));
        return form;
    }

    private static string Status(ManagerForm form) => Ui.Field<Label>(form, "bridgeStatusLabel").Text;

    /// <summary>
    /// The window's result line, where each job reports how it ended.
    /// </summary>
    private static string Line(ManagerForm form) => Ui.Field<Label>(form, "status").Text;

    [Fact]
    public void LiveStatusFollowsStopAndStart() => Ui.Run(() =>
    {
        var form = Open();
        Assert.Equal($"https://{bridge.Address}:43822", Ui.Field<Label>(form, "bridgeEndpointLabel").Text);
        // The window has just contacted the Bridge, so the timestamp must begin with today's date
        // in dd.MM.yyyy form.
        Assert.StartsWith("Last successful contact: " + DateTime.Now.ToString("dd.MM.yyyy"), Ui.Field<Label>(form, "bridgeTimestampLabel").Text);
        var stop = Ui.Field<Button>(form, "stopButton");
        // Waits for the window to enable the button before clicking it.
        Assert.True(Ui.Until(() => stop.Enabled));
        stop.PerformClick();
        Assert.True(Ui.Until(() => Status(form) == "● Stopped"), Status(form));
        Assert.Equal(WindowsServiceState.Stopped, InstalledBridge.State);
        // With the Bridge stopped, the HQPlayer line must fall back to unconfirmed.
        Assert.Equal("● Status unconfirmed", Ui.Field<Label>(form, "hqpStatusLabel").Text);
        var start = Ui.Field<Button>(form, "startButton");
        Assert.True(start.Enabled);
        start.PerformClick();
        Assert.True(Ui.Until(() => Status(form) == "● Running / reachable"), Status(form));
        Assert.Equal(WindowsServiceState.Running, InstalledBridge.State);
        form.Close();
    });

    [Fact]
    public void AutostartBoxSetsAndShowsTheStartType() => Ui.Run(() =>
    {
        var form = Open();
        var box = Ui.Field<CheckBox>(form, "autoStartCheck");
        // The box must first show the start type the install set and be enabled before it is
        // changed.
        Assert.True(Ui.Until(() => box.CheckState == CheckState.Checked && box.Enabled));
        box.Checked = false;
        Assert.True(Ui.Until(() => Line(form).StartsWith("Bridge Server autostart: No")), Line(form));
        // Asks the service itself, so a result line alone cannot pass the test.
        Assert.False(WindowsServiceProbe.ReadAsync(Program.ServiceName, CancellationToken.None).Result.AutoStart);
        Assert.Equal(CheckState.Unchecked, box.CheckState);
        box.Checked = true;
        Assert.True(Ui.Until(() => Line(form).StartsWith("Bridge Server autostart: Yes")), Line(form));
        Assert.True(WindowsServiceProbe.ReadAsync(Program.ServiceName, CancellationToken.None).Result.AutoStart);
        form.Close();
    });

    [Fact]
    public void SwitchesAreStoredOnTheBridgeAndSurviveARestart() => Ui.Run(() =>
    {
        var form = Open();
        var log = Ui.Field<CheckBox>(form, "diagnosticLogCheck");
        // After install the diagnostic log is off and the Connection Inspector log is on, as the
        // two waits below expect.
        Assert.True(Ui.Until(() => log.Enabled && log.CheckState == CheckState.Unchecked));
        log.Checked = true;
        Assert.True(Ui.Until(() => Line(form) == "Transaction log is enabled."), Line(form));
        // Confirms the switch reached the Bridge config file, not only the window.
        Assert.True((bool)InstalledBridge.Config["DiagnosticLogEnabled"]!);
        var inspector = Ui.Field<CheckBox>(form, "connectionInspectorLogEnabled");
        Assert.True(Ui.Until(() => inspector.Enabled && inspector.CheckState == CheckState.Checked));
        inspector.Checked = false;
        Assert.True(Ui.Until(() => Line(form) == "Connection Inspector preference was saved."), Line(form));
        Assert.False((bool)InstalledBridge.Config["ConnectionInspectorLogEnabled"]!);
        form.Close();

        // A fresh window must read both switches back from the Bridge; turning the diagnostic log
        // off again restores the installed default.
        var again = Open();
        Assert.True(Ui.Until(() => Ui.Field<CheckBox>(again, "diagnosticLogCheck").CheckState == CheckState.Checked));
        Assert.Equal(CheckState.Unchecked, Ui.Field<CheckBox>(again, "connectionInspectorLogEnabled").CheckState);
        Ui.Field<CheckBox>(again, "diagnosticLogCheck").Checked = false;
        Assert.True(Ui.Until(() => Line(again) == "Transaction log is disabled."), Line(again));
        again.Close();
    });

    [Fact]
    public void LanguageChoiceIsStoredOnTheBridge() => Ui.Run(() =>
    {
        var form = Open();
        Ui.Field<Button>(form, "languageDeButton").PerformClick();
        // The ?. lets the wait continue while the file cannot be read yet.
        Assert.True(Ui.Until(() => UiLanguageFile.Read(Program.DataDir)?.Locale == "de"));
        Assert.Equal("Schließen", Ui.Field<Button>(form, "closeButton").Text);
        form.Close();
        // The Setup-side LanguagePreference, not the Manager's alias, must load the same choice.
        Assert.Equal(UiLanguage.De, LanguagePreference.Load());
        var again = new ManagerForm(false);
        // Checked before Show, so the constructor itself must apply the stored German.
        Assert.Equal("Schließen", Ui.Field<Button>(again, "closeButton").Text);
        again.Show();
        Assert.True(Ui.Until(() => Status(again) == "● Läuft / erreichbar"));
        // Returns the file to "en", as the fixture wrote it.
        Ui.Field<Button>(again, "languageEnButton").PerformClick();
        Assert.True(Ui.Until(() => UiLanguageFile.Read(Program.DataDir)?.Locale == "en"));
        again.Close();
    });

    [Fact]
    public void LogsAndRawDataOpenAsTextFilesAndSayWhenTheBridgeIsDown() => Ui.Run(() =>
    {
        var form = Open();
        // Each pair is a button and the result line the window must show once it opened its text
        // file.
        foreach (var (button, line) in new[] { ("logButton", "Transaction log was opened as a text file."),
            ("rankingLogButton", "Ranking Engine log was opened as a text file."),
            ("roonLogButton", "Bridge Player Log was opened as a text file."),
            ("rawDataButton", "Current raw data was read once and opened as a text file.") })
        {
            // Opens runs the click and hands back the path of the file that was opened, whose
            // content must be more than whitespace.
            var opened = MaintenanceJobTests.Opens(() => Ui.Field<Button>(form, button).PerformClick());
            Assert.True(Ui.Until(() => Line(form) == line), Line(form));
            Assert.NotEqual("", File.ReadAllText(opened).Trim());
        }
        // With the service down the same log button must report a read failure instead of opening
        // a file.
        InstallerCore.StopServiceForUi();
        Ui.Field<Button>(form, "logButton").PerformClick();
        Assert.True(Ui.Until(() => Line(form).StartsWith("Log could not be read: ")), Line(form));
        InstallerCore.StartService();
        form.Close();
    });

    [Fact]
    public void HqPlayerSearchAddAndChoice() => Ui.Run(() =>
    {
        var form = Open();
        var search = Ui.Field<Button>(form, "discoverHqpButton");
        Assert.True(Ui.Until(() => search.Enabled));
        search.PerformClick();
        Assert.True(Ui.Until(() => Line(form).StartsWith("Discovery finished.")), Line(form));

        var add = Ui.Field<Button>(form, "manualHqpButton");
        // The add dialog is modal, so PerformClick returns only after it closes; Answer arms a
        // timer beforehand that finds the dialog by its title. Closing it without input must leave
        // the line unchanged.
        Ui.Answer(dialog => dialog.Text == "HQPlayer", dialog => dialog.Close());
        add.PerformClick();
        Assert.StartsWith("Discovery finished.", Line(form));
        Ui.Answer(dialog => dialog.Text == "HQPlayer", dialog =>
        {
            // Single also asserts the dialog has exactly one text box.
            Ui.Controls(dialog).OfType<TextBox>().Single().Text = "127.0.0.3";
            dialog.AcceptButton!.PerformClick();
        });
        add.PerformClick();
        Assert.True(Ui.Until(() => Line(form) == "HQPlayer was added. HQPlayer discovery was started."), Line(form));
        var list = Ui.Field<ComboBox>(form, "hqpDeviceCombo");
        Assert.True(Ui.Until(() => list.Items.Count == 1 && list.Enabled));
        Assert.Equal("127.0.0.3 · 127.0.0.3", list.Items[0].ToString());
        list.SelectedIndex = 0;
        // Setting SelectedIndex in code does not raise SelectionChangeCommitted, so the handler is
        // called by reflection to act like a user's pick.
        Ui.Call(list, "OnSelectionChangeCommitted", EventArgs.Empty);
        Assert.True(Ui.Until(() => Line(form) == "HQPlayer switched."), Line(form));
        Assert.True(Ui.Until(() => ((ManagerChoice)list.Items[0]).Active));
        // The Bridge config must now name the chosen host.
        Assert.Equal("127.0.0.3", (string?)InstalledBridge.Config["HqPlayerHost"]);
        form.Close();
    });

    [Fact]
    public void AnotherAddressIsPolledAndUnconfirmedWhereNoBridgeAnswers() => Ui.Run(() =>
    {
        var form = Open();
        var address = Ui.Field<TextBox>(form, "serverIp");
        Assert.Equal(bridge.Address, address.Text);
        address.Text = "127.0.0.2";
        Assert.NotEqual("● Running / reachable", Status(form));
        Assert.True(Ui.Until(() => Status(form) == "● Status unconfirmed"), Status(form));
        Assert.Equal(CheckState.Indeterminate, Ui.Field<CheckBox>(form, "diagnosticLogCheck").CheckState);
        address.Text = bridge.Address;
        Assert.True(Ui.Until(() => Status(form) == "● Running / reachable"), Status(form));
        form.Close();
    });

    [Fact]
    public void ConnectionMonitorListsTheBridgesConnections() => Ui.Run(() =>
    {
        var form = Open();
        Assert.True(Ui.Until(() => Ui.Field<Label>(form, "connectionInspectorSummary").Text.StartsWith("● Normal   Open: ")));
        var monitor = new MonitorForm(bridge.Address, ManagerLanguage.En);
        monitor.Show(form);
        var summary = Ui.Field<Label>(monitor, "summary");
        var details = Ui.Field<RichTextBox>(monitor, "details");
        // Waits until the monitor's details mention manager-api; on a timeout the message is the
        // summary text.
        Assert.True(Ui.Until(() => details.Text.Contains("manager-api")), summary.Text);
        Assert.StartsWith("● Normal   Open: ", summary.Text);
        InstallerCore.StopServiceForUi();
        // Stopping the service must turn the monitor's summary to unavailable.
        Assert.True(Ui.Until(() => summary.Text.StartsWith("● Status unavailable")), summary.Text);
        InstallerCore.StartService();
        monitor.Close();
        form.Close();
    });

    [Fact]
    public void OnlyTheRecordedBridgeCaIsTrustedAndAnIncompleteReplyIsNamed() => Ui.Run(() =>
    {
        var served = InstallerCoreTests.ServedCertificate(bridge.Address);
        var recorded = InstallerCore.ReadConfig()!.CaCertificateThumbprint;
        // Only the CA thumbprint recorded in the config is accepted: the served certificate's own
        // thumbprint and null are both refused.
        Assert.True(BridgeApiClient.IssuedByBridgeCa(served, recorded));
        Assert.False(BridgeApiClient.IssuedByBridgeCa(served, served.Thumbprint));
        Assert.False(BridgeApiClient.IssuedByBridgeCa(served, null));

        var form = Open();
        // Calls the private failure handler directly with an InvalidDataException, as if a refresh
        // had returned incomplete data.
        Ui.Call(form, "ManagerRefreshFailed", bridge.Address, new InvalidDataException("no manager"));
        Assert.StartsWith("● Manager data is missing or incomplete.", Ui.Field<Label>(form, "connectionInspectorSummary").Text);
        Assert.Equal("● Status unconfirmed", Status(form));
        form.Close();
    });
}
