using System.Diagnostics;
using System.Text.Json;
using System.ComponentModel;
using System.Runtime.InteropServices;
using LanlaRia.Shared;
#if MONO
// Mono's shell execute does not hand documents to the desktop's opener; MonoShell does.
using Process = LanlaRia.HQPlayerBridge.Installer.MonoShell;
#endif

namespace LanlaRia.HQPlayerBridge.Installer;

internal sealed class MainForm : Form
{
    private readonly bool uninstallOnly;
    private readonly bool managerMode;
    private readonly TextBox serverIp = new() { Width = 300 };
    private readonly TextBox hqpHost = new() { Width = 300 };
    private readonly RoundedButton installButton = new() { AutoSize = true };
    private readonly RoundedButton repairButton = new() { AutoSize = true, Text = "Bridge reparieren" };
    private readonly RoundedButton uninstallButton = new() { AutoSize = true, Text = "Deinstallieren" };
    private readonly RoundedButton startButton = new() { AutoSize = true, Text = "Bridge Server starten" };
    private readonly RoundedButton stopButton = new() { AutoSize = true, Text = "Bridge Server beenden" };
    private readonly RoundedButton certButton = new() { AutoSize = true, Text = "CA bereitstellen" };
    private readonly RoundedButton caInfoButton = new() { AutoSize = true, Text = "CA anzeigen" };
    private readonly RoundedButton closeButton = new() { AutoSize = true, Text = "Schließen" };
    private readonly RoundedButton rawDataButton = new() { AutoSize = true, Text = "Aktuelle Rohdaten" };
    private readonly RoundedButton logButton = new() { AutoSize = true, Text = "Transaktions-Log" };
    private readonly RoundedButton rankingLogButton = new() { AutoSize = true, Text = "Ranking-Engine-Log" };
    private readonly RoundedButton roonLogButton = new() { AutoSize = true, Text = "Bridge-Player-Log" };
    private readonly RoundedButton versionButton = new() { AutoSize = true, Text = "Version" };
    private readonly CheckBox diagnosticLogCheck = new() { AutoSize = true, Text = "Transaktions-Log aktivieren" };
    private readonly CheckBox rankingLogCheck = new() { AutoSize = true, Text = "Ranking-Engine-Log aktivieren" };
    private readonly CheckBox roonCheck = new() { AutoSize = true, Text = "Roon aktivieren" };
    private readonly CheckBox roonLogCheck = new() { AutoSize = true, Text = "Bridge-Player-Log aktivieren" };
    private readonly Label roonStatusLabel = new() { AutoSize = true, Text = "○ Roon: Deaktiviert", Tag = new LocalizedText("○ Roon: Deaktiviert", "○ Roon: Disabled"), ForeColor = TextMuted, Margin = new Padding(22, 0, 0, 4) };
    private readonly RoundedButton updateConfigButton = new() { AutoSize = true, Text = "Speichern" };
    private readonly CheckBox autoStartCheck = new() { AutoSize = true, Text = "Bridge Server automatisch mit Windows starten" };
    private readonly ComboBox hqpDeviceCombo = new() { Width = 470, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly RoundedButton discoverHqpButton = new() { AutoSize = true, Text = "Neu suchen" };
    private readonly RoundedButton manualHqpButton = new() { AutoSize = true, Text = "HQPlayer manuell hinzufügen" };
    private readonly CheckBox localHqpCheck = new() { AutoSize = true, Text = "HQPlayer lokal" };
    private readonly CheckBox licenseCheck = new() { AutoSize = true, Text = "Ich akzeptiere die Lizenzbedingungen (EULA)." };
    private readonly RoundedButton licenseButton = new() { AutoSize = true, Text = "EULA" };
    private readonly RoundedButton noticesButton = new() { AutoSize = true, Text = "Drittanbieter-Lizenzen" };
    private readonly Label bridgeStatusLabel = new() { AutoSize = true };
    private readonly Label bridgeTimestampLabel = new() { AutoSize = true };
    private readonly Label bridgeEndpointLabel = new() { AutoSize = true };
    private readonly Label hqpStatusLabel = new() { AutoSize = true };
    private readonly Label hqpTimestampLabel = new() { AutoSize = true };
    private readonly Label hqpTitleLabel = new() { AutoSize = true };
    private readonly Label hqpEndpointLabel = new() { AutoSize = true };
    private readonly Label status = new() { AutoSize = true, MaximumSize = new Size(690, 0) };
    private readonly ProgressBar progress = new() { Width = 690, Style = ProgressBarStyle.Marquee, Visible = false };
    private readonly System.Windows.Forms.Timer connectionInspectorTimer = new() { Interval = 2000 };
    private readonly CheckBox connectionInspectorEnabled = new() { AutoSize = true, Text = "Aktiv", Checked = true, BackColor = PanelBg };
    private readonly CheckBox connectionInspectorLogEnabled = new() { AutoSize = true, Text = "Transaktionslog", Checked = true, BackColor = PanelBg };
    private readonly Label connectionInspectorSummary = new() { AutoSize = true, MaximumSize = new Size(660, 0), ForeColor = TextMain, BackColor = PanelBg, Margin = new Padding(8, 4, 0, 4) };
    private readonly RoundedButton connectionInspectorMonitorButton = new() { AutoSize = true, Text = "Monitor", BackColor = PanelBg, ForeColor = Gold, BorderColor = Border, Padding = new Padding(8, 0, 8, 0), Font = new Font("Segoe UI", 8.5f, FontStyle.Regular) };
    private bool busy;
    private readonly BridgeApiClient managerApi = new();
    private readonly ManagerUiUpdateGuard uiUpdates = new();
    private readonly CancellationTokenSource windowLifetime = new();
    private readonly ManagerRefreshController<ConnectionInspectorSnapshot> managerRefresh;
    private readonly ManagerRefreshController<WindowsServiceSnapshot> serviceRefresh;
    private WindowsServiceSnapshot? serviceSnapshot;
    private ConnectionInspectorSnapshot? lastManagerSnapshot;
    private bool bridgeApiConfirmed;
    private bool adminDirty;
    private bool windowShown;
    private DateTime serviceRetryAfterUtc = DateTime.MinValue;
    private int serviceProbeRetries = 2;
    private UiLanguage uiLanguage;
    private readonly RoundedButton languageDeButton = new() { AutoSize = true, Text = "DE" };
    private readonly RoundedButton languageEnButton = new() { AutoSize = true, Text = "EN" };
    private readonly Label discoveryStatusLabel = new() { AutoSize = true, ForeColor = Gold, Margin = new Padding(0, 0, 0, 5) };
    private string? installedVersion;
    private CompactManagerSurface? managerSurface;
    private Control? managerTitleBar;
    private bool initialWindowBoundsApplied;
    private bool discoveryWasActive;

    public MainForm(bool uninstallOnly)
    {
        this.uninstallOnly = uninstallOnly;
        uiLanguage = LanguagePreference.Load();
        managerMode = Program.IsManagerExecutable;
        // Snapshots and failures are marshalled back to this form through these callbacks. A
        // failed service read is shown as an Unknown state carrying the error text.
        managerRefresh = new ManagerRefreshController<ConnectionInspectorSnapshot>(
            managerApi.GetManagerSnapshotAsync,
            ApplyManagerSnapshot,
            ManagerRefreshFailed);
        serviceRefresh = new ManagerRefreshController<WindowsServiceSnapshot>(
            WindowsServiceProbe.ReadAsync,
            (_, snapshot) => ApplyServiceSnapshot(snapshot),
            (_, error) => ApplyServiceSnapshot(new WindowsServiceSnapshot(WindowsServiceState.Unknown, null, error.Message)));
        // The window title and initial size depend on the mode. Uninstall-only mode uses a shorter
        // window.
        Text = managerMode ? "LanlaRia HQPlayer Bridge Manager 5.0.3" : "LanlaRia HQPlayer Bridge Setup 5.0.3";
        Width = managerMode && !uninstallOnly ? CompactManagerGeometry.PreferredWidth : 800;
        Height = uninstallOnly ? 560 : managerMode ? CompactManagerGeometry.PreferredHeight : 820;
        if (managerMode && !uninstallOnly)
        {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = new Size(640, 420);
        }
        else MinimumSize = new Size(800, uninstallOnly ? 560 : 700);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Bg;
        ForeColor = TextMain;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Padding = new Padding(1);
        BackColor = Border;
        if (managerMode && !uninstallOnly)
        {
            Padding = new Padding(6);
            BackColor = Bg;
            Paint += (_, e) => NativeWindowTheme.PaintBorder(this, e.Graphics, Border);
        }
        Program.StartupTiming?.Mark("form-shell-created");

        // Fields are prefilled from any existing config. A missing config leaves them empty.
        var config = InstallerCore.ReadConfig();
        serverIp.Text = config?.AdvertisedAddress?.Trim() ?? "";
        var configuredHqpHost = (config?.HqPlayerHost ?? "").Trim();
        // A loopback host counts as local even without the HqPlayerLocal flag, so older configs
        // that stored only the address still show the local checkbox.
        var configuredLocal = config?.HqPlayerLocal == true ||
            configuredHqpHost.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
            configuredHqpHost.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            configuredHqpHost.Equals("::1", StringComparison.OrdinalIgnoreCase);
        localHqpCheck.Checked = configuredLocal;
        hqpHost.Text = configuredLocal ? "" : configuredHqpHost;
        hqpHost.Enabled = !configuredLocal;
        installedVersion = InstallerCore.GetInstalledVersion();
        Program.StartupTiming?.Mark("local-config-read");
        installButton.Text = installedVersion is null ? Tr("Installieren", "Install") : Tr("Auf 5.0.3 installieren", "Install 5.0.3");
        uninstallButton.Enabled = installedVersion is not null || File.Exists(Program.BridgeExe);
        certButton.Enabled = File.Exists(CurrentCaExportPath());
        caInfoButton.Enabled = File.Exists(CurrentCaExportPath());
        repairButton.Enabled = installedVersion is not null && File.Exists(Program.BridgeExe);
        // New setups start the Bridge with Windows. Upgrades preserve the decision already made by the user.
        if (installedVersion is null) autoStartCheck.Checked = true;
        else
        {
            autoStartCheck.ThreeState = true;
            autoStartCheck.CheckState = CheckState.Indeterminate;
            autoStartCheck.Enabled = false;
        }
        // Choice-capable switches show an unverified state rather than asserting a
        // feature state before the authenticated Manager snapshot has been read.
        foreach (var cb in new[] { diagnosticLogCheck, rankingLogCheck, roonCheck,
            roonLogCheck, connectionInspectorEnabled,
            connectionInspectorLogEnabled })
        {
            cb.ThreeState = true;
            cb.CheckState = CheckState.Indeterminate;
            cb.Enabled = false;
        }
        Loc(roonStatusLabel, "○ Roon: Status wird geladen …", "○ Roon: Loading status …");
        SuspendLayout();
        BuildUi(installedVersion);
        ApplyLanguage();
        Program.StartupTiming?.Mark("ui-language-complete");
        managerSurface?.CompleteBuild();
        ResumeLayout(false);
        installButton.Click += async (_, _) => await InstallAsync();
        repairButton.Click += async (_, _) => await RepairAsync();
        uninstallButton.Click += async (_, _) => await UninstallAsync();
        startButton.Click += async (_, _) => await StartAsync();
        stopButton.Click += async (_, _) => await StopAsync();
        certButton.Click += (_, _) => ShowCertificate();
        caInfoButton.Click += (_, _) => ShowCaInfoPdf();
        licenseButton.Click += (_, _) => OpenLegalPdf(true);
        noticesButton.Click += (_, _) => OpenLegalPdf(false);
        languageDeButton.Click += async (_, _) => await SetLanguageAsync(UiLanguage.De);
        languageEnButton.Click += async (_, _) => await SetLanguageAsync(UiLanguage.En);
        // License acceptance gates installation only; other controls use their own availability rules.
        licenseCheck.CheckedChanged += (_, _) => UpdateInstallButtonState();
        closeButton.Click += (_, _) => Close();
        rawDataButton.Click += async (_, _) => await ShowRawDataAsync();
        logButton.Click += async (_, _) => await ShowDiagnosticLogAsync();
        rankingLogButton.Click += async (_, _) => await ShowRankingLogAsync();
        roonLogButton.Click += async (_, _) => await ShowRoonLogAsync();
        versionButton.Click += (_, _) => OpenVersionPdf();
        diagnosticLogCheck.CheckedChanged += async (_, _) => await DiagnosticLogChangedAsync();
        rankingLogCheck.CheckedChanged += async (_, _) => await RankingLogChangedAsync();
        roonCheck.CheckedChanged += async (_, _) => await RoonChangedAsync();
        roonLogCheck.CheckedChanged += async (_, _) => await RoonLogChangedAsync();
        connectionInspectorTimer.Tick += async (_, _) => await RefreshRuntimeStatusAsync();
        updateConfigButton.Click += async (_, _) => await UpdateConfigurationAsync();
        discoverHqpButton.Click += async (_, _) => await DiscoverHqPlayersAsync();
        hqpDeviceCombo.SelectionChangeCommitted += async (_, _) => await SelectHqPlayerFromListAsync();
        manualHqpButton.Click += async (_, _) => await AddManualHqPlayerAsync();
        // Checking HQPlayer lokal clears the host, because the local target is implied. Unsaved
        // changes are marked only in manager mode.
        localHqpCheck.CheckedChanged += (_, _) => { if (!uiUpdates.CanWrite()) return; hqpHost.Enabled = !localHqpCheck.Checked && !uninstallOnly; if (localHqpCheck.Checked) hqpHost.Text = ""; adminDirty = managerMode; };
        // Only typing by the user marks the form dirty. Programmatic updates from snapshots happen
        // without focus or inside an apply block.
        hqpHost.TextChanged += (_, _) => { if (managerMode && hqpHost.Focused && uiUpdates.CanWrite()) adminDirty = true; };
        // Changing the address switches the refresh controller to the new target. All state
        // confirmed for the old address is reset to unconfirmed, so values from one Bridge are
        // never shown for another.
        serverIp.TextChanged += (_, _) =>
        {
            // CanWrite is false inside an apply block, so text set programmatically, such as the
            // detected address, does not trigger this reset recursively.
            if (!uiUpdates.CanWrite()) return;
            using var _ = managerSurface?.BatchUpdate();
            managerRefresh.ChangeServer(serverIp.Text);
            lastManagerSnapshot = null;
            bridgeApiConfirmed = false;
            // Inside BeginApply the indeterminate reset is not seen as a user change, so the
            // CheckedChanged handlers post nothing.
            using (uiUpdates.BeginApply())
                foreach (var cb in new[] { diagnosticLogCheck, rankingLogCheck, roonCheck,
                    roonLogCheck, connectionInspectorEnabled,
                    connectionInspectorLogEnabled })
                {
                    cb.ThreeState = true; cb.CheckState = CheckState.Indeterminate; cb.Enabled = false;
                }
            Loc(bridgeStatusLabel, "● Adresse wird geprüft …", "● Checking address …"); bridgeStatusLabel.ForeColor = Gold;
            Loc(hqpStatusLabel, "● Status unbestätigt", "● Status unconfirmed"); hqpStatusLabel.ForeColor = TextMuted;
            Loc(roonStatusLabel, "○ Roon: Status unbestätigt", "○ Roon: Status unconfirmed"); roonStatusLabel.ForeColor = TextMuted;
            Loc(connectionInspectorSummary, "○ Status wird geladen …", "○ Loading status …"); connectionInspectorSummary.ForeColor = TextMuted;
            Loc(bridgeTimestampLabel, "Letzter erfolgreicher Kontakt: –", "Last successful contact: –");
            Loc(hqpTimestampLabel, "Letzter erfolgreicher Kontakt: –", "Last successful contact: –");
            hqpTitleLabel.Text = "HQPlayer"; hqpEndpointLabel.Text = ""; hqpDeviceCombo.Items.Clear();
            bridgeEndpointLabel.Text = "";
            UpdateActionButtons();
        };
        autoStartCheck.CheckedChanged += async (_, _) => await AutoStartChangedAsync();
        Shown += async (_, _) =>
        {
            Program.StartupTiming?.Mark("window-shown", fromProcessStart: true);
            if (managerMode)
            {
                BeginInvoke(() =>
                    Program.StartupTiming?.Mark("first-ui-dispatch", fromProcessStart: true));
            }
            // In uninstall-only mode the window only runs the uninstall dialog and closes, whether
            // it was cancelled or finished. The timers and probes below never start.
            if (uninstallOnly) { await UninstallAsync(); if (!IsDisposed) Close(); return; }
            // Set before the refreshes start, because RefreshRuntimeStatusAsync and
            // RefreshLocalAddressAsync return early until the window is shown.
            windowShown = true;
            if (managerMode) connectionInspectorTimer.Start();
            UpdateActionButtons();
            await Task.WhenAll(RefreshServiceStateAsync(), RefreshRuntimeStatusAsync(), RefreshLocalAddressAsync());
        };
        // Order matters. Stopping the timer and cancelling windowLifetime come first, so no tick
        // or pending call reaches the controllers and client that are disposed next.
        FormClosed += (_, _) =>
        {
            connectionInspectorTimer.Stop();
            connectionInspectorTimer.Dispose();
            windowLifetime.Cancel();
            managerRefresh.Dispose();
            serviceRefresh.Dispose();
            managerApi.Dispose();
            windowLifetime.Dispose();
        };
        Paint += (_, _) => Program.StartupTiming?.Mark("first-paint", fromProcessStart: true);
        if (uninstallOnly)
        {
            installButton.Visible = repairButton.Visible = startButton.Visible = stopButton.Visible = certButton.Visible = caInfoButton.Visible = false;
            serverIp.Enabled = hqpHost.Enabled = localHqpCheck.Enabled = false;
            autoStartCheck.Visible = false;
            licenseCheck.Visible = false;
            licenseButton.Visible = false;
            noticesButton.Visible = false;
            status.Text = Tr("Die Bridge kann vollständig entfernt werden. Persönliche Favoriten und Konfiguration können auf Wunsch erhalten bleiben.", "The Bridge can be removed completely. Personal favorites and configuration can be retained if desired.");
        }
        Program.StartupTiming?.Mark("constructor-complete");
    }

    private void BuildUi(string? installedVersion)
    {
        if (managerMode && !uninstallOnly)
        {
            BuildManagerUi(installedVersion);
            Program.StartupTiming?.Mark("ui-build-complete");
            FinishUiStyling();
            Program.StartupTiming?.Mark("ui-style-complete");
            return;
        }
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(30, 20, 30, 30), ColumnCount = 1, AutoScroll = true, BackColor = Bg, ForeColor = TextMain };
        var header = new TableLayoutPanel
        {
            AutoSize = true, ColumnCount = 3, BackColor = PanelBg,
            Padding = new Padding(12, 8, 12, 8),
            Margin = new Padding(0, 0, 0, 4), Anchor = AnchorStyles.Left | AnchorStyles.Right
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 65F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        using (var stream = typeof(Program).Assembly.GetManifestResourceStream("LanlaRia.Logo.png"))
        {
            var logo = new PictureBox { Width = 47, Height = 47, SizeMode = PictureBoxSizeMode.Zoom, BackColor = PanelBg, Margin = new Padding(0, 0, 12, 0) };
            if (stream is not null) using (var img = Image.FromStream(stream)) logo.Image = new Bitmap(img);
            header.Controls.Add(logo, 0, 0);
        }

        var titles = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = PanelBg, Anchor = AnchorStyles.Left, Margin = new Padding(0, 2, 0, 0) };
        titles.Controls.Add(new Label { Text = "LanlaRia HQPlayer Bridge", ForeColor = Color.White, BackColor = PanelBg, Font = new Font(Font.FontFamily, 19F, FontStyle.Bold), AutoSize = true });
        var versionLabel = new Label
        {
            ForeColor = TextMuted,
            BackColor = PanelBg,
            AutoSize = true,
            Margin = new Padding(0, 5, 0, 0),
            Tag = "__version"
        };
        titles.Controls.Add(versionLabel);
        header.Controls.Add(titles, 1, 0);

        // German and English are toggled in place; the active one is highlighted by
        // UpdateLanguageButtonStyle.
        var languageBox = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = PanelBg, Anchor = AnchorStyles.Top | AnchorStyles.Right, Margin = new Padding(8, 2, 0, 0) };
        languageDeButton.Padding = new Padding(8, 3, 8, 3);
        languageEnButton.Padding = new Padding(8, 3, 8, 3);
        languageBox.Controls.Add(languageDeButton);
        languageBox.Controls.Add(languageEnButton);
        header.Controls.Add(languageBox, 2, 0);
        root.Controls.Add(header);

        if (managerMode)
        {
            var statusBox = SectionGroup("Status", "Status");
            var statusRow = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(8, 6, 8, 8), BackColor = PanelBg, Dock = DockStyle.Top };
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            statusRow.Controls.Add(StatusBlock("Bridge Server", "Bridge Server", bridgeStatusLabel, bridgeEndpointLabel, bridgeTimestampLabel), 0, 0);
            statusRow.Controls.Add(StatusBlock("HQPlayer", "HQPlayer", hqpStatusLabel, hqpEndpointLabel, hqpTimestampLabel, hqpTitleLabel), 1, 0);
            statusBox.Controls.Add(statusRow);
            root.Controls.Add(statusBox);

            var settingsBox = SectionGroup("Administration", "Administration");
            var settingsPanel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8, 4, 8, 6), Margin = new Padding(3, 3, 3, 10), BackColor = PanelBg, Dock = DockStyle.Top };
            autoStartCheck.BackColor = PanelBg;
            settingsPanel.Controls.Add(autoStartCheck);
            diagnosticLogCheck.BackColor = PanelBg;
            rankingLogCheck.BackColor = PanelBg;
            var diagnosticLogRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = PanelBg, Margin = new Padding(0, 0, 0, 2) };
            diagnosticLogCheck.Margin = new Padding(0, 3, 24, 3);
            rankingLogCheck.Margin = new Padding(0, 3, 0, 3);
            diagnosticLogRow.Controls.Add(diagnosticLogCheck);
            diagnosticLogRow.Controls.Add(rankingLogCheck);
            settingsPanel.Controls.Add(diagnosticLogRow);
            roonCheck.BackColor = PanelBg;
            roonLogCheck.BackColor = PanelBg;
            var roonRuntimeRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = PanelBg, Margin = new Padding(0, 0, 0, 2) };
            roonCheck.Margin = new Padding(0, 3, 24, 3);
            roonLogCheck.Margin = new Padding(0, 3, 0, 3);
            roonRuntimeRow.Controls.Add(roonCheck);
            roonRuntimeRow.Controls.Add(roonLogCheck);
            settingsPanel.Controls.Add(roonRuntimeRow);
            roonStatusLabel.BackColor = PanelBg;
            settingsPanel.Controls.Add(roonStatusLabel);
            settingsPanel.Controls.Add(FieldRow("Bridge-Server IPv4", "Bridge Server IPv4", serverIp, PanelBg));
            settingsPanel.Controls.Add(Loc(new Label { Text = "HTTPS-Port: 43822", AutoSize = true, ForeColor = TextMuted, BackColor = PanelBg, Margin = new Padding(240, 0, 0, 4) }, "HTTPS-Port: 43822", "HTTPS port: 43822"));
            // hqpDeviceCombo keeps its full readable width; only the outer grid panel follows
            // the settings column, preventing right-side clipping on narrow windows.
            var hqpLine = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, BackColor = PanelBg, Margin = new Padding(0, 8, 0, 2) };
            hqpLine.Controls.Add(new Label { Text = Tr("HQPlayer", "HQPlayer"), AutoSize = true, Width = 220, ForeColor = TextMain, BackColor = PanelBg, Margin = new Padding(0, 8, 12, 0) });
            hqpDeviceCombo.BackColor = Color.FromArgb(12, 12, 12);
            hqpDeviceCombo.ForeColor = TextMain;
            hqpDeviceCombo.FlatStyle = FlatStyle.Flat;
            hqpLine.Controls.Add(hqpDeviceCombo);
            settingsPanel.Controls.Add(hqpLine);
            var hqpButtonRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, BackColor = PanelBg, Margin = new Padding(0, 3, 0, 2) };
            hqpButtonRow.Controls.Add(discoverHqpButton);
            hqpButtonRow.Controls.Add(manualHqpButton);
            settingsPanel.Controls.Add(hqpButtonRow);
            settingsBox.Padding = new Padding(10, 8, 10, 12);
            settingsBox.Controls.Add(settingsPanel);
            root.Controls.Add(settingsBox);

            var inspectorBox = SectionGroup("Connection Inspector", "Connection Inspector");
            inspectorBox.Padding = new Padding(10, 8, 10, 12);
            var inspectorPanel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8, 4, 8, 6), BackColor = PanelBg, Dock = DockStyle.Top };
            var inspectorCheckRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = PanelBg };
            inspectorCheckRow.Controls.Add(connectionInspectorEnabled);
            inspectorCheckRow.Controls.Add(connectionInspectorLogEnabled);
            inspectorPanel.Controls.Add(inspectorCheckRow);
            var inspectorActions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = PanelBg };
            inspectorActions.Controls.Add(connectionInspectorSummary);
            inspectorActions.Controls.Add(connectionInspectorMonitorButton);
            inspectorPanel.Controls.Add(inspectorActions);
            inspectorBox.Controls.Add(inspectorPanel);
            root.Controls.Add(inspectorBox);
            connectionInspectorEnabled.CheckedChanged += async (_, _) => await ConnectionInspectorChangedAsync();
            connectionInspectorLogEnabled.CheckedChanged += async (_, _) => await ConnectionInspectorChangedAsync();
            connectionInspectorMonitorButton.Click += (_, _) =>
            {
                if (!string.IsNullOrWhiteSpace(serverIp.Text))
                    new ConnectionMonitorForm(serverIp.Text.Trim(), uiLanguage).Show(this);
            };
        }
        if (managerMode && installedVersion is not null)
        {
            var certificateBox = SectionGroup("Zertifikate und Lizenzbestimmungen", "Certificates and license terms");
            certificateBox.Padding = new Padding(10, 8, 10, 12);
            var legalPanel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = PanelBg, Dock = DockStyle.Top, Padding = new Padding(8, 4, 8, 6) };
            var legalButtons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, BackColor = PanelBg, Margin = new Padding(0, 2, 0, 0) };
            legalButtons.Controls.Add(certButton);
            legalButtons.Controls.Add(caInfoButton);
            legalButtons.Controls.Add(licenseButton);
            legalButtons.Controls.Add(noticesButton);
            foreach (Control button in legalButtons.Controls)
            {
                if (button is Button b) { b.Padding = new Padding(10, 0, 10, 0); b.Margin = new Padding(3, 2, 3, 2); }
            }
            legalPanel.Controls.Add(legalButtons);
            certificateBox.Controls.Add(legalPanel);
            root.Controls.Add(certificateBox);
        }

        if (!managerMode && !uninstallOnly)
        {
            var safetyInfo = Loc(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(690, 0),
                Margin = new Padding(0, 10, 0, 8), ForeColor = TextMuted
            }, "HTTPS-Sicherheit: Das Setup erzeugt und installiert auf diesem Windows-Server die lokale, rechnerbezogene Zertifizierungsstelle ‘LanlaRia HQPlayer Bridge CA - <Computername>’. Sie dient ausschließlich der verschlüsselten Authentifizierung der Bridge im lokalen Netzwerk und ist keine öffentliche oder qualifizierte Zertifizierungsstelle.", "HTTPS security: Setup creates and installs on this Windows Bridge Server the local, machine-specific certificate authority ‘LanlaRia HQPlayer Bridge CA - <Computername>’. It is used exclusively to authenticate the Bridge over encrypted HTTPS on the local network and is not a public or qualified certificate authority.");
            root.Controls.Add(safetyInfo);
            root.Controls.Add(licenseCheck);
            var legalRow = new FlowLayoutPanel
            {
                AutoSize = true, FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(0, 5, 0, 6), BackColor = Bg
            };
            legalRow.Controls.Add(licenseButton);
            legalRow.Controls.Add(noticesButton);
            root.Controls.Add(legalRow);
        }
        root.Controls.Add(SectionTitle("Aktionen", "Actions"));
        status.Margin = new Padding(0, 5, 0, 4);
        root.Controls.Add(status);
        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0, 7, 0, 14),
            BackColor = Bg
        };
        if (!managerMode)
        {
            actions.Controls.Add(installButton);
            actions.Controls.Add(closeButton);
        }
        else
        {
            actions.Controls.Add(startButton);
            actions.Controls.Add(stopButton);
            actions.Controls.Add(repairButton);
            actions.Controls.Add(rawDataButton);
            actions.Controls.Add(logButton);
            actions.Controls.Add(rankingLogButton);
            actions.Controls.Add(roonLogButton);
            actions.Controls.Add(versionButton);
            actions.Controls.Add(uninstallButton);
            actions.Controls.Add(closeButton);
        }
        root.Controls.Add(actions);
        root.Controls.Add(progress);
        var frame = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, BackColor = Bg, Margin = Padding.Empty, Padding = Padding.Empty };
        frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        frame.Controls.Add(BuildCustomTitleBar(), 0, 0);
        frame.Controls.Add(root, 0, 1);
        Controls.Add(frame);
        FinishUiStyling();
    }

    private void FinishUiStyling()
    {
        ApplyDarkTheme(this);
        StyleButton(startButton, Color.FromArgb(20, 20, 20), Gold);
        StyleButton(stopButton, Color.FromArgb(20, 20, 20), Color.FromArgb(235, 160, 160), Color.FromArgb(181, 108, 108));
        StyleButton(certButton, Color.FromArgb(20, 20, 20), Gold);
        StyleButton(caInfoButton, Color.FromArgb(20, 20, 20), Gold);
        StyleButton(repairButton, Color.FromArgb(20, 20, 20), TextMain);
        StyleButton(rawDataButton, Color.FromArgb(20, 20, 20), Gold);
        StyleButton(logButton, Color.FromArgb(20, 20, 20), Gold);
        StyleButton(rankingLogButton, Color.FromArgb(20, 20, 20), Gold);
        StyleButton(roonLogButton, Color.FromArgb(20, 20, 20), Gold);
        StyleButton(versionButton, Color.FromArgb(20, 20, 20), Gold);
        StyleButton(uninstallButton, Color.FromArgb(20, 20, 20), TextMain);
        StyleButton(closeButton, Color.FromArgb(20, 20, 20), TextMain);
        StyleButton(updateConfigButton, Color.FromArgb(20, 20, 20), Gold);
        certButton.Font = new Font(Font.FontFamily, Font.Size, FontStyle.Regular);
        caInfoButton.Font = new Font(Font.FontFamily, Font.Size, FontStyle.Regular);
        licenseButton.Font = new Font(Font.FontFamily, Font.Size, FontStyle.Regular);
        noticesButton.Font = new Font(Font.FontFamily, Font.Size, FontStyle.Regular);
        discoverHqpButton.Font = new Font(Font.FontFamily, Font.Size, FontStyle.Regular);
        manualHqpButton.Font = new Font(Font.FontFamily, Font.Size, FontStyle.Regular);
        StyleButton(discoverHqpButton, Color.FromArgb(20, 20, 20), Gold);
        StyleButton(manualHqpButton, Color.FromArgb(20, 20, 20), Gold);
        StyleButton(licenseButton, Color.FromArgb(20, 20, 20), Gold);
        StyleButton(noticesButton, Color.FromArgb(20, 20, 20), Gold);
        StyleButton(installButton, Gold, Color.FromArgb(18, 14, 8), Gold);
        StyleButton(languageDeButton, Color.FromArgb(20, 20, 20), TextMain);
        StyleButton(languageEnButton, Color.FromArgb(20, 20, 20), TextMain);
        UpdateLanguageButtonStyle();
        UpdateInstallButtonState();
        UpdateActionButtons();
    }

    private void BuildManagerUi(string? installedVersion)
    {
        CompactManagerSection Section(string de, string en) =>
            managerSurface!.AddSection(SectionGroup(de, en), Font);
        Label Caption(string de, string en) => Loc(new Label { ForeColor = TextMain, BackColor = PanelBg }, de, en);

        // Logo and version stay directly on the dark surface.
        using (var stream = typeof(Program).Assembly.GetManifestResourceStream("LanlaRia.Logo.png"))
        {
            var logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = PanelBg };
            if (stream is not null) using (var img = Image.FromStream(stream)) logo.Image = new Bitmap(img);
            var title = new Label
            {
                Text = "LanlaRia HQPlayer Bridge", ForeColor = Color.White, BackColor = PanelBg,
                Font = new Font(Font.FontFamily, 19F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter
            };
            var version = new Label
            {
                ForeColor = TextMuted, BackColor = PanelBg, TextAlign = ContentAlignment.MiddleCenter,
                Tag = "__version"
            };
            var surfacePanel = new Panel { BackColor = PanelBg };
            managerSurface = new CompactManagerSurface(
                surfacePanel, logo, title, version, languageDeButton, languageEnButton)
            {
                Dock = DockStyle.Fill,
                BackColor = Bg
            };
        }

        Section("Status", "Status").Status(
            StatusLabels("Bridge Server", bridgeStatusLabel, bridgeEndpointLabel, bridgeTimestampLabel),
            StatusLabels("HQPlayer", hqpStatusLabel, hqpEndpointLabel, hqpTimestampLabel, hqpTitleLabel));

        var admin = Section("Administration", "Administration");
        admin.Flow(autoStartCheck);
        admin.Flow(diagnosticLogCheck, rankingLogCheck);
        admin.Flow(roonCheck, roonLogCheck);
        roonStatusLabel.BackColor = PanelBg;
        admin.Text(roonStatusLabel);
        admin.Field(Caption("Bridge-Server IPv4", "Bridge Server IPv4"), serverIp);
        admin.Text(Loc(new Label
        {
            ForeColor = TextMuted, BackColor = PanelBg
        }, "HTTPS-Port: 43822", "HTTPS port: 43822"));
        hqpDeviceCombo.BackColor = FieldBg;
        hqpDeviceCombo.ForeColor = TextMain;
        hqpDeviceCombo.FlatStyle = FlatStyle.Flat;
        admin.Field(Caption("HQPlayer", "HQPlayer"), hqpDeviceCombo);
        // Live status for HQPlayer discovery. It stays blank when no discovery
        // message is pending.
        discoveryStatusLabel.BackColor = PanelBg;
        admin.Text(discoveryStatusLabel, hideWhenEmpty: true);
        admin.Flow(discoverHqpButton, manualHqpButton);

        var inspector = Section("Connection Inspector", "Connection Inspector");
        inspector.Flow(connectionInspectorEnabled, connectionInspectorLogEnabled);
        connectionInspectorSummary.BackColor = PanelBg;
        // The dedicated Connection Monitor owns the full list.
        inspector.Text(connectionInspectorSummary);
        inspector.Flow(connectionInspectorMonitorButton);
        connectionInspectorEnabled.CheckedChanged += async (_, _) => await ConnectionInspectorChangedAsync();
        connectionInspectorLogEnabled.CheckedChanged += async (_, _) => await ConnectionInspectorChangedAsync();
        connectionInspectorMonitorButton.Click += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(serverIp.Text))
                new ConnectionMonitorForm(serverIp.Text.Trim(), uiLanguage).Show(this);
        };

        Section("Zertifikate und Lizenzbestimmungen", "Certificates and license terms")
            .Flow(certButton, caInfoButton, licenseButton, noticesButton);

        var actions = Section("Aktionen", "Actions");
        status.BackColor = PanelBg;
        actions.Text(status, hideWhenEmpty: true);
        actions.Flow(startButton, stopButton, repairButton, rawDataButton, logButton,
            rankingLogButton, roonLogButton, versionButton, uninstallButton, closeButton);
        actions.Progress(progress);
        managerTitleBar = BuildCustomTitleBar();
        managerTitleBar.Dock = DockStyle.Top;
        managerTitleBar.Height = DesktopWindowLayout.Scale(34, DeviceDpi);
        Controls.Add(managerSurface);
        Controls.Add(managerTitleBar);
    }

    /// <summary>
    /// Loc stores both texts in Tag, so ApplyLanguage can later retranslate the control. Tag cannot
    /// hold anything else on such controls.
    /// </summary>
    private TControl Loc<TControl>(TControl control, string de, string en) where TControl : Control
    {
        control.Tag = new LocalizedText(de, en);
        control.Text = Tr(de, en);
        return control;
    }

    private string Tr(string de, string en) => uiLanguage == UiLanguage.En ? en : de;

    private Label SectionTitle(string de, string en) =>
        Loc(new Label
    {
            AutoSize = true, ForeColor = Gold,
            Font = new Font((SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont).FontFamily, 10.5F, FontStyle.Bold),
            Margin = new Padding(0, 6, 0, 5)
        }, de, en);

    private Control StatusBlock(string de, string en, Label state, Label endpoint, Label timestamp, Label? titleLabel = null)
    {
        // The manager gives this block the whole column. Dynamic endpoints can be
        // longer than a fixed 270 px label, so allow WinForms to use the assigned width
        // instead of rendering an ellipsis in the middle of IP/path information.
        Control block = managerMode && !uninstallOnly
            ? new ResponsiveStackPanel { BackColor = PanelBg }
            : new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, BackColor = PanelBg, Margin = new Padding(0, 0, 18, 0) };
        var title = titleLabel ?? new Label { AutoSize = true };
        title.AutoSize = true;
        title.ForeColor = TextMuted;
        title.BackColor = PanelBg;
        if (titleLabel is null)
            block.Controls.Add(Loc(title, de, en));
        else
        {
            // A supplied title label keeps a fixed name. Its text is replaced by the HQPlayer name
            // from snapshots, so it is not localized.
            title.Text = de;
            block.Controls.Add(title);
        }
        Loc(state, "● Status wird geprüft", "● Checking status");
        state.ForeColor = TextMuted;
        state.BackColor = PanelBg;
        state.Font = new Font((SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont).FontFamily, 10F, FontStyle.Bold);
        endpoint.ForeColor = TextMuted;
        endpoint.BackColor = PanelBg;
        endpoint.Margin = new Padding(0, 3, 0, 0);
        timestamp.ForeColor = TextMuted;
        timestamp.BackColor = PanelBg;
        timestamp.Margin = new Padding(0, 1, 0, 0);
        timestamp.Font = new Font((SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont).FontFamily, 8.5F, FontStyle.Regular);
        Loc(timestamp, "Letzter erfolgreicher Kontakt: –", "Last successful contact: –");
        block.Controls.Add(state);
        block.Controls.Add(endpoint);
        block.Controls.Add(timestamp);
        return block;
    }

    private GroupBox SectionGroup(string de, string en) =>
        Loc(new CleanGroupBox
    {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ForeColor = Gold, BackColor = PanelBg,
            Padding = new Padding(10, 8, 10, 16),
            Margin = new Padding(0, 4, 0, 14), Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Font = new Font((SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont).FontFamily, 10.5F, FontStyle.Bold)
        }, de, en);

    private Control FieldRow(string de, string en, Control field, Color? background = null)
    {
        var rowBackground = background ?? Bg;
        return new TableLayoutPanel
    {
            AutoSize = true, ColumnCount = 2,
            Margin = new Padding(0, 4, 0, 5), BackColor = rowBackground,
            ColumnStyles = { new ColumnStyle(SizeType.Absolute, 240F), new ColumnStyle(SizeType.AutoSize) },
            Controls = { { Loc(new Label { AutoSize = true, Anchor = AnchorStyles.Left, Padding = new Padding(0, 6, 0, 0), ForeColor = TextMain, BackColor = rowBackground }, de, en), 0, 0 }, { field, 1, 0 } }
        };
    }

    protected override void OnLoad(EventArgs e)
    {
        // Initial bounds are applied once per window, before base.OnLoad shows it.
        if (managerMode && !uninstallOnly && !initialWindowBoundsApplied)
        {
            initialWindowBoundsApplied = true;
            int titleHeight = DesktopWindowLayout.Scale(34, DeviceDpi);
            if (managerTitleBar is not null) managerTitleBar.Height = titleHeight;
            Rectangle bounds = DesktopWindowLayout.InitialBounds(
                Screen.FromPoint(Cursor.Position).WorkingArea, DeviceDpi,
                new Size(CompactManagerGeometry.PreferredWidth, CompactManagerGeometry.PreferredHeight), new Size(640, 420));
            // The initial height comes from measuring the content at the chosen width. Without a
            // manager surface, the preferred height is scaled for the current DPI.
            int initialContentHeight = managerSurface?.MeasureInitialContentHeight(
                Math.Max(1, bounds.Width - Padding.Horizontal))
                ?? DesktopWindowLayout.Scale(CompactManagerGeometry.PreferredHeight, DeviceDpi);
            // Converts device pixels back to 96-DPI units, with DPI floored at 96. For example,
            // 1020 px content plus a 51 px title bar and 12 px padding at 144 DPI gives 1083 × 96
            // / 144 = 722.
            int requiredDipHeight = (int)Math.Ceiling(
                (initialContentHeight + titleHeight + Padding.Vertical) * 96d / Math.Max(96, DeviceDpi));
            NativeWindowTheme.ApplyInitialBounds(this, new Size(CompactManagerGeometry.PreferredWidth, requiredDipHeight), new Size(640, 420));
            PerformLayout();
            managerSurface?.PerformLayout();
            Program.StartupTiming?.Mark("initial-layout-complete");
        }
        base.OnLoad(e);
    }

#if !MONO
    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        // After the first layout, a DPI change refits the current bounds instead of recomputing
        // them, and rescales the title bar height.
        if (managerMode && !uninstallOnly && initialWindowBoundsApplied)
        {
            NativeWindowTheme.FitExistingBounds(this, new Size(640, 420));
            if (managerTitleBar is not null)
                managerTitleBar.Height = DesktopWindowLayout.Scale(34, DeviceDpi);
            managerSurface?.InvalidateMetrics();
        }
    }
#endif

    protected override void WndProc(ref Message m)
    {
        // The base procedure runs first so the resize hit test can adjust its result for the
        // borderless window.
        base.WndProc(ref m);
        NativeWindowTheme.ApplyResizeHitTest(this, ref m);
        if (managerMode && !uninstallOnly && initialWindowBoundsApplied &&
            NativeWindowTheme.IsWorkingAreaChange(m))
            NativeWindowTheme.FitExistingBounds(this, new Size(640, 420));
    }

    private Control BuildCustomTitleBar() => NativeWindowTheme.CreateTitleBar(this, () => !busy);

    private static void ApplyDarkTheme(Control control)
    {
        foreach (Control child in control.Controls)
        {
            // Controls tagged "__chrome" keep their own styling, and their children are skipped as
            // well.
            if (Equals(child.Tag, "__chrome"))
                continue;
            switch (child)
            {
                case TextBox tb:
                    tb.BackColor = FieldBg;
                    tb.ForeColor = TextMain;
                    tb.BorderStyle = BorderStyle.FixedSingle;
                    break;
                case Button btn:
                    StyleButton(btn, Color.FromArgb(35, 35, 35), TextMain);
                    break;
                case Label lbl:
                    // Labels already on a panel background keep it. Only labels using the default
                    // ControlText color are recolored.
                    if (lbl.BackColor != PanelBg)
                    {
                        lbl.BackColor = Bg;
                        if (lbl.ForeColor == SystemColors.ControlText) lbl.ForeColor = TextMain;
                    }
                    break;
                case CheckBox cb:
                    // Checkboxes take their parent's background so they blend into panels.
                    cb.BackColor = cb.Parent?.BackColor ?? Bg; cb.ForeColor = TextMain;
                    break;
                case TableLayoutPanel or FlowLayoutPanel:
                    if (child.BackColor == SystemColors.Control) child.BackColor = Bg;
                    child.ForeColor = TextMain;
                    break;
            }
            ApplyDarkTheme(child);
        }
    }

    private static void StyleButton(Button b, Color back, Color fore, Color? borderColor = null)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderColor = borderColor ?? Border;
        b.FlatAppearance.BorderSize = 1;
        b.BackColor = back;
        b.ForeColor = fore;
        b.Padding = new Padding(10, 5, 10, 5);
        b.UseVisualStyleBackColor = false;
        if (b is RoundedButton rounded)
        {
            rounded.CornerRadius = 9;
            rounded.BorderColor = borderColor ?? Border;
        }
    }

    private async Task SetLanguageAsync(UiLanguage language)
    {
        // CanWrite("language") blocks a second switch while the first is still being stored.
        if (!uiUpdates.CanWrite("language")) return;
        var target = serverIp.Text.Trim();
        // Without a manager connection or a Bridge address, the language is only a local
        // preference and is saved at once.
        if (!managerMode || uninstallOnly || target.Length == 0)
        {
            SetDisplayedLanguage(language);
            LanguagePreference.Save(language);
            return;
        }
        // The display switches at once and is reverted only when a confirmed
        // Bridge could not store the new value.
        var previous = uiLanguage;
        var wasConnected = bridgeApiConfirmed;
        using var edit = uiUpdates.BeginEdit("language");
        // Invalidating the refresh drops any snapshot already in flight, so its older locale
        // cannot flip the display back.
        managerRefresh.Invalidate();
        languageDeButton.Enabled = languageEnButton.Enabled = false;
        SetDisplayedLanguage(language);
        try
        {
            await managerApi.SetUiLanguageAsync(
                target, language == UiLanguage.En ? "en" : "de", windowLifetime.Token);
            // If the address changed during the call, the result belongs to another Bridge and is
            // not saved locally.
            if (IsDisposed || !target.Equals(serverIp.Text.Trim(), StringComparison.OrdinalIgnoreCase)) return;
            LanguagePreference.Save(language);
        }
        catch (Exception)
        {
            // Cancellation on close and replies for a changed address are ignored without touching
            // the display.
            if (IsDisposed || windowLifetime.IsCancellationRequested ||
                !target.Equals(serverIp.Text.Trim(), StringComparison.OrdinalIgnoreCase)) return;
            // Only a Bridge that was confirmed before the switch reverts the display. If the
            // Bridge was never reached, the choice is kept as a local preference instead.
            if (wasConnected) SetDisplayedLanguage(previous);
            else LanguagePreference.Save(language);
            Loc(status, "Sprache konnte auf der Bridge nicht gespeichert werden.",
                "Could not save the language on the Bridge.");
        }
        finally
        {
            if (!IsDisposed)
                languageDeButton.Enabled = languageEnButton.Enabled = true;
        }
    }

    private void SetDisplayedLanguage(UiLanguage language)
    {
        if (uiLanguage == language) return;
        uiLanguage = language;
        ApplyLanguage();
    }

    private void ApplyLanguage()
    {
        // Translate the whole manager as one layout transaction.
        using var _ = managerSurface?.BatchUpdate();
        TranslateTaggedControls(this);
        autoStartCheck.Text = Tr("Bridge Server automatisch mit Windows starten", "Start Bridge Server automatically with Windows");
        localHqpCheck.Text = Tr("HQPlayer lokal", "HQPlayer local");
        licenseCheck.Text = Tr("Ich akzeptiere die Lizenzbedingungen (EULA).", "I accept the license terms (EULA).");
        licenseButton.Text = "EULA";
        noticesButton.Text = Tr("Drittanbieter-Lizenzen", "Third-party licenses");
        startButton.Text = Tr("Bridge Server starten", "Start Bridge Server");
        stopButton.Text = Tr("Bridge Server beenden", "Stop Bridge Server");
        certButton.Text = Tr("CA bereitstellen", "Provide CA");
        caInfoButton.Text = Tr("CA anzeigen", "Show CA");
        repairButton.Text = Tr("Bridge reparieren", "Repair Bridge");
        rawDataButton.Text = Tr("Aktuelle Rohdaten", "Current raw data");
        logButton.Text = Tr("Transaktions-Log", "Transaction log");
        rankingLogButton.Text = Tr("Ranking-Engine-Log", "Ranking Engine log");
        roonLogButton.Text = Tr("Bridge-Player-Log", "Bridge Player Log");
        versionButton.Text = "Version";
        diagnosticLogCheck.Text = Tr("Transaktions-Log aktivieren", "Enable transaction log");
        rankingLogCheck.Text = Tr("Ranking-Engine-Log aktivieren", "Enable Ranking Engine log");
        roonCheck.Text = Tr("Roon aktivieren", "Enable Roon");
        roonLogCheck.Text = Tr("Bridge-Player-Log aktivieren", "Enable Bridge Player Log");
        discoverHqpButton.Text = Tr("Neu suchen", "Search again");
        manualHqpButton.Text = Tr("HQPlayer manuell hinzufügen", "Add HQPlayer manually");
        uninstallButton.Text = Tr("Deinstallieren", "Uninstall");
        closeButton.Text = Tr("Schließen", "Close");
        updateConfigButton.Text = Tr("Speichern", "Save");
        connectionInspectorEnabled.Text = Tr("Aktiv", "Enabled");
        connectionInspectorLogEnabled.Text = Tr("Transaktionslog", "Transaction log");
        installButton.Text = installedVersion is null ? Tr("Installieren", "Install") : Tr("Auf 5.0.3 installieren", "Install 5.0.3");
        UpdateLanguageButtonStyle();
    }

    private void TranslateTaggedControls(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            // Controls tagged "__version" get a composed text with the installed version, "–" when
            // there is none.
            if (child.Tag is LocalizedText text)
                child.Text = uiLanguage == UiLanguage.En ? text.En : text.De;
            else if (Equals(child.Tag, "__version"))
                child.Text = managerMode
                    ? Tr("Manager 5.0.3   •   Installiert: " + (installedVersion ?? "–"), "Manager 5.0.3   •   Installed: " + (installedVersion ?? "–"))
                    : installedVersion is null ? "Setup 5.0.3" : Tr("Installiert: " + installedVersion + "   •   Setup: 5.0.3", "Installed: " + installedVersion + "   •   Setup: 5.0.3");
            TranslateTaggedControls(child);
        }
    }

    private void UpdateLanguageButtonStyle()
    {
        var german = uiLanguage == UiLanguage.De;
        StyleButton(languageDeButton, german ? Gold : Color.FromArgb(20, 20, 20),
            german ? Color.FromArgb(18, 14, 8) : TextMain, Gold);
        StyleButton(languageEnButton, german ? Color.FromArgb(20, 20, 20) : Gold,
            german ? TextMain : Color.FromArgb(18, 14, 8), Gold);
    }

    private void OpenLegalPdf(bool isEula)
    {
        var english = uiLanguage == UiLanguage.En;
        var resource = isEula
            ? english ? "LanlaRia.EULA-EN.pdf" : "LanlaRia.EULA-DE.pdf"
            : english ? "LanlaRia.THIRD-PARTY-NOTICES-EN.pdf" : "LanlaRia.THIRD-PARTY-NOTICES-DE.pdf";
        var fileName = isEula
            ? english ? "EULA-EN-5.0.3.pdf" : "EULA-DE-5.0.3.pdf"
            : english ? "THIRD-PARTY-NOTICES-EN-5.0.3.pdf" : "THIRD-PARTY-NOTICES-DE-5.0.3.pdf";
        OpenEmbeddedPdf(resource, fileName, isEula ? Tr("Endbenutzer-Lizenzvereinbarung", "End User License Agreement") : Tr("Drittanbieter-Lizenzen", "Third-party licenses"));
    }

    private enum ExistingDataAction
    {
        KeepData,
        DeleteData,
        Cancel
    }

    /// <summary>
    /// Closing the dialog through its frame leaves the default Cancel, so nothing is removed.
    /// </summary>
    private ExistingDataAction ShowExistingDataDialog(string? oldVersion, bool forUninstall)
    {
        using var dlg = new Form
        {
            Text = forUninstall ? Tr("Bridge deinstallieren", "Uninstall Bridge") : Tr("Ältere Version gefunden", "Older version found"),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(610, 205),
            BackColor = Color.FromArgb(16, 16, 16),
            ForeColor = TextMain,
            Font = Font
        };

        var existing = string.IsNullOrWhiteSpace(oldVersion) ? "Eine vorhandene Installation" : "Eine vorhandene Version der LanlaRia HQPlayer Bridge (" + oldVersion + ")";
        var existingEn = string.IsNullOrWhiteSpace(oldVersion) ? "An existing installation" : "An existing LanlaRia HQPlayer Bridge version (" + oldVersion + ")";
        var message = forUninstall
            ? "Die LanlaRia HQPlayer Bridge wird vollständig deinstalliert.\n\nSollen Konfiguration, Favoriten und Bridge-CA erhalten bleiben?"
            : existing + " wurde gefunden. Sie wird vor der Installation von 5.0.3 vollständig entfernt.\n\nSollen Konfiguration, Favoriten und Bridge-CA erhalten bleiben?";
        var messageEn = forUninstall
            ? "LanlaRia HQPlayer Bridge will be completely uninstalled.\n\nKeep configuration, favorites and the Bridge CA?"
            : existingEn + " was found. It will be completely removed before 5.0.3 is installed.\n\nKeep configuration, favorites and the Bridge CA?";
        var label = new Label { Left = 22, Top = 18, Width = 566, Height = 92, ForeColor = TextMain, Text = Tr(message, messageEn) };
        dlg.Controls.Add(label);

        var action = ExistingDataAction.Cancel;
        var keepButton = new Button { Left = 22, Top = 132, Width = 205, Height = 36, Text = Tr("Daten behalten", "Keep data") };
        var removeButton = new Button { Left = 237, Top = 132, Width = 205, Height = 36, Text = Tr("Daten nicht behalten", "Do not keep data") };
        var cancelButton = new Button { Left = 452, Top = 132, Width = 136, Height = 36, Text = Tr("Abbrechen", "Cancel") };
        StyleButton(keepButton, Gold, Color.FromArgb(18, 14, 8), Gold);
        StyleButton(removeButton, Color.FromArgb(28, 28, 28), TextMain, Color.FromArgb(170, 95, 95));
        StyleButton(cancelButton, Color.FromArgb(28, 28, 28), TextMain, Color.FromArgb(85, 85, 85));

        keepButton.Click += (_, _) =>
        {
            action = ExistingDataAction.KeepData;
            dlg.DialogResult = DialogResult.OK;
            dlg.Close();
        };
        removeButton.Click += (_, _) =>
        {
            action = ExistingDataAction.DeleteData;
            dlg.DialogResult = DialogResult.OK;
            dlg.Close();
        };
        cancelButton.Click += (_, _) =>
        {
            action = ExistingDataAction.Cancel;
            dlg.DialogResult = DialogResult.Cancel;
            dlg.Close();
        };

        dlg.Controls.AddRange(new Control[] { keepButton, removeButton, cancelButton });
        dlg.AcceptButton = keepButton;
        dlg.CancelButton = cancelButton;

        dlg.ShowDialog(this);
        return action;
    }

    private async Task InstallAsync()
    {
        if (!managerMode && !licenseCheck.Checked)
        {
            MessageBox.Show(this,
                Tr("Bitte lies und akzeptiere die Lizenzbedingungen, bevor du die Software installierst.", "Please read and accept the license terms before installing the software."),
                "LanlaRia HQPlayer Bridge", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try { SetupDeployment.RequirePayloads(typeof(Program).Assembly); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "LanlaRia HQPlayer Bridge", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        // Any installed Bridge defines its app-data version/layout. Prompt for all
        // known versions, including 3.1 where Manager.exe was introduced.
        if (InstallerCore.RequiresExistingDataDecision(installedVersion))
        {
            var dataAction = ShowExistingDataDialog(installedVersion, false);
            if (dataAction == ExistingDataAction.Cancel)
                return;

            SetBusy(true, Tr("Ältere Bridge-Version wird vollständig entfernt …", "Completely removing older Bridge version …"));
            try
            {
                await Task.Run(() =>
                {
                    // Uninstall and directory removal run off the UI thread. The directory is
                    // cleared so the fresh install does not mix with old files.
                    InstallerCore.Uninstall(dataAction == ExistingDataAction.DeleteData);
                    InstallerCore.RemoveInstallDirectoryForReinstall();
                });
            }
            catch (Exception error)
            {
                // Busy is cleared before the message box so the window is not stuck in progress
                // behind the modal dialog. The finally block clears it again harmlessly.
                SetBusy(false);
                MessageBox.Show(this, error.ToString(), Tr("Alte Version konnte nicht entfernt werden", "Could not remove old version"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            finally { SetBusy(false); }
        }

        SetBusy(true, Tr("Bridge wird installiert …", "Installing Bridge …"));
        try
        {
            await Task.Run(() =>
            {
                // The install targets the detected primary IPv4 address with an empty HQPlayer
                // host.
                InstallerCore.InstallOrUpgrade(InstallerCore.GetPrimaryIPv4(), "", false, true);
            });
            status.Text = Tr("Installation erfolgreich. Der Bridge Manager wird geöffnet.", "Installation successful. The Bridge Manager will now open.");
            installButton.Enabled = false;
            installButton.Text = Tr("Installiert", "Installed");
            // The short delay gives the status text time to paint before the Manager process
            // starts and this window closes.
            await Task.Delay(250);
            Process.Start(new ProcessStartInfo(Program.ManagerExe)
            {
                UseShellExecute = true,
                WorkingDirectory = Program.InstallDir
            });
            Close();
        }
        catch (Exception ex)
        {
            status.Text = Tr("Installation fehlgeschlagen: ", "Installation failed: ") + ex.Message;
            MessageBox.Show(this, ex.ToString(), Tr("Installation fehlgeschlagen", "Installation failed"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { SetBusy(false); }
    }

    private Label[] StatusLabels(string name, Label state, Label endpoint, Label timestamp, Label? namedTitle = null)
    {
        var title = namedTitle ?? new Label();
        title.Text = name;
        title.ForeColor = TextMuted;
        title.BackColor = PanelBg;
        // StatusLabels is the manager-surface counterpart of StatusBlock. It returns title, state,
        // endpoint and timestamp in that order.
        title.Font = Font;
        Loc(state, "● Status wird geprüft", "● Checking status");
        state.ForeColor = TextMuted;
        state.BackColor = PanelBg;
        state.Font = new Font(Font.FontFamily, 10F, FontStyle.Bold);
        endpoint.ForeColor = TextMuted;
        endpoint.BackColor = PanelBg;
        endpoint.Font = Font;
        timestamp.ForeColor = TextMuted;
        timestamp.BackColor = PanelBg;
        timestamp.Font = new Font(Font.FontFamily, 8.5F, FontStyle.Regular);
        Loc(timestamp, "Letzter erfolgreicher Kontakt: –", "Last successful contact: –");
        return new[] { title, state, endpoint, timestamp };
    }

    private void OpenEmbeddedPdf(string resourceName, string fileName, string title)
    {
        try
        {
            var installed = Path.Combine(Program.InstallDir, fileName);
            if (File.Exists(installed))
            {
                Process.Start(new ProcessStartInfo(installed) { UseShellExecute = true });
                return;
            }
            // Fallback when no installed copy exists: the embedded resource is extracted under a
            // versioned temp name, overwriting any earlier copy.
            var temp = Path.Combine(Path.GetTempPath(), "LanlaRia-5.0.3-" + fileName);
            using var stream = typeof(Program).Assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException(Tr("PDF-Ressource fehlt: ", "PDF resource missing: ") + resourceName);
            using (var output = File.Create(temp))
                stream.CopyTo(output);
            Process.Start(new ProcessStartInfo(temp) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task RepairAsync()
    {
        if (busy || uiUpdates.HasEdits) return;
        // Repair hands the configuration to another process, so the server address is checked as
        // IPv4 before anything starts.
        if (!System.Net.IPAddress.TryParse(serverIp.Text.Trim(), out var address) || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            MessageBox.Show(this, Tr("Bitte eine gültige IPv4-Adresse des Windows Bridge Servers eingeben.", "Please enter a valid IPv4 address for the Windows Bridge Server."), "LanlaRia HQPlayer Bridge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (MessageBox.Show(this,
            Tr("Die Bridge wird mit dem installierten Setup derselben Version neu eingerichtet. Konfiguration und vorhandene Bridge-CA bleiben erhalten.\n\nBridge jetzt reparieren?", "The Bridge will be reinstalled using the retained Setup of the same version. Configuration and the existing Bridge CA will be retained.\n\nRepair the Bridge now?"),
            Tr("LanlaRia HQPlayer Bridge reparieren", "Repair LanlaRia HQPlayer Bridge"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        SetBusy(true, Tr("Reparatur wird vorbereitet …", "Preparing repair …"));
        try
        {
            try
            {
                var helperDir = Path.Combine(Path.GetTempPath(), "LanlaRia-HQPlayer-Bridge");
                var helper = await Task.Run(() => SetupDeployment.PrepareRepair(
                    Program.SetupExe, Program.Version, helperDir));
                var info = new ProcessStartInfo(helper)
                {
                    UseShellExecute = true,
                    WorkingDirectory = helperDir
                };
                info.ArgumentList.Add("--repair-helper");
                // The helper gets this process's id and its start time in UTC ticks. The pair
                // identifies this Manager even if the id is reused later.
                using (var manager = Process.GetCurrentProcess())
                {
                    info.ArgumentList.Add("--manager-pid");
                    info.ArgumentList.Add(manager.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    info.ArgumentList.Add("--manager-start");
                    info.ArgumentList.Add(manager.StartTime.ToUniversalTime().Ticks
                        .ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                info.ArgumentList.Add("--server-ip");
                info.ArgumentList.Add(serverIp.Text.Trim());
                info.ArgumentList.Add("--hqp-host");
                // When local is checked, localhost is sent as the host, matching what
                // UpdateConfigurationAsync sends.
                info.ArgumentList.Add(localHqpCheck.Checked ? "localhost" : hqpHost.Text.Trim());
                info.ArgumentList.Add("--hqp-local");
                info.ArgumentList.Add(localHqpCheck.Checked ? "true" : "false");
                info.ArgumentList.Add("--autostart");
                // For an indeterminate autostart checkbox, Checked is true, so true is passed.
                info.ArgumentList.Add(autoStartCheck.Checked ? "true" : "false");
                Process.Start(info);
                status.Text = Tr("Reparatur wurde gestartet. Der Manager wird anschließend automatisch wieder geöffnet.", "Repair has started. The Manager will reopen automatically afterwards.");
                await Task.Delay(200);
                // The Manager closes itself after starting the helper. Per the status text, the
                // helper reopens it afterwards.
                Close();
            }
            catch (Exception ex)
            {
                status.Text = Tr("Reparatur konnte nicht gestartet werden: ", "Could not start repair: ") + ex.Message;
                MessageBox.Show(this, ex.ToString(), Tr("Reparatur fehlgeschlagen", "Repair failed"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally { if (!IsDisposed) SetBusy(false); }
    }

    private bool ValidateInputs()
    {
        if (!System.Net.IPAddress.TryParse(serverIp.Text.Trim(), out var address) || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            MessageBox.Show(this, Tr("Bitte eine gültige IPv4-Adresse des Windows Bridge Servers eingeben.", "Please enter a valid IPv4 address for the Windows Bridge Server."), "LanlaRia HQPlayer Bridge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        if (!localHqpCheck.Checked && string.IsNullOrWhiteSpace(hqpHost.Text))
        {
            MessageBox.Show(this, Tr("Bitte die IP bzw. den Hostnamen von HQPlayer eingeben oder ‘HQPlayer lokal’ aktivieren.", "Please enter the IP address or host name of HQPlayer or enable ‘HQPlayer local’."), "LanlaRia HQPlayer Bridge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        return true;
    }

    private async Task StartAsync()
    {
        if (busy || uiUpdates.HasEdits) return;
        // Resets the retry budget and drops any in-flight service read, so the pre-start state is
        // not applied after the command.
        InvalidateServiceState();
        bridgeApiConfirmed = false;
        SetBusy(true, Tr("Bridge Server wird gestartet …", "Starting Bridge Server …"));
        try
        {
            await Task.Run(() => InstallerCore.StartBridge());
            status.Text = Tr("Startbefehl wurde ausgeführt.", "Start command completed.");
        }
        catch (Exception ex)
        {
            status.Text = Tr("Bridge konnte nicht gestartet werden: ", "Bridge could not be started: ") + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
        // The refresh runs after busy is cleared, because RefreshRuntimeStatusAsync returns early
        // while busy.
        await Task.WhenAll(RefreshServiceStateAsync(), RefreshRuntimeStatusAsync());
    }

    private async Task StopAsync()
    {
        if (busy || uiUpdates.HasEdits) return;
        InvalidateServiceState();
        var target = serverIp.Text.Trim();
        bridgeApiConfirmed = false;
        SetBusy(true, Tr("Bridge Server wird beendet …", "Stopping Bridge Server …"));
        try
        {
            // Stopping needs the Bridge address, so it runs as an asynchronous call on the thread
            // pool. Task.Run unwraps the returned task, so its exceptions are caught here.
            await Task.Run(() => InstallerCore.StopBridgeAsync(target));
            status.Text = Tr("Bridge Server wurde beendet.", "Bridge Server was stopped.");
        }
        catch (Exception ex)
        {
            status.Text = Tr("Bridge konnte nicht beendet werden: ", "Bridge could not be stopped: ") + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
        await Task.WhenAll(RefreshServiceStateAsync(), RefreshRuntimeStatusAsync());
    }

    private Task DiagnosticLogChangedAsync() =>
        ChangeSettingAsync("diagnostic", "/api/diagnostic-log/enabled", new { enabled = diagnosticLogCheck.Checked },
            diagnosticLogCheck.Checked ? "Transaktions-Log ist aktiviert." : "Transaktions-Log ist deaktiviert.",
            diagnosticLogCheck.Checked ? "Transaction log is enabled." : "Transaction log is disabled.");

    private async Task ShowDiagnosticLogAsync()
    {
        if (string.IsNullOrWhiteSpace(serverIp.Text))
            return;

        try
        {
            var content = await InstallerCore.GetDiagnosticLogTextAsync(serverIp.Text.Trim());
            var directory = Path.Combine(Path.GetTempPath(), "LanlaRia-HQPlayer-Bridge");
            Directory.CreateDirectory(directory);
            // A per-second timestamp in the name keeps earlier exports. Two exports in the same
            // second overwrite each other.
            var path = Path.Combine(directory,
                $"Bridge-Transaktions-Log-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            // Written as UTF-8 without a BOM.
            File.WriteAllText(path, content, new System.Text.UTF8Encoding(false));
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
            status.Text = Tr("Transaktions-Log wurde als Textdatei geöffnet.", "Transaction log was opened as a text file.");
        }
        catch (Exception error)
        {
            status.Text = Tr("Log konnte nicht gelesen werden: ", "Log could not be read: ") + error.Message;
        }
    }
    private Task RankingLogChangedAsync() =>
        ChangeSettingAsync("ranking", "/api/ranking/log/enabled", new { enabled = rankingLogCheck.Checked },
            rankingLogCheck.Checked ? "Ranking-Engine-Log ist aktiviert." : "Ranking-Engine-Log ist deaktiviert.",
            rankingLogCheck.Checked ? "Ranking Engine log is enabled." : "Ranking Engine log is disabled.");
    private Task RoonLogChangedAsync() =>
        ChangeSettingAsync("roonLog", "/api/roon/log/enabled", new { enabled = roonLogCheck.Checked },
            roonLogCheck.Checked ? "Bridge-Player-Log ist aktiviert." : "Bridge-Player-Log ist deaktiviert.",
            roonLogCheck.Checked ? "Bridge Player Log is enabled." : "Bridge Player Log is disabled.");
    private Task RoonChangedAsync() =>
        ChangeSettingAsync("roon", "/api/roon/settings", new { enabled = roonCheck.Checked }, "Roon-Freigabe wurde gespeichert.", "Roon preference was saved.");
    private Task ConnectionInspectorChangedAsync() =>
        ChangeSettingAsync("connections", "/api/connection-inspector/settings", new { enabled = connectionInspectorEnabled.Checked, logEnabled = connectionInspectorLogEnabled.Checked },
            "Connection-Inspector-Einstellung wurde gespeichert.", "Connection Inspector preference was saved.");

    private async Task ChangeSettingAsync(string key, string path, object value, string successDe, string successEn)
    {
        // A setting is posted only to a confirmed Bridge, with no other action or edit running and
        // no pending edit on the same key. Otherwise the change is dropped without a message.
        if (busy || uiUpdates.HasEdits || !uiUpdates.CanWrite(key) || !bridgeApiConfirmed || string.IsNullOrWhiteSpace(serverIp.Text)) return;
        var target = serverIp.Text.Trim();
        // While the edit is open, snapshots do not overwrite this key's checkbox. Without that,
        // the old server value would undo the click before the post completes.
        using var edit = uiUpdates.BeginEdit(key);
        managerRefresh.Invalidate();
        UpdateActionButtons();
        try
        {
            await managerApi.PostJsonAsync(target, path, JsonSerializer.Serialize(value), windowLifetime.Token);
            if (!IsDisposed && target.Equals(serverIp.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                status.Text = Tr(successDe, successEn);
        }
        catch (OperationCanceledException) when (windowLifetime.IsCancellationRequested) { return; }
        catch (Exception error)
        {
            if (!IsDisposed && target.Equals(serverIp.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                status.Text = Tr("Einstellung konnte nicht gespeichert werden: ", "Preference could not be saved: ") + error.Message;
        }
        finally
        {
            // The edit is released before the refresh below, so the fresh snapshot may apply the
            // confirmed server value to the checkbox. The using declaration disposes it a second
            // time, which must be harmless for the guard.
            edit.Dispose();
            if (!IsDisposed)
            {
                // Invalidating again discards any snapshot that started before the post finished.
                managerRefresh.Invalidate();
                UpdateActionButtons();
                await RefreshRuntimeStatusAsync();
            }
        }
    }

    /// <summary>
    /// Disabled and the idle power states return early with muted text. Only the active states
    /// append the core name, or host:port, plus the active zone.
    /// </summary>
    private void ApplyRoonStatus(ManagerStatusSnapshot snapshot)
    {
        var roon = snapshot.Roon;
        var display = ManagerStatusPresentation.ClassifyRoon(snapshot);
        if (display == ManagerRoonDisplayState.Disabled)
        {
            Loc(roonStatusLabel, "○ Roon: Deaktiviert", "○ Roon: Disabled");
            roonStatusLabel.ForeColor = TextMuted;
            return;
        }
        if (display is ManagerRoonDisplayState.Standby or ManagerRoonDisplayState.Starting or ManagerRoonDisplayState.NotRequired)
        {
            if (display == ManagerRoonDisplayState.Standby)
                Loc(roonStatusLabel, "○ Roon: Freigegeben · Power-Standby", "○ Roon: Enabled by preference · Power standby");
            else if (display == ManagerRoonDisplayState.Starting)
                Loc(roonStatusLabel, "○ Roon: Freigegeben · Power startet …", "○ Roon: Enabled by preference · Power is starting …");
            else
                Loc(roonStatusLabel, "○ Roon: Freigegeben · derzeit nicht benötigt", "○ Roon: Enabled by preference · currently not required");
            roonStatusLabel.ForeColor = TextMuted;
            return;
        }
        var endpoint = !string.IsNullOrWhiteSpace(roon.CoreName) ? roon.CoreName :
            !string.IsNullOrWhiteSpace(roon.Host) ? roon.Host + (roon.Port > 0 ? $":{roon.Port}" : "") : "";
        if (!string.IsNullOrWhiteSpace(roon.ActiveZone)) endpoint += (endpoint.Length > 0 ? " · " : "") + "Zone: " + roon.ActiveZone;
        var suffix = endpoint.Length > 0 ? " · " + endpoint : "";
        if (display == ManagerRoonDisplayState.Connected)
        {
            Loc(roonStatusLabel, "● Roon: Verbunden" + suffix, "● Roon: Connected" + suffix);
            roonStatusLabel.ForeColor = Green;
        }
        else if (display == ManagerRoonDisplayState.AuthorizationRequired)
        {
            Loc(roonStatusLabel, "● Roon: Autorisierung erforderlich" + suffix, "● Roon: Authorization required" + suffix);
            roonStatusLabel.ForeColor = Gold;
        }
        else if (display == ManagerRoonDisplayState.Error)
        {
            Loc(roonStatusLabel, "● Roon: Fehler · " + roon.Error, "● Roon: Error · " + roon.Error);
            roonStatusLabel.ForeColor = Red;
        }
        else
        {
            Loc(roonStatusLabel, "● Roon: Verbindung wird aufgebaut" + suffix, "● Roon: Connecting" + suffix);
            roonStatusLabel.ForeColor = Gold;
        }
    }

    private async Task ShowRankingLogAsync()
    {
        if (string.IsNullOrWhiteSpace(serverIp.Text)) return;
        try
        {
            var content = await InstallerCore.GetRankingLogTextAsync(serverIp.Text.Trim());
            var directory = Path.Combine(Path.GetTempPath(), "LanlaRia-HQPlayer-Bridge");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, $"Bridge-Ranking-Engine-Log-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            File.WriteAllText(path, content, new System.Text.UTF8Encoding(false));
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            status.Text = Tr("Ranking-Engine-Log wurde als Textdatei geöffnet.", "Ranking Engine log was opened as a text file.");
        }
        catch (Exception error)
        {
            status.Text = Tr("Ranking-Engine-Log konnte nicht gelesen werden: ", "Ranking Engine log could not be read: ") + error.Message;
        }
    }

    private async Task ShowRoonLogAsync()
    {
        if (string.IsNullOrWhiteSpace(serverIp.Text)) return;
        try
        {
            var content = await InstallerCore.GetRoonLogTextAsync(serverIp.Text.Trim());
            var directory = Path.Combine(Path.GetTempPath(), "LanlaRia-HQPlayer-Bridge");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, $"Bridge-Player-Log-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            File.WriteAllText(path, content, new System.Text.UTF8Encoding(false));
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            status.Text = Tr("Bridge-Player-Log wurde als Textdatei geöffnet.", "Bridge Player Log was opened as a text file.");
        }
        catch (Exception error)
        {
            status.Text = Tr("Bridge-Player-Log konnte nicht gelesen werden: ", "Bridge Player Log could not be read: ") + error.Message;
        }
    }
    private void OpenVersionPdf()
    {
        try
        {
            if (!File.Exists(Program.VersionPdfPath))
                throw new FileNotFoundException(Tr("Versions-PDF wurde nicht gefunden.", "Version PDF was not found."), Program.VersionPdfPath);
            Process.Start(new ProcessStartInfo(Program.VersionPdfPath) { UseShellExecute = true });
            status.Text = Tr("Versionsinformation wurde als PDF geöffnet.", "Version information was opened as PDF.");
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, Tr("Version", "Version"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task ShowRawDataAsync()
    {
        if (string.IsNullOrWhiteSpace(serverIp.Text))
            return;

        try
        {
            SetBusy(true, Tr("Aktuelle HQPlayer-Rohdaten werden einmalig gelesen …", "Reading current HQPlayer raw data once …"));
            var content = await InstallerCore.GetRawStatusTextAsync(serverIp.Text.Trim());
            var directory = Path.Combine(Path.GetTempPath(), "LanlaRia-HQPlayer-Bridge");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory,
                $"HQPlayer-Rohdaten-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            File.WriteAllText(path, content, new System.Text.UTF8Encoding(false));
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
            status.Text = Tr("Aktuelle Rohdaten wurden einmalig gelesen und als Textdatei geöffnet.", "Current raw data was read once and opened as a text file.");
        }
        catch (Exception ex)
        {
            status.Text = Tr("Rohdaten konnten nicht gelesen werden: ", "Raw data could not be read: ") + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Times are shown as local day.month.year hour:minute, for example 03.07.2024 14:05 in that
    /// format.
    /// </summary>
    private void ContactText(Label label, DateTime local) =>
        Loc(label, $"Letzter erfolgreicher Kontakt: {local:dd.MM.yyyy HH:mm}",
            $"Last successful contact: {local:dd.MM.yyyy HH:mm}");

    private async Task RefreshLocalAddressAsync()
    {
        // Auto-detection never overrides an address the user is editing, has changed, or has
        // otherwise made dirty. The snapshot of initial text detects a change made during
        // detection.
        if (!managerMode || uninstallOnly || IsDisposed || !windowShown) return;
        var initial = serverIp.Text;
        try
        {
            // Detection is capped at 3 seconds. A timeout raises TimeoutException, which is
            // reported only when the field is still empty.
            var detected = await Task.Run(InstallerCore.GetPrimaryIPv4, windowLifetime.Token)
                .WaitAsync(TimeSpan.FromSeconds(3), windowLifetime.Token);
            Program.StartupTiming?.Mark("local-address-ready", fromProcessStart: true);
            if (IsDisposed || windowLifetime.IsCancellationRequested || serverIp.Focused || uiUpdates.HasEdits ||
                adminDirty || serverIp.Text != initial || string.IsNullOrWhiteSpace(detected)) return;
            if (serverIp.Text != detected) serverIp.Text = detected;
            await RefreshRuntimeStatusAsync();
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            Program.StartupTiming?.Mark("local-address-unconfirmed", fromProcessStart: true);
            if (!IsDisposed && !windowLifetime.IsCancellationRequested && string.IsNullOrWhiteSpace(serverIp.Text))
                Loc(status, "Bridge-Adresse konnte nicht automatisch ermittelt werden. Bitte IPv4-Adresse eingeben. " + error.Message,
                    "The Bridge address could not be determined automatically. Please enter its IPv4 address. " + error.Message);
        }
    }

    private Task RefreshRuntimeStatusAsync()
    {
        // No refresh runs while an action is busy, an edit is pending, the window is not yet
        // shown, or no address is entered. The caller then gets an already completed task.
        if (IsDisposed || uninstallOnly || !windowShown || busy || uiUpdates.HasEdits ||
            string.IsNullOrWhiteSpace(serverIp.Text))
            return Task.CompletedTask;

        // The service probe is retried at most serviceProbeRetries times, and only at least 5
        // seconds apart. It runs only while the Bridge API is unconfirmed and the last service
        // state is Unknown, Starting or Stopping, so a transitional state eventually settles
        // without probing on every 2-second tick.
        if (!bridgeApiConfirmed && serviceProbeRetries > 0 && DateTime.UtcNow >= serviceRetryAfterUtc &&
            serviceSnapshot?.State is WindowsServiceState.Unknown or WindowsServiceState.Starting or WindowsServiceState.Stopping)
        {
            // Decrementing before the probe stops concurrent ticks from both taking the last
            // retry.
            --serviceProbeRetries;
            // Pushes the next retry at least 5 seconds out. ApplyServiceSnapshot also resets this
            // deadline when a snapshot arrives.
            serviceRetryAfterUtc = DateTime.UtcNow.AddSeconds(5);
            // Keep the slower /api/status request's endpoint guard intact. The
            // service probe may advance its internal "last known" progress state,
            // but it must not invalidate an in-flight Manager snapshot.
            _ = RefreshServiceStateAsync();
        }
        // Returns the controller's task, so callers can await the refresh. Results come back
        // through ApplyManagerSnapshot or ManagerRefreshFailed, keyed by the trimmed address.
        return managerRefresh.RequestAsync(serverIp.Text.Trim());
    }

    private Task RefreshServiceStateAsync() =>
        IsDisposed || uninstallOnly
            ? Task.CompletedTask
            : serviceRefresh.RequestAsync(Program.ServiceName);

    private void InvalidateServiceState()
    {
        serviceProbeRetries = 2; serviceRetryAfterUtc = DateTime.UtcNow.AddSeconds(5);
        serviceRefresh.Invalidate();
    }

    private void ApplyServiceSnapshot(WindowsServiceSnapshot snapshot)
    {
        if (IsDisposed) return;
        using var _ = managerSurface?.BatchUpdate();
        // Each service snapshot pushes the next retry 5 seconds out.
        serviceSnapshot = snapshot; serviceRetryAfterUtc = DateTime.UtcNow.AddSeconds(5);
        using (uiUpdates.BeginApply())
            if (snapshot.AutoStart is { } autoStart && uiUpdates.CanApply("autostart"))
                ManagerCheckboxState.ApplyConfirmed(autoStartCheck, autoStart);
        // This snapshot remains valid while the slower /api/status request runs.
        if (!bridgeApiConfirmed && snapshot.State is WindowsServiceState.Stopped or WindowsServiceState.CrashLooping)
        {
            Loc(bridgeStatusLabel, "● Beendet", "● Stopped");
            bridgeStatusLabel.ForeColor = TextMuted;
        }
        UpdateActionButtons();
    }

    private void ApplyManagerSnapshot(string target, ConnectionInspectorSnapshot snapshot)
    {
        // Results for an address the user has since changed are dropped. The comparison ignores
        // case, matching how every other target check in this form compares addresses.
        if (IsDisposed || !target.Equals(serverIp.Text.Trim(), StringComparison.OrdinalIgnoreCase)) return;
        void ApplyCheck(CheckBox check, string key, bool value)
        {
            if (uiUpdates.CanApply(key)) ManagerCheckboxState.ApplyConfirmed(check, value);
        }
        var manager = snapshot.Manager;
        var runtime = manager.Runtime;
        // Recorded before bridgeApiConfirmed is set, so the service re-probe at the end runs only
        // on the transition from unconfirmed to confirmed.
        var firstConfirmation = !bridgeApiConfirmed;
        lastManagerSnapshot = snapshot;
        bridgeApiConfirmed = true;
        Program.StartupTiming?.Mark("first-manager-snapshot", fromProcessStart: true);
        Program.StartupTiming?.Mark("first-manager-snapshot-arrived", fromProcessStart: true);
        // The first ordinary snapshot must redraw the entire manager once. Skipping
        // this transaction could leave a narrow text label rendered but partially
        // clipped after the window was later dragged wider.
        using (managerSurface?.BatchUpdate())
        {
            using (uiUpdates.BeginApply())
            {
                // The Bridge's stored locale wins over the local preference, except while a
                // language edit is pending. CanApply("language") is false then, so an in-flight
                // switch is not undone by an older snapshot.
                if (uiUpdates.CanApply("language") && UiLanguageFile.Normalize(manager.LocalePreference?.Locale) is { } normalizedLanguage)
                {
                    var acceptedLanguage = normalizedLanguage == "en" ? UiLanguage.En : UiLanguage.De;
                    if (uiLanguage != acceptedLanguage)
                    {
                        SetDisplayedLanguage(acceptedLanguage);
                        // Mirrors the accepted language locally, so the next start without a
                        // reachable Bridge opens in the same language.
                        LanguagePreference.Save(acceptedLanguage);
                    }
                }
                bridgeEndpointLabel.Text = "https://" + target + ":" + BridgeApiClient.Port;
                Loc(bridgeStatusLabel, "● Läuft / erreichbar", "● Running / reachable"); bridgeStatusLabel.ForeColor = Green;
                ContactText(bridgeTimestampLabel, DateTime.Now);
                hqpTitleLabel.Text = string.IsNullOrWhiteSpace(runtime.Name) ? "HQPlayer" : runtime.Name;
                hqpEndpointLabel.Text = runtime.Endpoint;
                var hqState = ManagerStatusPresentation.ClassifyHqPlayer(manager);
                if (hqState is ManagerHqPlayerDisplayState.Standby or ManagerHqPlayerDisplayState.Stopping)
                {
                    // Both power-off states share one display state. The text tells "off" apart
                    // from a shutdown still in progress.
                    Loc(hqpStatusLabel, manager.Power.State == "off" ? "○ Power Off · Standby" : "○ Power wird ausgeschaltet …",
                        manager.Power.State == "off" ? "○ Power Off · Standby" : "○ Power is stopping …");
                    hqpStatusLabel.ForeColor = TextMuted;
                }
                else if (hqState == ManagerHqPlayerDisplayState.Starting)
                {
                    Loc(hqpStatusLabel, "● Power startet …", "● Power is starting …");
                    hqpStatusLabel.ForeColor = Gold;
                }
                else if (hqState == ManagerHqPlayerDisplayState.Connected)
                {
                    Loc(hqpStatusLabel, "● Verbunden", "● Connected");
                    hqpStatusLabel.ForeColor = Green;
                }
                else if (hqState == ManagerHqPlayerDisplayState.Disconnected)
                {
                    Loc(hqpStatusLabel, "● Nicht verbunden", "● Not connected");
                    hqpStatusLabel.ForeColor = Red;
                }
                else
                {
                    Loc(hqpStatusLabel, "● Status unbestätigt", "● Status unconfirmed");
                    hqpStatusLabel.ForeColor = Gold;
                }
                if (ManagerStatusPresentation.HqPlayerContactUtc(manager) is { } hqContact)
                    ContactText(hqpTimestampLabel, hqContact.ToLocalTime());
                else Loc(hqpTimestampLabel, "Letzter erfolgreicher Kontakt: –", "Last successful contact: –");
                ApplyCheck(diagnosticLogCheck, "diagnostic", manager.Config.Logs.Diagnostic);
                ApplyCheck(rankingLogCheck, "ranking", manager.Config.Logs.Ranking);
                ApplyCheck(roonLogCheck, "roonLog", manager.Config.Logs.Roon);
                ApplyCheck(roonCheck, "roon", manager.Config.RoonDesiredEnabled);
                ApplyCheck(connectionInspectorEnabled, "connections", snapshot.Enabled);
                ApplyCheck(connectionInspectorLogEnabled, "connections", snapshot.LogEnabled);
                // Host fields are overwritten from the snapshot only when the user has no unsaved
                // admin edit (adminDirty) and no action is running. Otherwise typed input would be
                // replaced every 2 seconds.
                if (!busy && !adminDirty) { localHqpCheck.Checked = runtime.Local; hqpHost.Text = runtime.Local ? "" : runtime.Host; hqpHost.Enabled = !runtime.Local && !uninstallOnly; }
                ApplyRoonStatus(manager);
                Loc(connectionInspectorSummary, $"● Normal   Offen: {snapshot.Open}   Neu / 60 s: {snapshot.NewOpen60s}   Peak: {snapshot.PeakOpen}", $"● Normal   Open: {snapshot.Open}   New / 60 s: {snapshot.NewOpen60s}   Peak: {snapshot.PeakOpen}");
                connectionInspectorSummary.ForeColor = Green;
                ApplyHqPlayerList(manager.HqPlayers);
                // Keep this beside the HQPlayer dropdown: show search progress, no-device
                // results and initialization failures without adding a new dialog when a
                // target already exists.
                var discovery = ManagerDiscoveryPresentation.Describe(manager);
                Loc(discoveryStatusLabel, discovery.De, discovery.En);
                // The label is shown only when there is a discovery message to display.
                discoveryStatusLabel.Visible = discovery.De.Length > 0;
                discoveryStatusLabel.ForeColor = discovery.Kind is ManagerDiscoveryKind.NoTarget
                    or ManagerDiscoveryKind.Unconfirmed ? Gold : TextMuted;
                // While a search is active or a selection is required, the status line mirrors the
                // discovery text. discoveryWasActive remembers this, so exactly one final message
                // is shown when the search ends.
                if (runtime.SearchActive || runtime.SelectionRequired)
                {
                    if (!busy) Loc(status, discovery.De, discovery.En);
                    discoveryWasActive = true;
                }
                else if (discoveryWasActive && !busy)
                {
                    if (discovery.Kind == ManagerDiscoveryKind.Connected)
                        Loc(status, "HQPlayer verbunden · " + runtime.Endpoint, "HQPlayer connected · " + runtime.Endpoint);
                    else if (discovery.Kind == ManagerDiscoveryKind.Initializing)
                        Loc(status, discovery.De, discovery.En);
                    else if (manager.Power.State is "off" or "stopping")
                        Loc(status, "HQPlayer-Suche beendet · Power Off.", "HQPlayer discovery stopped · Power Off.");
                    else
                    {
                        Loc(status, "Suche beendet. Kein HQPlayer automatisch verbunden. Bitte ein Gerät auswählen, die Adresse manuell hinzufügen oder erneut suchen.",
                            "Discovery finished. No HQPlayer connected automatically. Select a device, add its address manually or search again.");
                    }
                    // Stays set only while the Bridge is still initializing, so that state keeps
                    // updating the status line on later snapshots.
                    discoveryWasActive = discovery.Kind == ManagerDiscoveryKind.Initializing;
                }
            }
            UpdateActionButtons();
        }
        Program.StartupTiming?.Mark("first-manager-snapshot-applied", fromProcessStart: true);
        // After the first confirmation the retry budget is restored to 2. The service is re-read
        // only if a service snapshot already exists, so the initial probe started from Shown is
        // not duplicated.
        if (firstConfirmation)
        {
            serviceProbeRetries = 2;
            if (serviceSnapshot is not null) _ = RefreshServiceStateAsync();
        }
    }

    private void ManagerRefreshFailed(string target, Exception error)
    {
        if (IsDisposed || !target.Equals(serverIp.Text.Trim(), StringComparison.OrdinalIgnoreCase)) return;
        using var batch = managerSurface?.BatchUpdate();
        var previouslyConfirmed = bridgeApiConfirmed;
        bridgeApiConfirmed = false;
        Program.StartupTiming?.Mark("first-manager-snapshot-error", fromProcessStart: true);
        Loc(bridgeStatusLabel, "● Status nicht bestätigt", "● Status unconfirmed"); bridgeStatusLabel.ForeColor = Gold;
        Loc(hqpStatusLabel, "● Status unbestätigt", "● Status unconfirmed"); hqpStatusLabel.ForeColor = TextMuted;
        Loc(roonStatusLabel, "○ Roon: Status unbestätigt", "○ Roon: Status unconfirmed"); roonStatusLabel.ForeColor = TextMuted;
        // Malformed or incomplete payloads get their own message, because the Bridge answered but
        // its data could not be used. Other errors show the exception text.
        if (error is InvalidDataException or JsonException)
            Loc(connectionInspectorSummary, "● Manager-Daten fehlen oder sind unvollständig. Bridge-Dienst aktualisieren; letzte bestätigte Werte bleiben erhalten.",
                "● Manager data is missing or incomplete. Update the Bridge service; last confirmed values are retained.");
        else Loc(connectionInspectorSummary, "● Status konnte nicht aktualisiert werden: " + error.Message, "● Status could not be refreshed: " + error.Message);
        connectionInspectorSummary.ForeColor = Red;
        if (serviceSnapshot?.State is WindowsServiceState.Stopped or WindowsServiceState.CrashLooping)
        {
            Loc(bridgeStatusLabel, "● Beendet", "● Stopped");
            bridgeStatusLabel.ForeColor = TextMuted;
        }
        UpdateSettingsAvailability();
        // The service is re-read only when the Bridge was confirmed before this failure. Repeated
        // failures then do not probe the service on every tick.
        if (previouslyConfirmed) _ = RefreshServiceStateAsync();
    }

    private void ApplyHqPlayerList(ManagerHqPlayerChoice[] choices)
    {
        // Continuous polling must not reconstruct the dropdown and must never
        // choose a pipeline from display order. Preserve an open list, but update
        // when its authenticated content or active endpoint actually changes.
        if (busy || adminDirty || hqpDeviceCombo.DroppedDown || !uiUpdates.CanApply("hqplayer")) return;
        var next = choices.Select(x => new InstallerCore.HqPlayerChoice(x.Id, x.Name, x.Address, x.Local, x.Reachable, x.Active)).ToArray();
        // Comparing against the current items by value avoids rebuilding the list every poll. A
        // rebuild would reset the selection and flicker. This relies on HqPlayerChoice having
        // value equality.
        if (hqpDeviceCombo.Items.Cast<InstallerCore.HqPlayerChoice>().SequenceEqual(next)) return;
        var selectedId = (hqpDeviceCombo.SelectedItem as InstallerCore.HqPlayerChoice)?.Id;
        hqpDeviceCombo.BeginUpdate();
        try
        {
            hqpDeviceCombo.Items.Clear();
            hqpDeviceCombo.Items.AddRange(next);
            // The entry flagged Active takes priority. Otherwise the previously selected Id is
            // kept. If neither exists, nothing is selected; a choice is never made from list
            // order.
            var active = next.FirstOrDefault(x => x.Active) ?? next.FirstOrDefault(x => x.Id == selectedId);
            if (active is not null) hqpDeviceCombo.SelectedItem = active;
        }
        finally { hqpDeviceCombo.EndUpdate(); }
    }

    /// <summary>
    /// The HQPlayer list arrives as part of the regular manager snapshot, so refreshing the list
    /// means refreshing the runtime status.
    /// </summary>
    private Task RefreshHqPlayerListAsync() => RefreshRuntimeStatusAsync();

    private void UpdateSettingsAvailability()
    {
        // Bridge-side switches are editable only when the Bridge has been confirmed and the last
        // snapshot reports Power enabled. With no snapshot the null-conditional yields a non-true
        // value, so they stay disabled.
        var enabled = !busy &&
            !uiUpdates.HasEdits &&
            bridgeApiConfirmed &&
            lastManagerSnapshot?.Manager?.Power.Enabled is true;
        diagnosticLogCheck.Enabled = enabled && uiUpdates.CanApply("diagnostic");
        rankingLogCheck.Enabled = enabled && uiUpdates.CanApply("ranking");
        roonLogCheck.Enabled = enabled && uiUpdates.CanApply("roonLog");
        roonCheck.Enabled = enabled && uiUpdates.CanApply("roon");
        connectionInspectorEnabled.Enabled = enabled && uiUpdates.CanApply("connections");
        connectionInspectorLogEnabled.Enabled = enabled && uiUpdates.CanApply("connections");
        hqpDeviceCombo.Enabled = enabled && uiUpdates.CanApply("hqplayer");
        // Search again is disabled while the last snapshot reports a search already running.
        discoverHqpButton.Enabled = enabled && lastManagerSnapshot?.Manager?.Runtime.SearchActive != true;
        manualHqpButton.Enabled = enabled;
        // Autostart belongs to Windows Service configuration, not the optional
        // HQPlayer Power device. Keep it independent from HQPlayer Power/profile state.
        autoStartCheck.Enabled =
            !busy &&
            !uiUpdates.HasEdits &&
            !uninstallOnly &&
            (installedVersion is null || serviceSnapshot?.AutoStart is not null) &&
            uiUpdates.CanApply("autostart");
    }

    private async Task DiscoverHqPlayersAsync()
    {
        if (busy || uiUpdates.HasEdits) return;
        SetBusy(true, Tr("Suche läuft …", "Searching …"));
        try
        {
            await managerApi.PostJsonAsync(serverIp.Text.Trim(), "/api/hqplayers/discover", "{}", windowLifetime.Token);
            discoveryWasActive = true;
            Loc(status, "Suche läuft …", "Searching …");
            Loc(discoveryStatusLabel, "Suche läuft …", "Searching …");
            discoveryStatusLabel.Visible = true;
        }
        catch (Exception error) { status.Text = Tr("HQPlayer-Suche fehlgeschlagen: ", "HQPlayer discovery failed: ") + error.Message; }
        finally { SetBusy(false); }
        await RefreshHqPlayerListAsync();
    }

    private async Task SelectHqPlayerFromListAsync()
    {
        // Choosing the already active entry posts nothing.
        if (busy || uiUpdates.HasEdits || !uiUpdates.CanWrite("hqplayer") ||
            hqpDeviceCombo.SelectedItem is not InstallerCore.HqPlayerChoice item || item.Active) return;
        SetBusy(true, Tr("HQPlayer wird geprüft …", "Checking HQPlayer …"));
        try
        {
            await managerApi.PostJsonAsync(serverIp.Text.Trim(), "/api/hqplayer/select", JsonSerializer.Serialize(new { id = item.Id }), windowLifetime.Token);
            status.Text = Tr("HQPlayer wurde gewechselt.", "HQPlayer switched.");
        }
        catch (Exception error) { status.Text = Tr("HQPlayer konnte nicht gewechselt werden: ", "HQPlayer could not be switched: ") + error.Message; }
        finally { SetBusy(false); }
        await RefreshRuntimeStatusAsync();
    }

    private async Task AddManualHqPlayerAsync()
    {
        if (busy || uiUpdates.HasEdits) return;
        // An empty or cancelled prompt adds nothing.
        var host = PromptForHost().Trim();
        if (string.IsNullOrWhiteSpace(host)) return;
        SetBusy(true, Tr("HQPlayer wird hinzugefügt …", "Adding HQPlayer …"));
        try
        {
            await managerApi.PostJsonAsync(serverIp.Text.Trim(), "/api/hqplayers/add", JsonSerializer.Serialize(new { host }), windowLifetime.Token);
            // Discovery after adding the host gets a longer 20-second timeout than the other
            // calls.
            await managerApi.PostJsonAsync(serverIp.Text.Trim(), "/api/hqplayers/discover", "{}", windowLifetime.Token, TimeSpan.FromSeconds(20));
            status.Text = Tr("HQPlayer wurde hinzugefügt. HQPlayer-Suche wurde gestartet.", "HQPlayer was added. HQPlayer discovery was started.");
        }
        catch (Exception error) { status.Text = Tr("HQPlayer konnte nicht hinzugefügt werden: ", "HQPlayer could not be added: ") + error.Message; }
        finally { SetBusy(false); }
        await RefreshRuntimeStatusAsync();
    }

    private string PromptForHost()
    {
        using var dialog = new Form { Text = "HQPlayer", Width = 470, Height = 155, StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        var input = new TextBox { Left = 18, Top = 38, Width = 415 };
        var prompt = new Label { Left = 18, Top = 15, AutoSize = true, Text = Tr("IP-Adresse oder Hostname", "IP address or hostname") };
        var ok = new Button { Text = "OK", Left = 278, Width = 75, Top = 72, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = Tr("Abbrechen", "Cancel"), Left = 358, Width = 75, Top = 72, DialogResult = DialogResult.Cancel };
        dialog.Controls.AddRange(new Control[] { prompt, input, ok, cancel });
        dialog.AcceptButton = ok; dialog.CancelButton = cancel;
        // Only OK returns the text. Cancel or closing the dialog returns an empty string.
        return dialog.ShowDialog(this) == DialogResult.OK ? input.Text : "";
    }

    private void UpdateActionButtons()
    {
        var installed = installedVersion is not null || File.Exists(Program.BridgeExe);
        var idle = !busy && !uiUpdates.HasEdits;
        // Start is offered only in Stopped or CrashLooping, and Stop only in Running. In every
        // other state, including no snapshot yet, both stay disabled.
        startButton.Enabled = idle && installed && serviceSnapshot?.State is WindowsServiceState.Stopped or WindowsServiceState.CrashLooping;
        stopButton.Enabled = idle && installed && serviceSnapshot?.State == WindowsServiceState.Running;
        repairButton.Enabled = idle && managerMode && installed;
        certButton.Enabled = idle && File.Exists(CurrentCaExportPath());
        caInfoButton.Enabled = idle && File.Exists(CurrentCaExportPath());
        uninstallButton.Enabled = idle && installed;
        UpdateSettingsAvailability();
    }

    private async Task UpdateConfigurationAsync()
    {
        if (busy || uiUpdates.HasEdits || !managerMode || uninstallOnly || !ValidateInputs()) return;
        InvalidateServiceState();
        var target = serverIp.Text.Trim();
        var device = localHqpCheck.Checked ? "localhost" : hqpHost.Text.Trim();
        var local = localHqpCheck.Checked;
        SetBusy(true, Tr("Bridge-Konfiguration wird gespeichert …", "Saving Bridge configuration …"));
        try
        {
            // Saving applies the new addresses. bridgeApiConfirmed is cleared because the status
            // text reports the Bridge as restarted, so the old confirmation no longer holds.
            await Task.Run(() => InstallerCore.UpdateConfiguration(target, device, local));
            adminDirty = false;
            bridgeApiConfirmed = false;
            status.Text = Tr("Bridge-Konfiguration wurde gespeichert. Der Bridge Server wurde mit den neuen Adressen neu gestartet.", "Bridge configuration was saved. The Bridge Server was restarted with the new addresses.");
        }
        catch (Exception ex)
        {
            status.Text = Tr("Konfiguration konnte nicht gespeichert werden: ", "Configuration could not be saved: ") + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
        await Task.WhenAll(RefreshServiceStateAsync(), RefreshRuntimeStatusAsync());
    }

    private async Task AutoStartChangedAsync()
    {
        // Reacts only to a user toggle on an existing install with the Bridge executable present.
        // Programmatic changes made under BeginApply fail the CanWrite check.
        if (busy || uiUpdates.HasEdits || !uiUpdates.CanWrite("autostart") || uninstallOnly || !File.Exists(Program.BridgeExe) || installedVersion is null) return;
        // Read once, so the background call and the status message use the same value.
        var enabled = autoStartCheck.Checked;
        using var edit = uiUpdates.BeginEdit("autostart");
        InvalidateServiceState();
        SetBusy(true, autoStartCheck.Checked
            ? Tr("Autostart wird aktiviert …", "Enabling autostart …")
            : Tr("Autostart wird deaktiviert …", "Disabling autostart …"));
        try
        {
            await Task.Run(() => InstallerCore.SetServiceAutoStart(enabled));
            status.Text = enabled
                ? Tr("Bridge Server Autostart: Ja. Der Serverdienst startet automatisch mit Windows.", "Bridge Server autostart: Yes. The server service starts automatically with Windows.")
                : Tr("Bridge Server Autostart: Nein. Der Serverdienst bleibt nach einem Windows-Neustart beendet, bis er manuell gestartet wird.", "Bridge Server autostart: No. The server service remains stopped after a Windows restart until it is started manually.");
        }
        catch (Exception error)
        {
            status.Text = Tr("Autostart konnte nicht geändert werden: ", "Autostart could not be changed: ") + error.Message;
        }
        finally
        {
            // The edit is released before the refresh, so the confirmed start type from the next
            // service snapshot can be applied.
            edit.Dispose(); SetBusy(false);
        }
        await Task.WhenAll(RefreshServiceStateAsync(), RefreshRuntimeStatusAsync());
    }

    private async Task UninstallAsync()
    {
        // The installed version is read again instead of using the cached field, so the dialog
        // matches the current state.
        var dataAction = ShowExistingDataDialog(InstallerCore.GetInstalledVersion(), true);
        if (dataAction == ExistingDataAction.Cancel)
            return;

        SetBusy(true, Tr("Bridge wird deinstalliert …", "Uninstalling Bridge …"));
        var success = false;
        try
        {
            await Task.Run(() => InstallerCore.Uninstall(dataAction == ExistingDataAction.DeleteData));
            status.Text = dataAction == ExistingDataAction.KeepData ? Tr("Bridge wurde deinstalliert. Favoriten und Konfiguration wurden beibehalten.", "Bridge was uninstalled. Favorites and configuration were retained.") : Tr("Bridge wurde vollständig deinstalliert.", "Bridge was completely uninstalled.");
            uninstallButton.Enabled = false;
            startButton.Enabled = false;
            stopButton.Enabled = false;
            repairButton.Enabled = false;
            certButton.Enabled = dataAction == ExistingDataAction.KeepData && File.Exists(CurrentCaExportPath());
            caInfoButton.Enabled = dataAction == ExistingDataAction.KeepData && File.Exists(CurrentCaExportPath());
            success = true;
        }
        catch (Exception ex)
        {
            status.Text = Tr("Deinstallation fehlgeschlagen: ", "Uninstall failed: ") + ex.Message;
            MessageBox.Show(this, ex.ToString(), Tr("Deinstallation fehlgeschlagen", "Uninstall failed"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false);
        }
        if (!success)
            return;

        MessageBox.Show(this,
            status.Text + Tr("\n\nDer Bridge Manager und das Taskleistensymbol werden jetzt beendet.", "\n\nThe Bridge Manager and tray icon will now be closed."),
            "LanlaRia HQPlayer Bridge", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Directory cleanup is scheduled, not run now, because this process itself runs from the
        // install directory. The app then exits completely, including the tray icon.
        InstallerCore.ScheduleInstallDirectoryCleanup();
        Close();
        Application.Exit();
    }

    private void UpdateInstallButtonState()
    {
        // Only the setup window has an install button gated by the license checkbox.
        if (!managerMode && !uninstallOnly)
            installButton.Enabled = !busy && licenseCheck.Checked;
    }

    /// <summary>
    /// Selection order: the certificate path recorded by the version that created the CA, then the
    /// legacy path, then the newest matching .cer for this machine in DataDir. If none exists, the
    /// legacy path is still returned, so callers must check File.Exists.
    /// </summary>
    private static string CurrentCaExportPath()
    {
        var config = InstallerCore.ReadConfig();
        if (!string.IsNullOrWhiteSpace(config?.CaCreatedByVersion))
            return Program.VersionedCertPath(config.CaCreatedByVersion);
        if (File.Exists(Program.LegacyCertPath))
            return Program.LegacyCertPath;

        return Directory.Exists(Program.DataDir)
            ? Directory.GetFiles(Program.DataDir, "LanlaRia-HQPlayer-Bridge-CA-" + Program.MachineTag + "-*.cer")
                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault() ?? Program.LegacyCertPath
            : Program.LegacyCertPath;
    }

    /// <summary>
    /// The information PDF sits beside the certificate with the same base name, for example "X.cer"
    /// becomes "X-Information.pdf".
    /// </summary>
    private static string CurrentCaInfoPdfPath()
    {
        var certificatePath = CurrentCaExportPath();
        var directory = Path.GetDirectoryName(certificatePath) ?? Program.DataDir;
        var baseName = Path.GetFileNameWithoutExtension(certificatePath);
        return Path.Combine(directory, baseName + "-Information.pdf");
    }

    private void ShowCaInfoPdf()
    {
        try
        {
            var path = CurrentCaInfoPdfPath();
            InstallerCore.WriteCaInfoPdf(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "LanlaRia HQPlayer Bridge", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ShowCertificate()
    {
        if (!File.Exists(CurrentCaExportPath()))
        {
            MessageBox.Show(this,
                Tr("Das öffentliche CA-Zertifikat wurde noch nicht erzeugt.", "The public CA certificate has not been created yet."),
                "LanlaRia HQPlayer Bridge", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Opens Explorer with the certificate selected. The pause blocks the UI thread so this
        // window can be brought back in front of Explorer before the explanation dialog opens.
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + CurrentCaExportPath() + "\"") { UseShellExecute = true });
        Thread.Sleep(650);
        Activate();
        BringToFront();
        ShowBridgeInfoDialog(Tr("CA-Zertifikat für Client-Geräte bereitstellen", "Provide CA certificate for client devices"),
            Tr("Warum wird dieses CA-Zertifikat benötigt?\n\nDie LanlaRia HQPlayer Bridge verwendet HTTPS, damit die Kommunikation zwischen Browser und Bridge im lokalen Netzwerk verschlüsselt und die Bridge eindeutig authentifiziert wird. Da die Bridge ausschließlich lokal arbeitet, verwendet sie keine öffentliche Zertifizierungsstelle, sondern eine eigene, nur für diesen Bridge-PC bestimmte Root-CA.\n\nDamit ein Browser auf einem anderen Client-Gerät der HTTPS-Verbindung vertraut, muss dieses öffentliche CA-Zertifikat dort einmalig als vertrauenswürdige Stamm-/Root-CA installiert werden. Dieselbe .cer-Datei kann für Windows, macOS, Linux, iPhone und iPad verwendet werden.\n\nDie markierte .cer-Datei enthält ausschließlich das öffentliche CA-Zertifikat. Der private CA-Schlüssel verbleibt auf diesem Windows-PC und wird nicht weitergegeben.",
                "Why is this CA certificate required?\n\nWelletia Audio HQPlayer Bridge uses HTTPS so that communication between the browser and the Bridge is encrypted on the local network and the Bridge can be authenticated reliably. Because the Bridge operates only on the local network, it does not use a public certificate authority. Instead, it uses its own root CA dedicated to this Bridge PC.\n\nFor a browser on another client device to trust the HTTPS connection, this public CA certificate must be installed once on that device as a trusted root CA. The same .cer file can be used for Windows, macOS, Linux, iPhone and iPad.\n\nThe selected .cer file contains only the public CA certificate. The private CA key remains on this Windows PC and is never distributed."));
    }

    private void ShowBridgeInfoDialog(string title, string message)
    {
        using var dialog = new Form
        {
            Text = title,
            Width = 660,
            Height = 455,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Bg,
            ForeColor = TextMain,
            ShowInTaskbar = false
        };

        var label = new Label
        {
            Text = message,
            Left = 24,
            Top = 24,
            Width = 594,
            Height = 330,
            ForeColor = TextMain,
            BackColor = Bg,
            Font = new Font(Font.FontFamily, Font.Size, FontStyle.Regular)
        };

        var ok = new RoundedButton
        {
            Text = "OK",
            Width = 110,
            Height = 38,
            Left = 508,
            Top = 365,
            DialogResult = DialogResult.OK,
            Font = new Font(Font.FontFamily, Font.Size, FontStyle.Regular)
        };
        StyleButton(ok, Color.FromArgb(20, 20, 20), Gold, Gold);

        dialog.Controls.Add(label);
        dialog.Controls.Add(ok);
        dialog.AcceptButton = ok;
        dialog.CancelButton = ok;
        dialog.ShowDialog(this);
    }

    private void SetBusy(bool isBusy, string? text = null)
    {
        if (IsDisposed) return;
        using (managerSurface?.BatchUpdate())
        {
            // Invalidating on every busy transition discards snapshots that started before or
            // during the action.
            managerRefresh.Invalidate(); busy = isBusy;
            progress.Visible = isBusy;
            // In uninstall-only mode the license checkbox is hidden, so it does not gate the
            // button there.
            installButton.Enabled = !isBusy && !managerMode && (uninstallOnly || licenseCheck.Checked);
            // The installed version is read again here rather than taken from the cached field, so
            // this reflects an install or uninstall that just finished.
            repairButton.Enabled = !isBusy && managerMode && (InstallerCore.GetInstalledVersion() is not null || File.Exists(Program.BridgeExe));
            uninstallButton.Enabled = !isBusy && (InstallerCore.GetInstalledVersion() is not null || File.Exists(Program.BridgeExe));
            certButton.Enabled = !isBusy && File.Exists(CurrentCaExportPath());
            caInfoButton.Enabled = !isBusy && File.Exists(CurrentCaExportPath());
            rawDataButton.Enabled = !isBusy;
            roonLogButton.Enabled = !isBusy && managerMode;
            closeButton.Enabled = !isBusy;
            serverIp.Enabled = !isBusy && !uninstallOnly;
            hqpHost.Enabled = !isBusy && !uninstallOnly;
            licenseCheck.Enabled = !isBusy && !managerMode && !uninstallOnly;
            licenseButton.Enabled = !isBusy;
            noticesButton.Enabled = !isBusy;
            if (!string.IsNullOrWhiteSpace(text))
                status.Text = text;
            UpdateActionButtons();
        }
        // DoEvents lets the progress bar and status text paint before synchronous work that may
        // follow on the UI thread. It also allows re-entrant clicks, which the busy checks in the
        // handlers reject.
        Application.DoEvents();
    }

    private static readonly Color Bg = Color.FromArgb(8, 8, 8);
    private static readonly Color PanelBg = Color.FromArgb(15, 15, 15);
    private static readonly Color FieldBg = Color.FromArgb(24, 24, 24);
    private static readonly Color Border = Color.FromArgb(66, 56, 30);
    private static readonly Color Gold = Color.FromArgb(214, 174, 78);
    private static readonly Color TextMain = Color.FromArgb(240, 240, 240);
    private static readonly Color TextMuted = Color.FromArgb(170, 170, 170);
    private static readonly Color Green = Color.FromArgb(112, 190, 118);
    private static readonly Color Red = Color.FromArgb(220, 120, 120);
}
