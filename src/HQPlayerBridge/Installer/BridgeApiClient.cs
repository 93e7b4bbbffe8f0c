/*
 * Sends each request over HTTPS to the Bridge on a fixed port. The handler accepts a server
 * certificate only when IssuedByBridgeCa links it to the CA thumbprint that is in the config at
 * the time of that handshake. Every public call goes through SendAsync. SendAsync builds the URL
 * from the target host, applies a time budget for that call, and turns a failing status into
 * HttpRequestException and an expired budget into TimeoutException. The snapshot calls parse the
 * body as JSON, and the text calls return it as it came.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using LanlaRia.Shared;

namespace LanlaRia.HQPlayerBridge.Installer;

/// <summary>
/// HTTPS client for the Bridge's API on port 43822. It accepts only a server certificate issued by
/// this machine's Bridge CA, the one the install recorded in config.json.
/// </summary>
internal sealed class BridgeApiClient : IDisposable
{
    internal const int Port = 43822;
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(8);
    private readonly HttpClient http;

    internal BridgeApiClient()
    {
        // The config is read again at every handshake, so a client already built follows a CA
        // recorded later.
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, chain, _) =>
                certificate is not null && IssuedByBridgeCa(certificate, InstallerCore.ReadConfig()?.CaCertificateThumbprint)
        };
        // The client's own timeout is off, so the only deadline is the budget that SendAsync sets
        // for each call.
        http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// True when the certificate's chain ends at the CA with the recorded thumbprint, found in the
    /// LocalMachine Root store where the install put it.
    /// </summary>
    internal static bool IssuedByBridgeCa(X509Certificate2 certificate, string? caThumbprint)
    {
        // No recorded thumbprint means no CA can match, so every certificate is rejected.
        if (string.IsNullOrWhiteSpace(caThumbprint)) return false;
        using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        var authorities = store.Certificates.Find(X509FindType.FindByThumbprint, caThumbprint, false);
        // The CA must be in the LocalMachine Root store, even if a chain could be built without
        // it.
        if (authorities.Count == 0) return false;
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // AllowUnknownCertificateAuthority lets the chain end at the CA taken from ExtraStore.
        // Trust then rests on the thumbprint compare below, not on the system's roots. Revocation
        // is not checked.
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
        chain.ChainPolicy.ExtraStore.AddRange(authorities);
        if (!chain.Build(certificate)) return false;
        // The last element is the chain's root.
        var root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
        // Count > 1 rejects a certificate that is the CA itself: presented alone, it builds a
        // one-element chain whose root matches the thumbprint.
        return chain.ChainElements.Count > 1 &&
            string.Equals(root.Thumbprint, caThumbprint, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The Manager snapshot; a reply without its manager part fails with InvalidDataException, a
    /// reply missing a required member with JsonException.
    /// </summary>
    internal async Task<ConnectionInspectorSnapshot> GetManagerSnapshotAsync(string target, CancellationToken token)
    {
        // This call gets a 10 s budget instead of the default 8 s.
        var snapshot = JsonSerializer.Deserialize<ConnectionInspectorSnapshot>(
            await SendAsync(HttpMethod.Get, target, "/api/status", null, token, TimeSpan.FromSeconds(10)));
        return snapshot?.Manager is null
            ? throw new InvalidDataException("The Bridge sent no Manager data.")
            : snapshot;
    }

    internal async Task<ConnectionInspectorSnapshot> GetConnectionInspectorAsync(
        string target, bool includeConnections, CancellationToken token = default) =>
        JsonSerializer.Deserialize<ConnectionInspectorSnapshot>(await SendAsync(HttpMethod.Get, target,
            "/api/connection-inspector?connections=" + (includeConnections ? "true" : "false"), null, token))
        ?? throw new InvalidDataException("The Bridge sent no Connection Inspector data.");

    internal Task SetUiLanguageAsync(string target, string locale, CancellationToken token) =>
        PostJsonAsync(target, "/api/ui-language", JsonSerializer.Serialize(new { locale }), token);

    internal Task PostJsonAsync(string target, string path, string json, CancellationToken token,
        TimeSpan timeout = default) =>
        SendAsync(HttpMethod.Post, target, path, json, token, timeout);

    internal Task<string> GetTextAsync(string target, string path, CancellationToken token = default) =>
        SendAsync(HttpMethod.Get, target, path, null, token);

    private async Task<string> SendAsync(HttpMethod method, string target, string path, string? json,
        CancellationToken token, TimeSpan timeout = default)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(token);
        // A timeout left at default means 8 s; PostJsonAsync without a timeout therefore waits 8
        // s.
        budget.CancelAfter(timeout == default ? DefaultTimeout : timeout);
        using var request = new HttpRequestMessage(method, new Uri($"https://{target.Trim()}:{Port}{path}"));
        if (json is not null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        try
        {
            // WaitAsync ends the wait even where the platform's HttpClient does not observe the token.
            using var response = await http.SendAsync(request, budget.Token).WaitAsync(budget.Token);
            // The body is read before the status check, so a failure message carries the server's
            // text.
            var body = await response.Content.ReadAsStringAsync().WaitAsync(budget.Token);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {body}".Trim());
            return body;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException($"Die Bridge unter {target} antwortet nicht. / The Bridge at {target} does not answer.");
        }
    }

    public void Dispose() => http.Dispose();
}
