/*
 * Immutable, sealed records carry manager settings and status snapshots as JSON, each property
 * bound to a fixed camelCase key by JsonPropertyName. ManagerConfiguration nests
 * ManagerLogPreferences under "logs", while ManagerRoonStatus and ManagerRuntimeStatus stand
 * alone. Every property is required and init-only, so values are set once at construction, and
 * System.Text.Json rejects a payload that lacks any key.
 */
using System.Text.Json.Serialization;

namespace LanlaRia.Shared;

/// <summary>
/// Three log switches, none with a default, so a JSON object missing any of them fails to
/// deserialize.
/// </summary>
public sealed record ManagerLogPreferences
{
    [JsonPropertyName("diagnostic")]
    public required bool Diagnostic { get; init; }

    [JsonPropertyName("ranking")]
    public required bool Ranking { get; init; }

    [JsonPropertyName("roon")]
    public required bool Roon { get; init; }
}

public sealed record ManagerConfiguration
{
    [JsonPropertyName("roonDesiredEnabled")]
    public required bool RoonDesiredEnabled { get; init; }

    /// <summary>
    /// The "logs" key must be present, so a configuration cannot be read without its nested
    /// preferences.
    /// </summary>
    [JsonPropertyName("logs")]
    public required ManagerLogPreferences Logs { get; init; }
}

/// <summary>
/// The string fields are required too, so a payload must include keys such as "error" even when it
/// has nothing to report there.
/// </summary>
public sealed record ManagerRoonStatus
{
    [JsonPropertyName("effectiveEnabled")]
    public required bool EffectiveEnabled { get; init; }

    [JsonPropertyName("phase")]
    public required string Phase { get; init; }

    [JsonPropertyName("connected")]
    public required bool Connected { get; init; }

    [JsonPropertyName("authorized")]
    public required bool Authorized { get; init; }

    [JsonPropertyName("coreName")]
    public required string CoreName { get; init; }

    [JsonPropertyName("host")]
    public required string Host { get; init; }

    [JsonPropertyName("port")]
    public required int Port { get; init; }

    [JsonPropertyName("activeZone")]
    public required string ActiveZone { get; init; }

    [JsonPropertyName("error")]
    public required string Error { get; init; }

    [JsonPropertyName("revision")]
    public required long Revision { get; init; }
}

public sealed record ManagerRuntimeStatus
{
    [JsonPropertyName("host")]
    public required string Host { get; init; }

    [JsonPropertyName("resolvedAddress")]
    public required string ResolvedAddress { get; init; }

    [JsonPropertyName("port")]
    public required int Port { get; init; }

    [JsonPropertyName("endpoint")]
    public required string Endpoint { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("local")]
    public required bool Local { get; init; }

    /// <summary>
    /// This field is required yet nullable, so the key must appear but its value may be null, which
    /// gives three states rather than a default of false.
    /// </summary>
    [JsonPropertyName("healthConnected")]
    public required bool? HealthConnected { get; init; }

    [JsonPropertyName("connectionState")]
    public required string ConnectionState { get; init; }

    [JsonPropertyName("searchActive")]
    public required bool SearchActive { get; init; }

    [JsonPropertyName("selectionRequired")]
    public required bool SelectionRequired { get; init; }

    [JsonPropertyName("available")]
    public required bool Available { get; init; }

    [JsonPropertyName("observationHost")]
    public required string ObservationHost { get; init; }

    /// <summary>
    /// The key is mandatory, as with healthConnected, but null is accepted when there is no
    /// timestamp.
    /// </summary>
    [JsonPropertyName("observedUtc")]
    public required DateTime? ObservedUtc { get; init; }

    [JsonPropertyName("source")]
    public required string Source { get; init; }

    [JsonPropertyName("revision")]
    public required long Revision { get; init; }

    [JsonPropertyName("sample")]
    public required long Sample { get; init; }

    [JsonPropertyName("pushConnected")]
    public required bool PushConnected { get; init; }

    [JsonPropertyName("pushError")]
    public required string PushError { get; init; }
}
