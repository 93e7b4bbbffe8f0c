/*
 * Defines the JSON shape of a manager status report. A top-level snapshot record nests power,
 * runtime, configuration, Roon and HQPlayer-choice records, each with init-only properties mapped
 * to fixed keys through JsonPropertyName. Members marked required must be set at construction, and
 * System.Text.Json deserialization throws a JsonException when any such key is missing.
 */
using System.Text.Json.Serialization;

namespace LanlaRia.Shared;

public sealed record ManagerStatusSnapshot
{
    [JsonPropertyName("serverInstanceId")]
    public required string ServerInstanceId { get; init; }

    [JsonPropertyName("version")]
    public required string Version { get; init; }

    [JsonPropertyName("capturedUtc")]
    public required DateTime CapturedUtc { get; init; }

    [JsonPropertyName("power")]
    public required ManagerPowerStatus Power { get; init; }

    [JsonPropertyName("runtime")]
    public required ManagerRuntimeStatus Runtime { get; init; }

    [JsonPropertyName("config")]
    public required ManagerConfiguration Config { get; init; }

    [JsonPropertyName("roon")]
    public required ManagerRoonStatus Roon { get; init; }

    /// <summary>
    /// The key is all lowercase, unlike its camelCase siblings, so clients must read exactly this
    /// spelling. An empty array still satisfies required.
    /// </summary>
    [JsonPropertyName("hqplayers")]
    public required ManagerHqPlayerChoice[] HqPlayers { get; init; }

    /// <summary>
    /// This is the only member of this record not marked required, so a payload without this key
    /// still deserializes and leaves the type's default value.
    /// </summary>
    [JsonPropertyName("localePreference")]
    public UiLanguagePreference LocalePreference { get; init; }
}

public sealed record ManagerPowerStatus
{
    [JsonPropertyName("desiredEnabled")]
    public required bool DesiredEnabled { get; init; }

    [JsonPropertyName("enabled")]
    public required bool Enabled { get; init; }

    [JsonPropertyName("state")]
    public required string State { get; init; }

    [JsonPropertyName("transitioning")]
    public required bool Transitioning { get; init; }

    [JsonPropertyName("revision")]
    public required long Revision { get; init; }

    [JsonPropertyName("reason")]
    public required string Reason { get; init; }

    [JsonPropertyName("restorePending")]
    public required bool RestorePending { get; init; }

    [JsonPropertyName("monitorViewEnabled")]
    public required bool MonitorViewEnabled { get; init; }

    [JsonPropertyName("observationRequired")]
    public required bool ObservationRequired { get; init; }

    [JsonPropertyName("observationRunning")]
    public required bool ObservationRunning { get; init; }

    [JsonPropertyName("roonRequired")]
    public required bool RoonRequired { get; init; }
}
