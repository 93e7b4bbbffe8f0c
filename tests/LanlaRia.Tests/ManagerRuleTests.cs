/*
 * Checks window-free Manager helpers without an installed Bridge: the startup timing file, the
 * update guard that tells the window's own changes from user edits, the refresh controller that
 * drops stale or foreign results, the layout arithmetic for screen areas and DPI, and the
 * discovery message. Snapshot builds a complete status snapshot in which only power, search and
 * availability vary, so each discovery case differs from the others in one field.
 */
using LanlaRia.HQPlayerBridge.Installer;
using LanlaRia.Shared;

namespace LanlaRia.Tests;

public class ManagerRuleTests
{
    [Fact]
    public void StartupTimingWritesMarksFromProcessStart()
    {
        // A new GUID folder does not exist yet, so the file appearing also shows the timing code
        // creates its directory.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "timing.json");
        var timing = new ManagerStartupTiming(path, "5.0.3", DateTime.UtcNow.AddSeconds(-1));
        timing.Mark("window-shown", fromProcessStart: true);
        // Waits up to five seconds for the file instead of reading it at once.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(path), 5000));
        var json = File.ReadAllText(path);
        // "managed-entry" must appear although the test never marks it, next to the explicit mark
        // and the version.
        Assert.Contains("\"managed-entry\"", json);
        Assert.Contains("\"window-shown\"", json);
        Assert.Contains("\"5.0.3\"", json);
    }

    [Fact]
    public void GuardTellsOwnChangesFromEditsAndReleasesOnce()
    {
        // Inside BeginApply nothing may be written back, so values the window sets itself are not
        // sent as edits; after disposal writing is allowed again.
        var guard = new ManagerUiUpdateGuard();
        using (guard.BeginApply())
            Assert.False(guard.CanWrite());
        Assert.True(guard.CanWrite());
        var edit = guard.BeginEdit("language");
        Assert.True(guard.HasEdits);
        // An edit blocks writes and applies for its own key only, as "roon" still applies.
        Assert.False(guard.CanWrite("language"));
        Assert.False(guard.CanApply("language"));
        Assert.True(guard.CanApply("roon"));
        edit.Dispose();
        var second = guard.BeginEdit("language");
        // A second Dispose of the released handle must not release the newer edit, so "language"
        // stays blocked until second is disposed.
        edit.Dispose();
        Assert.False(guard.CanApply("language"));
        second.Dispose();
        Assert.False(guard.HasEdits);
    }

    [Fact]
    public void RefreshControllerDropsStaleAndForeignResults()
    {
        var results = new List<string>();
        var failures = new List<string>();
        var gate = new TaskCompletionSource<string>();
        // Loader: "fail" throws, "slow" waits on gate, any other target returns itself as its
        // value.
        var controller = new ManagerRefreshController<string>(
            (target, _) => target == "fail" ? throw new IOException("down") : target == "slow" ? gate.Task : Task.FromResult(target),
            (target, value) => results.Add(value),
            (target, error) => failures.Add(target + ":" + error.Message));
        var stale = controller.RequestAsync("slow");
        // Invalidate before gate completes, so "old" must never reach results.
        controller.Invalidate();
        gate.SetResult("old");
        stale.Wait();
        controller.ChangeServer("198.18.0.1");
        controller.RequestAsync("10.0.0.9").Wait();
        controller.RequestAsync("198.18.0.1").Wait();
        controller.ChangeServer("fail");
        // The exception goes to the failure callback as target plus message, "fail:down".
        controller.RequestAsync("fail").Wait();
        Assert.Equal(["198.18.0.1"], results);
        Assert.Equal(["fail:down"], failures);
    }

    [Fact]
    public void WindowsFitTheirWorkingArea()
    {
        var area = new Rectangle(0, 0, 1000, 700);
        var initial = DesktopWindowLayout.InitialBounds(area, 96, new Size(1320, 680), new Size(640, 420));
        // Width 1320 is cut to the area's 1000; height 680 fits and is centred: (700 − 680) / 2 =
        // 10.
        Assert.Equal(new Rectangle(0, 10, 1000, 680), initial);
        // Height 900 is cut to 700 and the window moves into the area at 0,0; width 800 fits as
        // is.
        Assert.Equal(new Rectangle(0, 0, 800, 700),
            DesktopWindowLayout.ClampExistingBounds(new Rectangle(-50, 300, 800, 900), area, 96, new Size(640, 420)));
        // At 144 DPI, 1.5 times 96, the 640×420 minimum grows to 960×630, which still fits; in a
        // 500×300 area it is capped at the area.
        Assert.Equal(new Size(960, 630), DesktopWindowLayout.MinimumForArea(area, 144, new Size(640, 420)));
        Assert.Equal(new Size(500, 300), DesktopWindowLayout.MinimumForArea(new Rectangle(0, 0, 500, 300), 96, new Size(640, 420)));
        var (left, right, gap) = DesktopWindowLayout.Columns(1000, 96, 0.58);
        // 572 + 14 + 414 = 1000; 0.58 × (1000 − 14) = 571.88, rounded to 572.
        Assert.Equal((572, 414, 14), (left, right, gap));
        Assert.True(DesktopWindowLayout.UseManagerColumns(1320, 96));
        // The same 1320 pixels at twice the DPI no longer get two columns.
        Assert.False(DesktopWindowLayout.UseManagerColumns(1320, 192));
    }

    [Fact]
    public void DiscoveryMessageFollowsTheSnapshot()
    {
        Assert.Equal(ManagerDiscoveryKind.Searching, ManagerDiscoveryPresentation.Describe(Snapshot(search: true)).Kind);
        var none = ManagerDiscoveryPresentation.Describe(Snapshot());
        Assert.Equal(ManagerDiscoveryKind.NoTarget, none.Kind);
        Assert.StartsWith("No HQPlayer found", none.En);
        var connected = ManagerDiscoveryPresentation.Describe(Snapshot(available: true));
        Assert.Equal((ManagerDiscoveryKind.Connected, ""), (connected.Kind, connected.De));
        // Power off wins over an active search.
        Assert.Equal(ManagerDiscoveryKind.Standby, ManagerDiscoveryPresentation.Describe(Snapshot(power: "off", search: true)).Kind);
    }

    internal static ManagerStatusSnapshot Snapshot(string power = "on", bool search = false, bool available = false) => new()
    {
        ServerInstanceId = "test", Version = "5.0.3", CapturedUtc = DateTime.UtcNow,
        Power = new() { DesiredEnabled = true, Enabled = power == "on", State = power, Transitioning = false, Revision = 1,
            Reason = "", RestorePending = false, MonitorViewEnabled = true, ObservationRequired = false,
            ObservationRunning = false, RoonRequired = false },
        Runtime = new() { Host = "", ResolvedAddress = "", Port = 4321, Endpoint = "", Name = "", Local = false,
            HealthConnected = null, ConnectionState = "idle", SearchActive = search, SelectionRequired = false,
            Available = available, ObservationHost = "", ObservedUtc = null, Source = "test", Revision = 1, Sample = 1,
            PushConnected = false, PushError = "" },
        Config = new() { RoonDesiredEnabled = false, Logs = new() { Diagnostic = false, Ranking = false, Roon = false } },
        Roon = new() { EffectiveEnabled = false, Phase = "disabled", Connected = false, Authorized = false, CoreName = "",
            Host = "", Port = 0, ActiveZone = "", Error = "", Revision = 1 },
        HqPlayers = []
    };
}
