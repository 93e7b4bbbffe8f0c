// Plain stand-in for the Bridge service (the real one is a server that commands HQPlayer and Roon, which are not here): state and API.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanlaRia.Shared;

namespace LanlaRia.BridgeStandIn;

/// <summary>An HQPlayer the stand-in knows of (manual additions and loopback finds).</summary>
sealed class Choice
{
    public string Id = "", Name = "", Address = "";
    public bool Local, Reachable;
    public DateTime LastSeenUtc;
}

static class Bridge
{
    public const string Version = "5.0.3";
    const int HqPort = 4321;
    public static readonly string DataDir = Path.Combine(
        Environment.GetEnvironmentVariable("ProgramData") is { Length: > 0 } programData
            ? programData : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "LanlaRia HQPlayer Bridge");
    static readonly string ConfigPath = Path.Combine(DataDir, "config.json"), LogDir = Path.Combine(DataDir, "logs");
    static readonly string InstanceId = Guid.NewGuid().ToString();
    static readonly DateTime StartedUtc = DateTime.UtcNow;
    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    static readonly StringComparer NoCase = StringComparer.OrdinalIgnoreCase;

    // In-memory state, guarded by Gate: HQPlayer choices, probe results, discovery, connections, revisions.
    static readonly object Gate = new(), ConfigGate = new(), LogGate = new();
    static readonly List<Choice> Choices = [];
    static readonly Dictionary<long, Conn> Open = [];
    static readonly List<DateTime> RecentOpens = [];
    static readonly Dictionary<string, bool> Health = new(NoCase);
    static string? activeId, lastPower, lastRoon, lastRuntime, lastConfigError;
    static string observationHost = "";
    static DateTime? observedUtc, discoveryStartedUtc, discoveryFinishedUtc;
    static bool searching;
    static long nextConnId, peakOpen, totalOpened, requests, discoveryRuns, powerRevision, roonRevision, runtimeRevision, sample;

    // ---- config.json, edited through JsonNode so keys this stand-in does not know stay ----
    public static JsonObject ReadConfig(bool forWrite = false)
    {
        try { return File.Exists(ConfigPath) ? JsonNode.Parse(File.ReadAllText(ConfigPath)) as JsonObject ?? [] : []; }
        catch (Exception error) when (!forWrite && error is JsonException or IOException)
        {
            if (error.Message != lastConfigError) Console.Error.WriteLine("config.json unreadable: " + (lastConfigError = error.Message));
            return [];
        }
    }

    static void UpdateConfig(Action<JsonObject> change)
    {
        lock (ConfigGate)
        {
            var config = ReadConfig(forWrite: true); // a malformed file fails the request instead of being replaced
            change(config);
            Directory.CreateDirectory(DataDir);
            var transient = ConfigPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(transient, config.ToJsonString(Indented), new UTF8Encoding(false));
            File.Move(transient, ConfigPath, overwrite: true);
        }
    }

    public static string Str(JsonObject config, string key) =>
        config[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    static bool Flag(JsonObject config, string key, bool fallback) =>
        config[key] is JsonValue value && value.TryGetValue<bool>(out var flag) ? flag : fallback;

    // Defaults are BridgeConfig's initial values.
    static bool PowerOn(JsonObject c) => Flag(c, "PowerEnabled", true);
    static bool RoonOn(JsonObject c) => Flag(c, "RoonEnabled", false);
    static bool DiagnosticLog(JsonObject c) => Flag(c, "DiagnosticLogEnabled", false);
    static bool RankingLog(JsonObject c) => Flag(c, "RankingLogEnabled", false);
    static bool RoonLog(JsonObject c) => Flag(c, "RoonLogEnabled", true);
    static bool InspectorOn(JsonObject c) => Flag(c, "ConnectionInspectorEnabled", true);
    static bool InspectorLog(JsonObject c) => Flag(c, "ConnectionInspectorLogEnabled", true);
    static string RoonPhase(JsonObject c) => RoonOn(c) && PowerOn(c) ? "searching" : "disabled";

    // ---- logs under DataDir/logs (each kept below 1 MiB, the previous part as *.log.1) ----
    static void Log(string file, string line)
    {
        try
        {
            lock (LogGate)
            {
                Directory.CreateDirectory(LogDir);
                var path = Path.Combine(LogDir, file);
                if (File.Exists(path) && new FileInfo(path).Length > 1 << 20) File.Move(path, path + ".1", overwrite: true);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}\n", new UTF8Encoding(false));
            }
        }
        catch (Exception error) { Console.Error.WriteLine($"log {file}: {error.Message}"); }
    }

    static void Ranking(string line) { if (RankingLog(ReadConfig())) Log("ranking.log", line); }

    static string LogText(string file, string what, bool enabled)
    {
        var path = Path.Combine(LogDir, file);
        string text;
        lock (LogGate) text = File.Exists(path) ? File.ReadAllText(path) : "";
        return text.Length > 0 ? text : $"(empty) No {what} entries yet; the {what} log is {(enabled ? "on" : "off")}.\n";
    }

    // ---- lifetime and connection tracking ----
    public static void Start()
    {
        var config = ReadConfig();
        // The configured HQPlayer is a choice from the start, as it was before the restart.
        var host = Str(config, "HqPlayerHost").Trim();
        if (host.Length > 0)
            lock (Gate) Choices.Add(new Choice { Id = "manual:" + host, Name = host, Address = host, Local = IsLocal(host), LastSeenUtc = DateTime.UtcNow });
        Observe(config);
        if (RoonLog(config)) Log("roon.log", $"bridge stand-in {Version} started (instance {InstanceId})");
        new Thread(() => { while (true) { Tick(); Thread.Sleep(5000); } }) { IsBackground = true }.Start();
    }

    public static Conn Opened(string remote)
    {
        Conn conn;
        lock (Gate)
        {
            Open[++nextConnId] = conn = new Conn { Id = nextConnId, Remote = remote };
            RecentOpens.Add(conn.OpenedUtc);
            totalOpened++;
            peakOpen = Math.Max(peakOpen, Open.Count);
        }
        if (InspectorLog(ReadConfig())) Log("connections.log", $"open #{conn.Id} manager-api from {remote}");
        return conn;
    }

    public static void Closed(Conn conn)
    {
        lock (Gate) Open.Remove(conn.Id);
        if (InspectorLog(ReadConfig()))
            Log("connections.log", $"close #{conn.Id} {conn.Reason} rx={Interlocked.Read(ref conn.Rx)} tx={Interlocked.Read(ref conn.Tx)} " +
                $"after {(DateTime.UtcNow - conn.OpenedUtc).TotalMilliseconds:0} ms");
    }

    public static void Requested(string method, string path, int code)
    {
        Interlocked.Increment(ref requests);
        if (DiagnosticLog(ReadConfig())) Log("diagnostic.log", $"{method} {path} -> {code}");
    }

    // ---- HQPlayer: no HQPlayer here, so "reachable" means a TCP connect to port 4321 within 1 s ----
    static async Task<bool> ProbeAsync(string host)
    {
        using var tcp = new TcpClient();
        try
        {
            var connect = tcp.ConnectAsync(host, HqPort);
            _ = connect.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            return await Task.WhenAny(connect, Task.Delay(1000)) == connect && connect.Status == TaskStatus.RanToCompletion;
        }
        catch (Exception) { return false; }
    }

    static void Record(string host, bool reachable)
    {
        var config = ReadConfig();
        lock (Gate)
        {
            var now = DateTime.UtcNow;
            Health[host] = reachable;
            foreach (var choice in Choices.Where(c => NoCase.Equals(c.Address, host)))
                (choice.Reachable, choice.LastSeenUtc) = (reachable, reachable ? now : choice.LastSeenUtc);
            if (NoCase.Equals(host, Target(config).Host))
            {
                sample++;
                if (reachable) (observationHost, observedUtc) = (host, now);
            }
        }
        Observe(config);
    }

    /// <summary>Probes the targeted HQPlayer every 5 s while power is on.</summary>
    static void Tick()
    {
        var config = ReadConfig();
        string host;
        lock (Gate) host = Target(config).Host;
        if (host.Length > 0 && PowerOn(config)) Record(host, ProbeAsync(host).GetAwaiter().GetResult());
        else Observe(config);
    }

    static void Discover()
    {
        List<string> hosts;
        lock (Gate)
        {
            if (searching) return;
            (searching, discoveryStartedUtc) = (true, DateTime.UtcNow);
            discoveryRuns++;
            hosts = ["127.0.0.1", .. Choices.Where(c => c.Id.StartsWith("manual:")).Select(c => c.Address)];
        }
        Ranking($"discovery #{discoveryRuns} started: probing {string.Join(", ", hosts)} on port {HqPort}");
        Task.Run(async () =>
        {
            try
            {
                var pause = Task.Delay(2000);
                var found = await Task.WhenAll(hosts.Distinct(NoCase).Select(async host => (host, reachable: await ProbeAsync(host))));
                await pause;
                lock (Gate)
                    if (found.Any(f => f.host == "127.0.0.1" && f.reachable) && !Choices.Any(c => c.Address == "127.0.0.1"))
                        Choices.Add(new Choice { Id = "local:127.0.0.1", Name = Environment.MachineName + " (local)", Address = "127.0.0.1", Local = true });
                foreach (var (host, reachable) in found)
                {
                    Record(host, reachable);
                    Ranking($"discovery: {host}:{HqPort} {(reachable ? "reachable" : "not reachable")}");
                }
            }
            finally
            {
                lock (Gate) (searching, discoveryFinishedUtc) = (false, DateTime.UtcNow);
                Ranking("discovery finished");
                Observe(ReadConfig());
            }
        });
    }

    static bool IsLocal(string host) => NoCase.Equals(host, "localhost") || IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip);

    /// <summary>The targeted HQPlayer: config names it; the active choice is the one with that address. Call under Gate.</summary>
    static (string Host, string Name, bool Local) Target(JsonObject config)
    {
        var local = Flag(config, "HqPlayerLocal", false);
        var host = Str(config, "HqPlayerHost").Trim();
        if (host.Length == 0 && local) host = "127.0.0.1";
        var active = Choices.FirstOrDefault(c => c.Id == activeId);
        if (active is not null && (NoCase.Equals(active.Address, host) || active.Local && local)) return (active.Address, active.Name, active.Local);
        // The Setup pointed config elsewhere: a known choice with that address becomes the active one.
        active = host.Length > 0 ? Choices.FirstOrDefault(c => NoCase.Equals(c.Address, host)) : null;
        activeId = active?.Id;
        return active is not null ? (active.Address, active.Name, active.Local) : (host, "", local || host.Length > 0 && IsLocal(host));
    }

    // ---- snapshots ----
    /// <summary>Bumps revisions when power, Roon or runtime state change, and logs the power/Roon decisions.</summary>
    static void Observe(JsonObject config)
    {
        var lines = new List<string>();
        lock (Gate)
        {
            var power = PowerOn(config) ? "on" : "off";
            var roon = $"phase={RoonPhase(config)} effectiveEnabled={RoonOn(config) && PowerOn(config)} (RoonEnabled={RoonOn(config)}, power {power})";
            var r = BuildRuntime(config);
            var runtime = $"{r.Host}|{r.HealthConnected}|{r.SearchActive}|{r.SelectionRequired}|{r.ObservedUtc:O}";
            if (power != lastPower) { powerRevision++; lines.Add($"power {power} (PowerEnabled={PowerOn(config)})"); lastPower = power; }
            if (roon != lastRoon) { roonRevision++; lines.Add($"roon {roon}: no Roon core here"); lastRoon = roon; }
            if (runtime != lastRuntime) { runtimeRevision++; lastRuntime = runtime; }
        }
        if (RoonLog(config)) foreach (var line in lines) Log("roon.log", line);
    }

    static ManagerRuntimeStatus BuildRuntime(JsonObject config)
    {
        var (host, name, local) = Target(config);
        bool? health = host.Length > 0 && Health.TryGetValue(host, out var ok) ? ok : null;
        return new ManagerRuntimeStatus
        {
            Host = host, ResolvedAddress = host, Port = HqPort, Endpoint = host.Length > 0 ? $"{host}:{HqPort}" : "", Name = name, Local = local,
            HealthConnected = health, ConnectionState = health switch { true => "connected", false => "disconnected", _ => "idle" },
            SearchActive = searching, SelectionRequired = activeId is null && Choices.Count(c => c.Reachable) > 1,
            Available = health == true, ObservationHost = observationHost, ObservedUtc = observedUtc,
            Source = "standin", Revision = runtimeRevision, Sample = sample, PushConnected = false, PushError = "",
        };
    }

    static ConnectionInspectorSnapshot Snapshot(JsonObject config, bool manager, bool connections)
    {
        Observe(config);
        var locale = UiLanguageFile.Read(DataDir);
        var power = PowerOn(config);
        lock (Gate)
        {
            var now = DateTime.UtcNow;
            RecentOpens.RemoveAll(t => (now - t).TotalSeconds > 60);
            var entries = Open.Values.Select(c => new ConnectionInspectorEntrySnapshot
            {
                Id = c.Id, Target = "manager-api", Owner = "https", Reason = c.Reason, Remote = c.Remote, OpenedUtc = c.OpenedUtc,
                AgeSeconds = (int)(now - c.OpenedUtc).TotalSeconds, ExpectedLongLived = false, RxBytes = Interlocked.Read(ref c.Rx), TxBytes = Interlocked.Read(ref c.Tx),
            }).ToArray();
            return new ConnectionInspectorSnapshot
            {
                Enabled = InspectorOn(config), LogEnabled = InspectorLog(config), TrafficEnabled = InspectorOn(config), Status = "normal",
                Open = entries.Length, NewOpen60s = RecentOpens.Count, PeakOpen = peakOpen, TotalOpened = totalOpened,
                Groups = entries.GroupBy(e => e.Target).Select(g => new ConnectionInspectorGroupSnapshot
                {
                    Target = g.Key, Open = g.Count(), OldestSeconds = g.Max(e => e.AgeSeconds), RxBytes = g.Sum(e => e.RxBytes), TxBytes = g.Sum(e => e.TxBytes),
                }).ToArray(),
                Connections = connections ? entries : [],
                Manager = !manager ? null : new ManagerStatusSnapshot
                {
                    ServerInstanceId = InstanceId, Version = Version, CapturedUtc = now, Runtime = BuildRuntime(config), LocalePreference = locale,
                    Power = new ManagerPowerStatus
                    {
                        DesiredEnabled = power, Enabled = power, State = power ? "on" : "off", Transitioning = false, Revision = powerRevision,
                        Reason = "", RestorePending = false, MonitorViewEnabled = Flag(config, "MonitorEnabled", true),
                        ObservationRequired = false, ObservationRunning = false, RoonRequired = RoonOn(config),
                    },
                    Config = new ManagerConfiguration
                    {
                        RoonDesiredEnabled = RoonOn(config),
                        Logs = new ManagerLogPreferences { Diagnostic = DiagnosticLog(config), Ranking = RankingLog(config), Roon = RoonLog(config) },
                    },
                    Roon = new ManagerRoonStatus
                    {
                        EffectiveEnabled = RoonOn(config) && power, Phase = RoonPhase(config), Connected = false, Authorized = false,
                        CoreName = "", Host = "", Port = 0, ActiveZone = "", Error = "", Revision = roonRevision,
                    },
                    HqPlayers = Choices.Select(c => new ManagerHqPlayerChoice
                    {
                        Id = c.Id, Name = c.Name, Address = c.Address, Port = HqPort, Local = c.Local, Reachable = c.Reachable,
                        Active = c.Id == activeId, LastSeenUtc = c.LastSeenUtc,
                    }).ToArray(),
                },
            };
        }
    }

    static string RawStatus(JsonObject config)
    {
        var subset = new JsonObject();
        foreach (var key in new[] { "ListenAddress", "AdvertisedAddress", "HqPlayerHost", "HqPlayerLocal", "PowerEnabled", "MonitorEnabled",
                     "DiagnosticLogEnabled", "RankingLogEnabled", "RoonLogEnabled", "RoonEnabled", "ConnectionInspectorEnabled",
                     "ConnectionInspectorLogEnabled", "ConnectionInspectorUserConfigured", "UiLanguage" })
            if (config.ContainsKey(key)) subset[key] = config[key]?.DeepClone();
        lock (Gate)
            return new JsonObject
            {
                ["standIn"] = true, ["version"] = Version, ["instanceId"] = InstanceId, ["pid"] = Environment.ProcessId, ["dataDir"] = DataDir,
                ["startedUtc"] = StartedUtc, ["uptimeSeconds"] = (long)(DateTime.UtcNow - StartedUtc).TotalSeconds, ["config"] = subset,
                ["activeChoiceId"] = activeId,
                ["choices"] = JsonSerializer.SerializeToNode(Choices.Select(c => new { c.Id, c.Name, c.Address, c.Local, c.Reachable, c.LastSeenUtc })),
                ["health"] = JsonSerializer.SerializeToNode(Health),
                ["discovery"] = new JsonObject
                {
                    ["active"] = searching, ["runs"] = discoveryRuns, ["lastStartedUtc"] = discoveryStartedUtc, ["lastFinishedUtc"] = discoveryFinishedUtc,
                },
                ["counters"] = new JsonObject
                {
                    ["requests"] = Interlocked.Read(ref requests), ["openConnections"] = Open.Count, ["peakOpen"] = peakOpen, ["totalOpened"] = totalOpened,
                    ["powerRevision"] = powerRevision, ["roonRevision"] = roonRevision, ["runtimeRevision"] = runtimeRevision, ["runtimeSample"] = sample,
                },
            }.ToJsonString(Indented) + "\n";
    }

    // ---- the API ----
    static readonly string[] Paths =
    [
        "/api/status", "/api/connection-inspector", "/api/ui-language", "/api/diagnostic-log/enabled", "/api/ranking/log/enabled",
        "/api/roon/log/enabled", "/api/roon/settings", "/api/connection-inspector/settings", "/api/hqplayers/discover", "/api/hqplayers/add",
        "/api/hqplayer/select", "/api/logs/diagnostic", "/api/logs/ranking", "/api/logs/roon", "/api/raw-status", "/api/shutdown",
    ];

    static (int, string, string) Json(int code, object value) => (code, "application/json", JsonSerializer.Serialize(value));
    static (int, string, string) Ok() => Json(200, new { ok = true });
    static (int, string, string) Error(int code, string message) => Json(code, new { error = message });
    static (int, string, string) Text(string text) => (200, "text/plain", text);
    static bool? BodyFlag(JsonObject? body, string key) => body?[key] is JsonValue v && v.TryGetValue<bool>(out var flag) ? flag : null;
    static string? BodyText(JsonObject? body, string key) => body?[key] is JsonValue v && v.TryGetValue<string>(out var text) ? text : null;

    static (int, string, string) SetFlag(JsonObject? body, string key, Action<bool>? after = null)
    {
        if (BodyFlag(body, "enabled") is not { } enabled) return Error(400, "body needs a boolean enabled");
        UpdateConfig(c => c[key] = enabled);
        after?.Invoke(enabled);
        return Ok();
    }

    public static (int Code, string Type, string Text) Handle(string method, string path, string query, string text, ref bool shutdown)
    {
        try
        {
            var config = ReadConfig();
            JsonObject? body = null;
            if (method == "POST" && text.Trim().Length > 0)
            {
                try { body = JsonNode.Parse(text) as JsonObject; }
                catch (JsonException) { return Error(400, "body is not JSON"); }
                if (body is null) return Error(400, "body must be a JSON object");
            }
            switch (method, path)
            {
                case ("GET", "/api/status"): return Json(200, Snapshot(config, manager: true, connections: true));
                case ("GET", "/api/connection-inspector"):
                    return Json(200, Snapshot(config, manager: false, connections: !query.Split('&').Contains("connections=false")));
                case ("POST", "/api/ui-language"):
                    if (UiLanguageFile.Normalize(BodyText(body, "locale")) is not { } locale) return Error(400, "locale must be de or en");
                    UiLanguageFile.Write(DataDir, new UiLanguagePreference(locale, (UiLanguageFile.Read(DataDir)?.Revision ?? 0) + 1));
                    UpdateConfig(c => c["UiLanguage"] = locale);
                    return Ok();
                case ("POST", "/api/diagnostic-log/enabled"): return SetFlag(body, "DiagnosticLogEnabled");
                case ("POST", "/api/ranking/log/enabled"): return SetFlag(body, "RankingLogEnabled");
                case ("POST", "/api/roon/log/enabled"): return SetFlag(body, "RoonLogEnabled", on => { if (on) Log("roon.log", "roon log enabled"); });
                case ("POST", "/api/roon/settings"):
                    return SetFlag(body, "RoonEnabled", on =>
                    {
                        if (RoonLog(ReadConfig())) Log("roon.log", $"roon setting changed: RoonEnabled={on}");
                        Observe(ReadConfig());
                    });
                case ("POST", "/api/connection-inspector/settings"):
                    if (BodyFlag(body, "enabled") is not { } inspector || BodyFlag(body, "logEnabled") is not { } inspectorLog)
                        return Error(400, "body needs booleans enabled and logEnabled");
                    UpdateConfig(c => (c["ConnectionInspectorEnabled"], c["ConnectionInspectorLogEnabled"], c["ConnectionInspectorUserConfigured"]) =
                        (inspector, inspectorLog, true));
                    return Ok();
                case ("POST", "/api/hqplayers/discover"):
                    Discover();
                    return Ok();
                case ("POST", "/api/hqplayers/add"):
                    var host = BodyText(body, "host")?.Trim() ?? "";
                    if (host.Length == 0) return Error(400, "host is required");
                    var reachable = ProbeAsync(host).GetAwaiter().GetResult();
                    lock (Gate)
                        if (!Choices.Any(c => NoCase.Equals(c.Id, "manual:" + host)))
                            Choices.Add(new Choice { Id = "manual:" + host, Name = host, Address = host, Local = IsLocal(host), LastSeenUtc = DateTime.UtcNow });
                    Record(host, reachable);
                    Ranking($"manual HQPlayer added: {host}:{HqPort} ({(reachable ? "reachable" : "not reachable")})");
                    return Ok();
                case ("POST", "/api/hqplayer/select"):
                    var id = BodyText(body, "id") ?? "";
                    Choice? chosen;
                    lock (Gate) chosen = Choices.FirstOrDefault(c => c.Id == id);
                    if (chosen is null) return Error(404, "unknown id");
                    UpdateConfig(c => (c["HqPlayerHost"], c["HqPlayerLocal"]) = (chosen.Address, chosen.Local));
                    lock (Gate) activeId = chosen.Id;
                    Ranking($"HQPlayer selected: {chosen.Id} ({chosen.Address}:{HqPort})");
                    Task.Run(async () => Record(chosen.Address, await ProbeAsync(chosen.Address)));
                    Observe(ReadConfig());
                    return Ok();
                case ("GET", "/api/logs/diagnostic"): return Text(LogText("diagnostic.log", "diagnostic", DiagnosticLog(config)));
                case ("GET", "/api/logs/ranking"): return Text(LogText("ranking.log", "ranking", RankingLog(config)));
                case ("GET", "/api/logs/roon"): return Text(LogText("roon.log", "roon", RoonLog(config)));
                case ("GET", "/api/raw-status"): return Text(RawStatus(config));
                case ("POST", "/api/shutdown"):
                    shutdown = true;
                    return Ok();
                default: return Paths.Contains(path) ? Error(405, "method not allowed") : Error(404, "not found");
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine($"{method} {path}: {error.GetType().Name}: {error.Message}");
            return Error(500, error.Message);
        }
    }
}
