/*
 * Maps a bridge status snapshot to one discovery kind plus German and English texts. Describe
 * tests states in a fixed priority order and returns at the first match, so an earlier state hides
 * every later one.
 */
using LanlaRia.Shared;

namespace LanlaRia.HQPlayerBridge.Installer;

internal sealed record ManagerDiscoveryText(ManagerDiscoveryKind Kind, string De, string En);

/// <summary>
/// The message beside the HQPlayer list: search progress, a required selection, initialization, no
/// device found, or a failed connection. Texts are empty when no discovery message is pending.
/// </summary>
internal static class ManagerDiscoveryPresentation
{
    internal static ManagerDiscoveryText Describe(ManagerStatusSnapshot snapshot)
    {
        var runtime = snapshot.Runtime;
        // Power off or stopping wins over everything, including an active search, and shows no
        // text.
        if (snapshot.Power.State is "off" or "stopping")
            return new(ManagerDiscoveryKind.Standby, "", "");
        if (runtime.SearchActive)
            return new(ManagerDiscoveryKind.Searching, "Suche läuft …", "Searching …");
        // The count covers every listed HQPlayer, reachable or not: three choices give "3 HQPlayer
        // found".
        if (runtime.SelectionRequired)
            return new(ManagerDiscoveryKind.SelectionRequired,
                $"{snapshot.HqPlayers.Length} HQPlayer gefunden. Bitte ein Gerät auswählen.",
                $"{snapshot.HqPlayers.Length} HQPlayer found. Please select a device.");
        if (snapshot.Power.State == "starting" || runtime.ConnectionState == "initializing")
            return new(ManagerDiscoveryKind.Initializing, "Bridge wird initialisiert …", "Bridge is initializing …");
        // A null HealthConnected still counts as connected while Available is true; only an
        // explicit false falls through.
        if (runtime.Available && runtime.HealthConnected != false)
            return new(ManagerDiscoveryKind.Connected, "", "");
        // A whitespace-only push error is ignored.
        if (!string.IsNullOrWhiteSpace(runtime.PushError))
            return new(ManagerDiscoveryKind.Unconfirmed,
                "HQPlayer-Verbindung fehlgeschlagen: " + runtime.PushError,
                "HQPlayer connection failed: " + runtime.PushError);
        // Both fallbacks are NoTarget; only the wording depends on whether any HQPlayer is listed.
        return snapshot.HqPlayers.Length == 0
            ? new(ManagerDiscoveryKind.NoTarget,
                "Kein HQPlayer gefunden. Adresse manuell hinzufügen oder erneut suchen.",
                "No HQPlayer found. Add its address manually or search again.")
            : new(ManagerDiscoveryKind.NoTarget,
                "Kein HQPlayer verbunden. Bitte ein Gerät auswählen.",
                "No HQPlayer connected. Please select a device.");
    }
}
