using System.Diagnostics;
using Microsoft.Win32;

namespace LanlaRia.HQPlayerBridge.Installer;

/// <summary>
/// Records named startup milestones and layout cost, and writes them as indented JSON to path; all
/// state is guarded by gate.
/// </summary>
sealed class ManagerStartupTiming
{
    private sealed record StartupMark(string Name, double ManagedElapsedMs,
        double? ProcessAgeMs);
    private sealed record StartupLayout(int Passes, int SectionMeasures,
        int TextMeasurements, double TotalMs, double MaxMs, int Dpi,
        bool TwoColumns, int ContentHeight, bool Complete);

    private readonly object gate = new();
    private readonly string path;
    private readonly DateTime? processStartedUtc;
    private readonly string version;
    private readonly Stopwatch elapsed = Stopwatch.StartNew();
    private readonly List<StartupMark> marks = [];
    private readonly DateTime startedUtc = DateTime.UtcNow;
    private bool writing;
    private bool flushPending;
    private bool startupLayoutComplete;
    private int layoutPasses;
    private int sectionMeasures;
    private int textMeasures;
    private int layoutDpi;
    private int contentHeight;
    private double layoutTotalMs;
    private double layoutMaxMs;
    private bool twoColumns;

    internal ManagerStartupTiming(string path, string version,
        DateTime? processStartedUtc)
    {
        this.path = path;
        this.version = version;
        this.processStartedUtc = processStartedUtc;
        Mark("managed-entry");
    }

    internal void Mark(string name, bool fromProcessStart = false)
    {
        lock (gate)
        {
            // At most 32 marks are kept, and a repeated name is ignored, so the first time each
            // step is reached is the one recorded.
            if (marks.Count >= 32
                || marks.Any(mark => mark.Name == name))
                return;
            // ProcessAgeMs is measured from the OS process start, so it also counts time spent
            // before managed code ran; it is null when that start time is unknown.
            marks.Add(new(name, elapsed.Elapsed.TotalMilliseconds,
                processStartedUtc is { } started
                    ? (DateTime.UtcNow - started).TotalMilliseconds
                    : null));
            // Once this mark is recorded, RecordLayout stops counting, so the layout figures cover
            // only the layout passes before the first snapshot was applied.
            if (name == "first-manager-snapshot-applied")
                startupLayoutComplete = true;
            if (!fromProcessStart)
                return;
            flushPending = true;
            if (writing)
                return;
            writing = true;
        }
        // Only the caller that flips writing from false to true starts a flush loop; later callers
        // just set flushPending, so at most one FlushAsync runs at a time and no request is lost.
        _ = Task.Run(FlushAsync);
    }

    internal void RecordLayout(double durationMs, int sections,
        int measurements, int dpi, bool columns, int height)
    {
        lock (gate)
        {
            // Counting stops after 500 passes to bound the work done on every layout pass.
            if (startupLayoutComplete || layoutPasses >= 500)
                return;
            layoutPasses++;
            sectionMeasures += Math.Max(0, sections);
            textMeasures += Math.Max(0, measurements);
            // A NaN or infinite duration counts as 0, and a negative one is clamped to 0, so the
            // total and maximum stay finite. For example, durations 4, NaN and -2 give total 4 and
            // maximum 4.
            var duration = double.IsFinite(durationMs)
                ? Math.Max(0, durationMs) : 0;
            layoutTotalMs += duration;
            layoutMaxMs = Math.Max(layoutMaxMs, duration);
            // Dpi, column mode and height keep only the latest pass's values, while passes,
            // measures and times add up.
            layoutDpi = dpi;
            twoColumns = columns;
            contentHeight = height;
        }
    }

    private async Task FlushAsync()
    {
        while (true)
        {
            StartupMark[] snapshot;
            StartupLayout layout;
            lock (gate)
            {
                // writing is cleared under the same lock that checks flushPending, so a Mark that
                // sets flushPending after this check starts a fresh loop instead of being dropped.
                if (!flushPending)
                {
                    writing = false;
                    break;
                }
                flushPending = false;
                snapshot = [.. marks];
                layout = new(layoutPasses, sectionMeasures, textMeasures,
                    layoutTotalMs, layoutMaxMs, layoutDpi, twoColumns,
                    contentHeight, startupLayoutComplete);
            }
            var temporary = path + "." + Environment.ProcessId + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var json = System.Text.Json.JsonSerializer.Serialize(new
                {
                    version,
                    pid = Environment.ProcessId,
                    startedUtc,
                    processStartedUtc,
                    marks = snapshot,
                    layout
                }, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true
                });
                await File.WriteAllTextAsync(temporary, json)
                    .ConfigureAwait(false);
                // Writing to a per-process temporary file and then moving it over the target keeps
                // readers from seeing a half-written file, even when two processes flush at once.
                File.Move(temporary, path, true);
            }
            catch
            {
                // A failed write is dropped without retrying; the next flushing Mark writes the
                // full snapshot again, because marks are never cleared.
                try { File.Delete(temporary); } catch { }
            }
        }
    }
}

enum ManagerHqPlayerDisplayState
{
    Starting,
    Connected,
    Unconfirmed,
    Standby,
    Stopping,
    Disconnected
}

enum ManagerRoonDisplayState
{
    Starting,
    Connected,
    AuthorizationRequired,
    Connecting,
    NotRequired,
    Standby,
    Stopping,
    Disabled,
    Error
}

static class ManagerStatusPresentation
{
    /// <summary>
    /// Power state decides the result before any runtime check, so a service that is off, stopping
    /// or starting never shows as Connected or Disconnected.
    /// </summary>
    internal static ManagerHqPlayerDisplayState ClassifyHqPlayer(
        LanlaRia.Shared.ManagerStatusSnapshot snapshot)
    {
        if (snapshot.Power.State == "off")
            return ManagerHqPlayerDisplayState.Standby;
        if (snapshot.Power.State == "stopping")
            return ManagerHqPlayerDisplayState.Stopping;
        if (snapshot.Power.State == "starting")
            return ManagerHqPlayerDisplayState.Starting;
        var runtime = snapshot.Runtime;
        // Only an explicit false means Disconnected; a null health value falls through to the
        // later checks.
        if (runtime.HealthConnected == false)
            return ManagerHqPlayerDisplayState.Disconnected;
        // While observation runs, a push channel that is down with an error reported shows as
        // Unconfirmed even when Available is true.
        if (snapshot.Power.ObservationRunning
            && !runtime.PushConnected
            && !string.IsNullOrWhiteSpace(runtime.PushError))
            return ManagerHqPlayerDisplayState.Unconfirmed;
        return runtime.Available
            ? ManagerHqPlayerDisplayState.Connected
            : ManagerHqPlayerDisplayState.Unconfirmed;
    }

    internal static ManagerRoonDisplayState ClassifyRoon(
        LanlaRia.Shared.ManagerStatusSnapshot snapshot)
    {
        // The desired setting is checked before power state, so a library connection that is
        // switched off shows Disabled even when the service is off.
        if (!snapshot.Config.RoonDesiredEnabled)
            return ManagerRoonDisplayState.Disabled;
        if (snapshot.Power.State == "off"
            || snapshot.Power.State == "stopping")
            return ManagerRoonDisplayState.Standby;
        if (snapshot.Power.State == "starting")
            return ManagerRoonDisplayState.Starting;
        var roon = snapshot.Roon;
        if (!roon.EffectiveEnabled)
            return ManagerRoonDisplayState.NotRequired;
        if (roon.Connected && roon.Authorized && roon.Phase == "connected")
            return ManagerRoonDisplayState.Connected;
        if (roon.Phase == "authorization_required")
            return ManagerRoonDisplayState.AuthorizationRequired;
        // Any phase not matched here, including a connected phase that lacks authorization, shows
        // as Connecting.
        if (roon.Phase is "error" or "registration_failed")
            return ManagerRoonDisplayState.Error;
        return ManagerRoonDisplayState.Connecting;
    }

    /// <summary>
    /// The observed time counts as contact only when the observation host matches the configured
    /// host, ignoring case; otherwise it returns null.
    /// </summary>
    internal static DateTime? HqPlayerContactUtc(
        LanlaRia.Shared.ManagerStatusSnapshot snapshot)
    {
        return snapshot.Runtime.ObservationHost.Equals(
            snapshot.Runtime.Host,
            StringComparison.OrdinalIgnoreCase)
            ? snapshot.Runtime.ObservedUtc
            : null;
    }
}

static class Program
{
    internal const string Version = "5.0.3";
#if MANAGER
    internal const bool IsManagerExecutable = true;
#else
    internal const bool IsManagerExecutable = false;
#endif
    internal const string ProductName = "LanlaRia HQPlayer Bridge";
    internal static ManagerStartupTiming? StartupTiming { get; private set; }
    private static string SanitizeFileName(string value)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
            value = value.Replace(invalid, '_');
        // A name that is empty or only whitespace becomes "Windows-PC", so file names built from
        // it never have an empty part.
        return string.IsNullOrWhiteSpace(value) ? "Windows-PC" : value;
    }
    internal static string VersionedCertPath(string createdByVersion)
        => Path.Combine(
            DataDir,
            $"LanlaRia-HQPlayer-Bridge-CA-{MachineTag}-{SanitizeFileName(createdByVersion)}.cer");
    internal static string LeafDisplayName => $"LanlaRia HQPlayer Bridge Server {Version}";

    internal const string DiscoveryHost = "welletia-hqplayer-bridge.local";

#if MONO
    // Mono has no Windows folders: the variables Windows sets for them (%ProgramFiles%, %ProgramData%) are
    // read first, so the Setup, the Manager and the Bridge agree on absolute folders.
    private static string WindowsFolder(string variable, Environment.SpecialFolder folder, string fallback) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } value ? value
            : Environment.GetFolderPath(folder) is { Length: > 0 } path ? path : fallback;
    internal static readonly string InstallDir =
        Path.Combine(WindowsFolder("ProgramFiles", Environment.SpecialFolder.ProgramFiles, "/opt"),
                     "LanlaRia HQPlayer Bridge");
    internal static readonly string DataDir =
        Path.Combine(WindowsFolder("ProgramData", Environment.SpecialFolder.CommonApplicationData, "/usr/share"),
                     "LanlaRia HQPlayer Bridge");
#else
    internal static readonly string InstallDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     "LanlaRia HQPlayer Bridge");
    internal static readonly string DataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "LanlaRia HQPlayer Bridge");
#endif
    internal static readonly string BridgeExe = Path.Combine(InstallDir, "LanlaRiaHQPlayerBridge.exe");
    internal static readonly string ManagerExe = Path.Combine(InstallDir, "LanlaRia-HQPlayer-Bridge-Manager.exe");
    internal static readonly string SetupExe = Path.Combine(InstallDir, "LanlaRia-HQPlayer-Bridge-Setup.exe");
    internal static readonly string TrayExe = Path.Combine(InstallDir, "LanlaRia-HQPlayer-Bridge-Tray.exe");
#if MONO
    internal static readonly string CommonProgramsDir = Path.Combine(
        WindowsFolder("ProgramData", Environment.SpecialFolder.CommonApplicationData, "/usr/share"),
        "Microsoft", "Windows", "Start Menu", "Programs");
#else
    internal static readonly string CommonProgramsDir =
        Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
#endif
    internal static readonly string StartMenuDir = Path.Combine(CommonProgramsDir, "LanlaRia");
    internal static readonly string StartMenuShortcut =
        Path.Combine(StartMenuDir, "LanlaRia HQPlayer Bridge Manager.lnk");
    internal static readonly string ConfigPath = Path.Combine(DataDir, "config.json");
    internal static readonly string MachineTag = SanitizeFileName(Environment.MachineName);
    internal static readonly string CaDisplayName = "LanlaRia HQPlayer Bridge CA - " + Environment.MachineName;
    internal static readonly string LegacyCertPath = Path.Combine(DataDir, "LanlaRia-HQPlayer-Bridge-CA-" + MachineTag + ".cer");
    internal static readonly string LicenseDePath = Path.Combine(InstallDir, "EULA-DE-5.0.3.txt");
    internal static readonly string LicenseEnPath = Path.Combine(InstallDir, "EULA-EN-5.0.3.txt");
    internal static readonly string ThirdPartyDePath = Path.Combine(InstallDir, "THIRD-PARTY-NOTICES-DE-5.0.3.txt");
    internal static readonly string ThirdPartyEnPath = Path.Combine(InstallDir, "THIRD-PARTY-NOTICES-EN-5.0.3.txt");
    internal static readonly string LicenseDePdfPath = Path.Combine(InstallDir, "EULA-DE-5.0.3.pdf");
    internal static readonly string LicenseEnPdfPath = Path.Combine(InstallDir, "EULA-EN-5.0.3.pdf");
    internal static readonly string ThirdPartyDePdfPath = Path.Combine(InstallDir, "THIRD-PARTY-NOTICES-DE-5.0.3.pdf");
    internal static readonly string ThirdPartyEnPdfPath = Path.Combine(InstallDir, "THIRD-PARTY-NOTICES-EN-5.0.3.pdf");
    internal const string FirewallRule = "LanlaRia HQPlayer Bridge HTTPS";
    internal const string BenchmarkSignalFirewallRule = "LanlaRia HQPlayer Bridge Benchmark Signal";
    internal static readonly string VersionPdfPath = Path.Combine(InstallDir, "LanlaRia-HQPlayer-Bridge-Version-5.0.3.pdf");
    internal const string ServiceName        = "LanlaRiaHQPlayerBridge";
    internal const string ServiceDisplayName = "LanlaRia HQPlayer Bridge";
    internal const string UninstallKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\LanlaRiaHQPlayerBridge";
    internal const int LeafLifetimeDays = 364;

    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (IsManagerExecutable)
        {
            using (var process = Process.GetCurrentProcess())
                StartupTiming = new ManagerStartupTiming(
                    Path.Combine(Path.GetTempPath(), "LanlaRia-HQPlayer-Bridge", "manager-startup-timing.json"),
                    Version, process.StartTime.ToUniversalTime());
            Application.Run(new MainForm(false));
            return;
        }

        // When started from the install folder, setup relaunches a temporary copy with the same
        // arguments and exits, so the installed files are not locked by this process while it
        // runs.
        if (SetupDeployment.IsInstalledExecutable(
            Application.ExecutablePath,
            InstallDir))
        {
            try
            {
                var temporaryDirectory = Path.Combine(
                    Path.GetTempPath(),
                    "LanlaRia-HQPlayer-Bridge");
                var temporarySetup = SetupDeployment.CopyToTemporary(
                    Application.ExecutablePath,
                    temporaryDirectory,
                    "Setup");
                var startInfo = new ProcessStartInfo(temporarySetup)
                {
                    UseShellExecute = true,
                    WorkingDirectory = temporaryDirectory
                };
                foreach (var arg in args)
                    startInfo.ArgumentList.Add(arg);
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ProductName,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return;
        }

        // The service flags do their action and exit without any UI; errors are swallowed so that
        // a calling process never sees a dialog.
        if (args.Any(a => a.Equals("--start-service", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                InstallerCore.StartService();
            }
            catch
            {
            }
            return;
        }

        if (args.Any(a => a.Equals("--stop-service", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                InstallerCore.StopServiceForUi();
            }
            catch
            {
            }
            return;
        }

        var autostartIndex = Array.FindIndex(
            args,
            arg => arg.Equals("--set-autostart", StringComparison.OrdinalIgnoreCase));
        // A --set-autostart with no value after it is ignored here, and the UI starts instead.
        if (autostartIndex >= 0 && autostartIndex + 1 < args.Length)
        {
            // Only on, yes, true or 1 enable autostart, ignoring case; any other value disables
            // it.
            var enabled = args[autostartIndex + 1].Equals("on", StringComparison.OrdinalIgnoreCase)
                || args[autostartIndex + 1].Equals("yes", StringComparison.OrdinalIgnoreCase)
                || args[autostartIndex + 1].Equals("true", StringComparison.OrdinalIgnoreCase)
                || args[autostartIndex + 1].Equals("1", StringComparison.OrdinalIgnoreCase);
            try { InstallerCore.SetServiceAutoStart(enabled); } catch { }
            return;
        }

        if (Array.FindIndex(args, arg => arg.Equals("--repair-helper", StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            try
            {
                SetupDeployment.RequirePayloads(typeof(Program).Assembly);
                var serverIp = GetArg(args, "--server-ip") ?? InstallerCore.GetPrimaryIPv4();
                var hqp = GetArg(args, "--hqp-host") ?? "";
                // hqp-local defaults to false and autostart defaults to true; only the exact word
                // "true" or "false", ignoring case, changes them.
                var hqpLocal = string.Equals(GetArg(args, "--hqp-local"), "true", StringComparison.OrdinalIgnoreCase);
                var autostart = !string.Equals(GetArg(args, "--autostart"), "false", StringComparison.OrdinalIgnoreCase);
                // Repair needs the manager's process id and start ticks. Without them it refuses,
                // so it only runs when launched from the manager.
                if (!int.TryParse(GetArg(args, "--manager-pid"), out var managerPid)
                    || !long.TryParse(GetArg(args, "--manager-start"), out var managerStartTicks))
                {
                    throw new InvalidOperationException("Reparatur bitte aus dem Bridge Manager starten. / Start repair from the Bridge Manager.");
                }
                // The manager must exit first, within 15 seconds, so its executable can be
                // replaced. The start ticks stop a reused process id from being mistaken for the
                // manager.
                SetupDeployment.WaitForManagerExitAsync(
                        managerPid,
                        managerStartTicks,
                        TimeSpan.FromSeconds(15),
                        CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();
                SetupDeployment.RequireMatchingVersion(SetupExe, Version);
                SetupDeployment.RequireManagerReplaceable(ManagerExe);
                InstallerCore.InstallOrUpgrade(serverIp, hqp, hqpLocal, autostart);
                Process.Start(new ProcessStartInfo(ManagerExe)
                {
                    UseShellExecute = true,
                    WorkingDirectory = InstallDir
                });
            }
            catch (Exception ex)
            {
                // The full exception text is shown because no other channel reports a repair
                // failure.
                MessageBox.Show(ex.ToString(), ProductName + " – Reparatur fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return;
        }

        bool uninstallMode = args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase));
        Application.Run(new MainForm(uninstallMode));
    }

    private static string? GetArg(string[] args, string name)
    {
        var i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Returns null when the flag is missing or is the last argument; the flag name matches
        // ignoring case, but the value is returned as given.
        return (i >= 0 && i + 1 < args.Length) ? args[i + 1] : null;
    }
}
