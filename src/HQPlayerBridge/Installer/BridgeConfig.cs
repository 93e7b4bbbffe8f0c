/*
 * Holds bridge settings as a plain class of get/set auto-properties with no methods, so whatever
 * code owns an instance reads and writes each value directly. Reference-typed properties without
 * an initializer start null, and unmarked ints and bools start at 0 and false. Properties with an
 * initializer carry that default into every new instance, for example StartPage "bridge",
 * RankingInspectorMaxPorts 10 and InspectorFilterMaxLoadMs 5000. No property checks its own range
 * or its consistency with another.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace LanlaRia.HQPlayerBridge.Installer;

/// <summary>
/// Sealed and internal, so the type is usable only inside this assembly and cannot be subclassed.
/// </summary>
internal sealed class BridgeConfig
{
    public string? HqPlayerHost { get; set; }

    public bool HqPlayerLocal { get; set; }

    public string? ListenAddress { get; set; }

    public string? AdvertisedAddress { get; set; }

    public string? CertificateThumbprint { get; set; }

    public string? CaCertificateThumbprint { get; set; }

    public string? CaCreatedByVersion { get; set; }

    public string? DataDirectory { get; set; }

    public bool PowerEnabled { get; set; } = true;

    public bool MonitorEnabled { get; set; } = true;

    public bool DiagnosticLogEnabled { get; set; }

    public bool RankingLogEnabled { get; set; }

    public string StartPage { get; set; } = "bridge";

    public string? GenreProvider { get; set; }

    public bool MusicBrainzEnabled { get; set; } = true;

    public bool RoonLogEnabled { get; set; } = true;

    public string? LastFmApiKey { get; set; }

    /// <summary>
    /// Maps each string key to an array of strings; null stays distinct from an empty dictionary,
    /// and nothing here stops a key from mapping to a null or empty array.
    /// </summary>
    public Dictionary<string, string[]>? GenreMappings { get; set; }

    public bool GenreMappingsPianoDefaultApplied { get; set; }

    public string? UiLanguage { get; set; }

    public bool InspectorEnabled { get; set; }

    public bool InspectorShadowMode { get; set; }

    public string InspectorRulesManifestUrl { get; set; } =
        "https://rules.example/wp-json/hqplayer/v1/rules/manifest";

    public long InspectorSettingsRevision { get; set; } = 1;

    public bool InspectorFilterEnabled { get; set; }

    public bool ApodMidTitleSwitch { get; set; }

    public bool PassiveRankingEnabled { get; set; }

    public bool FilterRecommendationsEnabled { get; set; }

    public bool OnlyRatioAny { get; set; }

    public string? InspectorFallbackFilter { get; set; }

    public bool InspectorFilterRankingRequired { get; set; }

    public int PlayerSpacePreference { get; set; }

    public int PlayerTransientsPreference { get; set; }

    public int PlayerTimbrePreference { get; set; }

    /// <summary>
    /// This property and PlayerApodizingOverride default to the empty string rather than null,
    /// unlike the other optional strings here, so a reader gets a non-null string unless null is
    /// assigned.
    /// </summary>
    public string PlayerGenreOverride { get; set; } = "";

    public string PlayerApodizingOverride { get; set; } = "";

    public bool RoonEnabled { get; set; }

    public string? RoonZoneId { get; set; }

    public bool RankingInspectorEnabled { get; set; } = true;

    public int RankingInspectorMaxPorts { get; set; } = 10;

    public int RankingInspectorBlockMinutes { get; set; } = 4;

    public string? ActivePassiveRankingDatasetId { get; set; }

    public string InspectorRecoveryPolicy { get; set; } = "auto_family";

    public int InspectorTriggerSeconds { get; set; } = 4;

    public bool InspectorFilterRankingPreferred { get; set; } = true;

    public bool InspectorFilterMaxDspEnabled { get; set; } = true;

    /// <summary>
    /// A double percentage that starts at 60.0; nothing here limits it to the range 0 to 100.
    /// </summary>
    public double InspectorFilterMaxDspPercent { get; set; } = 60.0;

    public bool InspectorFilterMaxLoadEnabled { get; set; } = true;

    public int InspectorFilterMaxLoadMs { get; set; } = 5000;

    public double InspectorFilterForecastMuteSeconds { get; set; } = 2.0;

    public bool InspectorFilterAutoRateFamilyEnabled { get; set; } = true;

    public bool InspectorFilterForecastMuteForce { get; set; } = true;

    public int PlayerQualityPreference { get; set; } = 4;

    public bool ConnectionInspectorEnabled { get; set; } = true;

    public bool ConnectionInspectorLogEnabled { get; set; } = true;

    public bool ConnectionInspectorUserConfigured { get; set; }

    public string PcmAutoRateFamilyMode { get; set; } = "automatic";

    /// <summary>
    /// Nullable, so null stays distinct from false for the automatic value, while the manual value
    /// and step are plain types that start at false and 0; the Sdm group repeats this layout.
    /// </summary>
    public bool? PcmAutoRateFamilyAutomaticValue { get; set; }

    public bool PcmAutoRateFamilyManualValue { get; set; }

    public int PcmAutoRateFamilyManualStep { get; set; }

    public string SdmAutoRateFamilyMode { get; set; } = "automatic";

    public bool? SdmAutoRateFamilyAutomaticValue { get; set; }

    public bool SdmAutoRateFamilyManualValue { get; set; }

    public int SdmAutoRateFamilyManualStep { get; set; }

    public string? RoonToken { get; set; }

    public string? RoonPairedCoreId { get; set; }

    public string? RateCapabilityFingerprint { get; set; }
}
