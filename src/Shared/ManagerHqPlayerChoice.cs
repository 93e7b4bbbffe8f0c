/*
 * Holds one selectable entry's id, name, network endpoint, three status flags and last-seen time
 * as an immutable record; every member is required at construction, and System.Text.Json
 * serializes each one under its lower-case attribute name.
 */
using System;
using System.Text.Json.Serialization;

namespace LanlaRia.Shared;

public sealed record ManagerHqPlayerChoice
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("address")]
    public required string Address { get; init; }

    [JsonPropertyName("port")]
    public required int Port { get; init; }

    [JsonPropertyName("local")]
    public required bool Local { get; init; }

    [JsonPropertyName("reachable")]
    public required bool Reachable { get; init; }

    [JsonPropertyName("active")]
    public required bool Active { get; init; }

    [JsonPropertyName("lastSeenUtc")]
    public required DateTime LastSeenUtc { get; init; }
}
