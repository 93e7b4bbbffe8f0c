/*
 * Defines immutable JSON records for a connection snapshot: a top-level record holding counters,
 * an array of per-target groups and an array of individual connection entries, plus an optional
 * manager status. Every member except Manager is required, so each must be set in the object
 * initializer, and System.Text.Json reads and writes each member under the camelCase name in its
 * attribute.
 */
using System;
using System.Text.Json.Serialization;

namespace LanlaRia.Shared;

public sealed record ConnectionInspectorSnapshot
{
    [JsonPropertyName("enabled")]
    public required bool Enabled { get; init; }

    [JsonPropertyName("logEnabled")]
    public required bool LogEnabled { get; init; }

    [JsonPropertyName("trafficEnabled")]
    public required bool TrafficEnabled { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("open")]
    public required int Open { get; init; }

    [JsonPropertyName("newOpen60s")]
    public required int NewOpen60s { get; init; }

    /// <summary>
    /// Open and NewOpen60s are int while PeakOpen and TotalOpened are long, so the cumulative
    /// counters have a wider range than the current counts.
    /// </summary>
    [JsonPropertyName("peakOpen")]
    public required long PeakOpen { get; init; }

    [JsonPropertyName("totalOpened")]
    public required long TotalOpened { get; init; }

    [JsonPropertyName("groups")]
    public required ConnectionInspectorGroupSnapshot[] Groups { get; init; }

    [JsonPropertyName("connections")]
    public required ConnectionInspectorEntrySnapshot[] Connections { get; init; }

    /// <summary>
    /// This is the only optional member; when it is null, the manager key is left out of the JSON
    /// instead of being written as null, so readers must handle its absence.
    /// </summary>
    [JsonPropertyName("manager")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ManagerStatusSnapshot? Manager { get; init; }
}

public sealed record ConnectionInspectorGroupSnapshot
{
    [JsonPropertyName("target")]
    public required string Target { get; init; }

    [JsonPropertyName("open")]
    public required int Open { get; init; }

    [JsonPropertyName("oldestSeconds")]
    public required int OldestSeconds { get; init; }

    [JsonPropertyName("rxBytes")]
    public required long RxBytes { get; init; }

    [JsonPropertyName("txBytes")]
    public required long TxBytes { get; init; }
}

public sealed record ConnectionInspectorEntrySnapshot
{
    [JsonPropertyName("id")]
    public required long Id { get; init; }

    [JsonPropertyName("target")]
    public required string Target { get; init; }

    [JsonPropertyName("owner")]
    public required string Owner { get; init; }

    [JsonPropertyName("reason")]
    public required string Reason { get; init; }

    [JsonPropertyName("remote")]
    public required string Remote { get; init; }

    /// <summary>
    /// System.Text.Json writes a DateTime as an ISO 8601 string; nothing here checks that the
    /// value's Kind is Utc.
    /// </summary>
    [JsonPropertyName("openedUtc")]
    public required DateTime OpenedUtc { get; init; }

    [JsonPropertyName("ageSeconds")]
    public required int AgeSeconds { get; init; }

    [JsonPropertyName("expectedLongLived")]
    public required bool ExpectedLongLived { get; init; }

    [JsonPropertyName("rxBytes")]
    public required long RxBytes { get; init; }

    [JsonPropertyName("txBytes")]
    public required long TxBytes { get; init; }
}
