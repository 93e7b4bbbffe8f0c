using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace LanlaRia.HQPlayerBridge.Installer;

/// <summary>
/// The install side: files, config, certificates, firewall, service, shortcut and uninstall entry.
/// Windows tools (sc.exe, netsh.exe) run through InstallerCommandRunner.
/// </summary>
internal static partial class InstallerCore
{
    private static readonly string CaPfxPath = Path.Combine(Program.DataDir, "bridge-ca.pfx");
    private static readonly string ServerPfxPath = Path.Combine(Program.DataDir, "bridge-server.pfx");
    private static readonly TimeSpan ToolTimeout = TimeSpan.FromSeconds(30);

    // Embedded documents and where they are installed.
    private static readonly (string Resource, string Path)[] Documents =
    [
        ("LanlaRia.EULA-DE.txt", Program.LicenseDePath),
        ("LanlaRia.EULA-EN.txt", Program.LicenseEnPath),
        ("LanlaRia.THIRD-PARTY-NOTICES-DE.txt", Program.ThirdPartyDePath),
        ("LanlaRia.THIRD-PARTY-NOTICES-EN.txt", Program.ThirdPartyEnPath),
        ("LanlaRia.EULA-DE.pdf", Program.LicenseDePdfPath),
        ("LanlaRia.EULA-EN.pdf", Program.LicenseEnPdfPath),
        ("LanlaRia.THIRD-PARTY-NOTICES-DE.pdf", Program.ThirdPartyDePdfPath),
        ("LanlaRia.THIRD-PARTY-NOTICES-EN.pdf", Program.ThirdPartyEnPdfPath),
        ("LanlaRia.Version.pdf", Program.VersionPdfPath)
    ];

    internal static string? GetInstalledVersion()
    {
        using var key = Registry.LocalMachine.OpenSubKey(Program.UninstallKey);
        return key?.GetValue("DisplayVersion") as string;
    }

    internal static BridgeConfig? ReadConfig()
    {
        try { return JsonSerializer.Deserialize<BridgeConfig>(File.ReadAllText(Program.ConfigPath)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>Keys of the existing file that BridgeConfig does not know stay as they are.</summary>
    internal static void WriteConfig(BridgeConfig config)
    {
        JsonObject json;
        try { json = JsonNode.Parse(File.ReadAllText(Program.ConfigPath)) as JsonObject ?? []; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { json = []; }
        var values = JsonSerializer.SerializeToNode(config)!.AsObject();
        foreach (var pair in values.ToList())
        {
            values.Remove(pair.Key);
            json[pair.Key] = pair.Value;
        }
        Directory.CreateDirectory(Program.DataDir);
        var temporary = Program.ConfigPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        File.Move(temporary, Program.ConfigPath, true);
    }

    internal static bool RequiresExistingDataDecision(string? installedVersion) => !string.IsNullOrWhiteSpace(installedVersion);

    /// <summary>The IPv4 address of an up, non-loopback interface; one with a default gateway wins.</summary>
    internal static string GetPrimaryIPv4()
    {
        var candidates =
            from nic in NetworkInterface.GetAllNetworkInterfaces()
            where nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
            let properties = nic.GetIPProperties()
            from unicast in properties.UnicastAddresses
            let address = unicast.Address
            where address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address)
            let gateway = properties.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))
            let linkLocal = address.GetAddressBytes() is [169, 254, ..]
            orderby gateway descending, linkLocal
            select address.ToString();
        return candidates.FirstOrDefault() ?? throw new InvalidOperationException(
            "Keine IPv4-Adresse in einem aktiven Netzwerk gefunden. / No IPv4 address found on an active network.");
    }

    internal static void InstallOrUpgrade(string serverIp, string hqpHost, bool hqpLocal, bool autostart)
    {
        var assembly = typeof(Program).Assembly;
        SetupDeployment.RequirePayloads(assembly);
        // A running program holds its file (Windows locks it; Mono maps it), so it ends before the file is replaced.
        StopServiceForUi();
        CloseProcesses(Program.ManagerExe, Program.TrayExe);

        Directory.CreateDirectory(Program.InstallDir);
        Directory.CreateDirectory(Program.DataDir);
        string[] targets = [Program.BridgeExe, Program.TrayExe, Program.ManagerExe];
        for (var i = 0; i < targets.Length; i++)
            WriteResource(assembly, SetupDeployment.PayloadNames[i], targets[i]);
        var running = assembly.Location is { Length: > 0 } location ? location : Application.ExecutablePath;
        if (!string.Equals(Path.GetFullPath(running), Path.GetFullPath(Program.SetupExe), StringComparison.OrdinalIgnoreCase))
            File.Copy(running, Program.SetupExe, true);
        foreach (var (resource, path) in Documents)
            WriteResource(assembly, resource, path);

        var config = ReadConfig() ?? new BridgeConfig();
        config.AdvertisedAddress = config.ListenAddress = serverIp;
        if (!string.IsNullOrWhiteSpace(hqpHost))
        {
            config.HqPlayerHost = hqpHost.Trim();
            config.HqPlayerLocal = hqpLocal;
        }
        config.DataDirectory = Program.DataDir;
        IssueCertificates(config, serverIp);
        WriteConfig(config);

        Netsh(true, "delete", "rule", "name=" + Program.FirewallRule);
        Netsh(false, "add", "rule", "name=" + Program.FirewallRule, "dir=in", "action=allow", "protocol=TCP",
            "localport=" + BridgeApiClient.Port, "profile=any");
        Netsh(true, "delete", "rule", "name=" + Program.BenchmarkSignalFirewallRule);

        var exists = !Says(Sc(true, "query", Program.ServiceName), "1060");
        Sc(false, exists ? "config" : "create", Program.ServiceName, "binPath=", "\"" + Program.BridgeExe + "\"",
            "start=", autostart ? "auto" : "demand", "DisplayName=", Program.ServiceDisplayName);
        StartService();

        Directory.CreateDirectory(Program.StartMenuDir);
        File.WriteAllBytes(Program.StartMenuShortcut, ShellLink(Program.ManagerExe, Program.InstallDir));
        using var key = Registry.LocalMachine.CreateSubKey(Program.UninstallKey);
        key.SetValue("DisplayName", Program.ProductName);
        key.SetValue("DisplayVersion", Program.Version);
        key.SetValue("Publisher", "LanlaRia Solutions");
        key.SetValue("InstallLocation", Program.InstallDir);
        key.SetValue("DisplayIcon", Program.ManagerExe);
        key.SetValue("UninstallString", "\"" + Program.SetupExe + "\" /uninstall");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    internal static void Uninstall(bool deleteData)
    {
        var config = ReadConfig();
        StopServiceForUi();
        Sc(true, "delete", Program.ServiceName);
        CloseProcesses(Program.ManagerExe, Program.TrayExe);
        Netsh(true, "delete", "rule", "name=" + Program.FirewallRule);
        Netsh(true, "delete", "rule", "name=" + Program.BenchmarkSignalFirewallRule);
        File.Delete(Program.StartMenuShortcut);
        if (Directory.Exists(Program.StartMenuDir) && !Directory.EnumerateFileSystemEntries(Program.StartMenuDir).Any())
            Directory.Delete(Program.StartMenuDir);
        Registry.LocalMachine.DeleteSubKeyTree(Program.UninstallKey, false);
        DeleteTree(Program.InstallDir);
        if (!deleteData)
            return;
        // The Bridge's CAs are the recorded one and those exported to the data folder.
        var authorities = Directory.Exists(Program.DataDir)
            ? Directory.GetFiles(Program.DataDir, "LanlaRia-HQPlayer-Bridge-CA-*.cer").Select(file => new X509Certificate2(file).Thumbprint).ToList()
            : [];
        if (config?.CaCertificateThumbprint is { } recorded) authorities.Add(recorded);
        using (var root = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
        {
            root.Open(OpenFlags.ReadWrite);
            foreach (var certificate in root.Certificates.Cast<X509Certificate2>().Where(c =>
                authorities.Contains(c.Thumbprint, StringComparer.OrdinalIgnoreCase)).ToList())
                root.Remove(certificate);
        }
        if (Directory.Exists(Program.DataDir))
            Directory.Delete(Program.DataDir, true);
    }

    internal static void RemoveInstallDirectoryForReinstall()
    {
        if (Directory.Exists(Program.InstallDir))
            Directory.Delete(Program.InstallDir, true);
    }

    /// <summary>A detached shell waits for this process to end, then removes the install folder.</summary>
    internal static void ScheduleInstallDirectoryCleanup()
    {
        var pid = Environment.ProcessId;
#if MONO
        var start = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
        start.ArgumentList.Add("-c");
        start.ArgumentList.Add($"while kill -0 {pid} 2>/dev/null; do sleep 0.2; done; rm -rf \"$0\"");
        start.ArgumentList.Add(Program.InstallDir);
#else
        // cmd.exe parses its own command line, so the arguments are one string; ping is the pause
        // because timeout.exe fails without a console.
        var start = new ProcessStartInfo("cmd.exe",
            $"/d /c for /l %i in (1,1,600) do @(tasklist /fi \"PID eq {pid}\" /nh | find \" {pid} \" >nul && (ping -n 2 127.0.0.1 >nul) || (rd /s /q \"{Program.InstallDir}\" & exit))")
        { UseShellExecute = false, CreateNoWindow = true };
#endif
        Process.Start(start)?.Dispose();
    }

    internal static void StartService()
    {
        var result = Sc(true, "start", Program.ServiceName);
        if (result.ExitCode != 0 && !Says(result, "1056"))
            throw ToolError("sc.exe start", result);
    }

    internal static void StopServiceForUi()
    {
        var result = Sc(true, "stop", Program.ServiceName);
        if (result.ExitCode != 0 && !Says(result, "1062") && !Says(result, "1060"))
            throw ToolError("sc.exe stop", result);
        var deadline = Stopwatch.StartNew();
        while (true)
        {
            var state = WindowsServiceProbe.ReadAsync(Program.ServiceName, CancellationToken.None).GetAwaiter().GetResult().State;
            if (state is WindowsServiceState.Stopped or WindowsServiceState.NotFound)
                return;
            if (deadline.Elapsed > TimeSpan.FromSeconds(30))
                throw new TimeoutException("Der Bridge-Dienst wurde nicht innerhalb von 30 s beendet. / The Bridge service did not stop within 30 s.");
            Thread.Sleep(250);
        }
    }

    internal static void SetServiceAutoStart(bool enabled) =>
        Sc(false, "config", Program.ServiceName, "start=", enabled ? "auto" : "demand");

    internal static void StartBridge() => StartService();

    private static ProcessRunResult Sc(bool ignoreExitCode, params string[] arguments) => Run("sc.exe", ignoreExitCode, arguments);

    private static ProcessRunResult Netsh(bool ignoreExitCode, params string[] arguments) =>
        Run("netsh.exe", ignoreExitCode, ["advfirewall", "firewall", .. arguments]);

    private static ProcessRunResult Run(string tool, bool ignoreExitCode, string[] arguments)
    {
        var start = new ProcessStartInfo(tool);
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        return InstallerCommandRunner.RunAsync(start, ignoreExitCode, ToolTimeout).GetAwaiter().GetResult();
    }

    // sc.exe prints the Windows error number in its text; the exit code is cut to 8 bits off Windows.
    private static bool Says(ProcessRunResult result, string code) =>
        (result.StandardOutput + result.StandardError).Contains(" " + code);

    private static Exception ToolError(string step, ProcessRunResult result) =>
        new InvalidOperationException($"{step}: Fehler / error {result.ExitCode}: {result.StandardOutput} {result.StandardError}".Trim());

    private static void WriteResource(System.Reflection.Assembly assembly, string resource, string path)
    {
        using var stream = assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("Installationsdatei fehlt / Installation file missing: " + resource);
        using var output = File.Create(path);
        stream.CopyTo(output);
    }

    /// <summary>Deletes what can be deleted below path (a running program may hold its file), then path if empty.</summary>
    private static void DeleteTree(string path)
    {
        if (!Directory.Exists(path))
            return;
        foreach (var file in Directory.GetFiles(path))
            try { File.Delete(file); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        foreach (var directory in Directory.GetDirectories(path))
            DeleteTree(directory);
        try { Directory.Delete(path); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Ends the Manager and tray programs started from these files, except this process.</summary>
    private static void CloseProcesses(params string[] executables)
    {
        var processes = new List<Process>();
#if MONO
        // Under Mono a program runs as "mono-sgen /path/X.exe": its file shows only in the command line.
        var paths = executables.Select(Path.GetFullPath).ToList();
        foreach (var directory in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(directory), out var pid) || pid == Environment.ProcessId)
                continue;
            try
            {
                if (File.ReadAllText(Path.Combine(directory, "cmdline")).Split('\0').Any(paths.Contains))
                    processes.Add(Process.GetProcessById(pid));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) { }
        }
#else
        foreach (var executable in executables)
            processes.AddRange(Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable))
                .Where(process => process.Id != Environment.ProcessId));
#endif
        foreach (var process in processes)
            using (process)
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
    }

    /// <summary>
    /// Keeps the CA whose key is in bridge-ca.pfx when the config names it, else makes a new one (Root
    /// store, exported .cer); then issues the server certificate. Both keys stay in PKCS#12 files in the
    /// data folder (empty password), because Mono's certificate store drops private keys.
    /// </summary>
    private static void IssueCertificates(BridgeConfig config, string serverIp)
    {
        var random = new SecureRandom();
        var ca = LoadPfx(CaPfxPath);
        var caCertificate = ca is { } loaded ? new X509Certificate2(loaded.Certificate.GetEncoded()) : null;
        if (ca is null || !string.Equals(caCertificate!.Thumbprint, config.CaCertificateThumbprint, StringComparison.OrdinalIgnoreCase))
        {
            var keys = NewKeyPair(random);
            var name = new X509Name("CN=" + Program.CaDisplayName);
            var certificate = Issue(random, name, keys.Public, name, keys.Private, null, DateTime.UtcNow.AddYears(10), generator =>
            {
                generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
                generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
            });
            File.WriteAllBytes(CaPfxPath, Pfx(certificate, keys.Private, random));
            ca = (certificate, keys.Private);
            caCertificate = new X509Certificate2(certificate.GetEncoded());
            config.CaCreatedByVersion = Program.Version;
        }
        config.CaCreatedByVersion ??= Program.Version;
        config.CaCertificateThumbprint = caCertificate.Thumbprint;
        File.WriteAllBytes(Program.VersionedCertPath(config.CaCreatedByVersion), caCertificate.RawData);
        using (var root = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
        {
            root.Open(OpenFlags.ReadWrite);
            if (root.Certificates.Find(X509FindType.FindByThumbprint, caCertificate.Thumbprint, false).Count == 0)
                root.Add(caCertificate);
        }

        var leafKeys = NewKeyPair(random);
        var leaf = Issue(random, new X509Name("CN=" + Program.LeafDisplayName), leafKeys.Public,
            ca.Value.Certificate.SubjectDN, ca.Value.Key, ca.Value.Certificate, DateTime.UtcNow.AddDays(Program.LeafLifetimeDays), generator =>
            {
                generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
                generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment));
                generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.id_kp_serverAuth));
                generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(
                [
                    new GeneralName(GeneralName.IPAddress, serverIp),
                    new GeneralName(GeneralName.DnsName, Program.DiscoveryHost)
                ]));
            });
        File.WriteAllBytes(ServerPfxPath, Pfx(leaf, leafKeys.Private, random));
        config.CertificateThumbprint = new X509Certificate2(leaf.GetEncoded()).Thumbprint;
    }

    private static AsymmetricCipherKeyPair NewKeyPair(SecureRandom random)
    {
        var generator = new RsaKeyPairGenerator();
        generator.Init(new KeyGenerationParameters(random, 2048));
        return generator.GenerateKeyPair();
    }

    private static BcCertificate Issue(SecureRandom random, X509Name subject, AsymmetricKeyParameter publicKey, X509Name issuer,
        AsymmetricKeyParameter signingKey, BcCertificate? issuerCertificate, DateTime notAfter, Action<X509V3CertificateGenerator> extensions)
    {
        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(new BigInteger(1, SecureRandom.GetNextBytes(random, 16)));
        generator.SetSubjectDN(subject);
        generator.SetIssuerDN(issuer);
        generator.SetNotBefore(DateTime.UtcNow.AddHours(-1));
        generator.SetNotAfter(notAfter);
        generator.SetPublicKey(publicKey);
        generator.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(publicKey));
        generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, issuerCertificate is null
            ? new AuthorityKeyIdentifierStructure(publicKey) : new AuthorityKeyIdentifierStructure(issuerCertificate));
        extensions(generator);
        return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", signingKey, random));
    }

    private static byte[] Pfx(BcCertificate certificate, AsymmetricKeyParameter key, SecureRandom random)
    {
        var store = new Pkcs12StoreBuilder().Build();
        store.SetKeyEntry("bridge", new AsymmetricKeyEntry(key), [new X509CertificateEntry(certificate)]);
        using var output = new MemoryStream();
        store.Save(output, [], random);
        return output.ToArray();
    }

    private static (BcCertificate Certificate, AsymmetricKeyParameter Key)? LoadPfx(string path)
    {
        try
        {
            using var input = File.OpenRead(path);
            var store = new Pkcs12StoreBuilder().Build();
            store.Load(input, []);
            var alias = store.Aliases.FirstOrDefault(store.IsKeyEntry);
            return alias is null ? null : (store.GetCertificate(alias).Certificate, store.GetKey(alias).Key);
        }
        catch (Exception) { return null; } // missing, unreadable or not a PKCS#12 file with a key
    }

    /// <summary>
    /// A minimal Windows Shell Link (MS-SHLLINK): header, LinkInfo with the local path (ANSI and
    /// Unicode), and the working directory as Unicode string data.
    /// </summary>
    private static byte[] ShellLink(string target, string workingDirectory)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(0x4C);
        writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        writer.Write(0x02 | 0x10 | 0x80); // HasLinkInfo | HasWorkingDir | IsUnicode
        writer.Write(0x20); // FILE_ATTRIBUTE_ARCHIVE
        writer.Write(new byte[24]); // creation, access and write times
        writer.Write(0); // file size
        writer.Write(0); // icon index
        writer.Write(1); // SW_SHOWNORMAL
        writer.Write(new byte[12]); // hot key, reserved

        byte[] ansiPath = [.. Encoding.Default.GetBytes(target), 0], unicodePath = [.. Encoding.Unicode.GetBytes(target), 0, 0];
        byte[] volume = [.. BitConverter.GetBytes(17), .. BitConverter.GetBytes(3), .. new byte[4], .. BitConverter.GetBytes(16), 0];
        const int headerSize = 0x24;
        int localBase = headerSize + volume.Length, suffix = localBase + ansiPath.Length;
        int unicodeBase = suffix + 1, unicodeSuffix = unicodeBase + unicodePath.Length;
        writer.Write(unicodeSuffix + 2);
        writer.Write(headerSize);
        writer.Write(1); // VolumeIDAndLocalBasePath
        writer.Write(headerSize);
        writer.Write(localBase);
        writer.Write(0); // no network path
        writer.Write(suffix);
        writer.Write(unicodeBase);
        writer.Write(unicodeSuffix);
        writer.Write(volume);
        writer.Write(ansiPath);
        writer.Write((byte)0);
        writer.Write(unicodePath);
        writer.Write((short)0);

        writer.Write((short)workingDirectory.Length);
        writer.Write(Encoding.Unicode.GetBytes(workingDirectory));
        writer.Write(0); // terminal block
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Writes a PDF about the Bridge CA: name, thumbprints, validity and how client devices trust it.
    /// The certificate is the .cer beside path (same base name), else the CA the config names.
    /// </summary>
    internal static void WriteCaInfoPdf(string path)
    {
        const string suffix = "-Information.pdf";
        var cer = path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? path.Substring(0, path.Length - suffix.Length) + ".cer" : "";
        X509Certificate2 certificate;
        if (File.Exists(cer))
            certificate = new X509Certificate2(File.ReadAllBytes(cer));
        else
        {
            var config = ReadConfig();
            certificate = LoadPfx(CaPfxPath) is { } ca && new X509Certificate2(ca.Certificate.GetEncoded()) is var candidate
                && string.Equals(candidate.Thumbprint, config?.CaCertificateThumbprint, StringComparison.OrdinalIgnoreCase)
                ? candidate
                : throw new FileNotFoundException("Das CA-Zertifikat wurde noch nicht erzeugt. / The CA certificate has not been created yet.", cer);
            cer = Program.VersionedCertPath(config?.CaCreatedByVersion ?? Program.Version);
        }
        using var sha256 = SHA256.Create();
        var name = certificate.GetNameInfo(X509NameType.SimpleName, false);
        var fileName = Path.GetFileName(cer);
        var lines = new List<(string Text, bool Heading)>
        {
            ("LanlaRia HQPlayer Bridge – CA-Zertifikat / CA certificate", true),
            ("", false),
            ("Name: " + name, false),
            ("Datei / File: " + fileName, false),
            ("Fingerabdruck / Thumbprint (SHA-1): " + certificate.Thumbprint, false),
            ("SHA-256: " + string.Concat(sha256.ComputeHash(certificate.RawData).Select(b => b.ToString("X2"))), false),
            ("Gültig ab / Valid from: " + certificate.NotBefore.ToString("yyyy-MM-dd HH:mm"), false),
            ("Gültig bis / Valid until: " + certificate.NotAfter.ToString("yyyy-MM-dd HH:mm"), false),
            ("", false),
            ("Deutsch", true),
            ("Die LanlaRia HQPlayer Bridge verwendet HTTPS, damit die Verbindung zwischen Browser und Bridge im lokalen Netzwerk verschlüsselt ist und die Bridge eindeutig erkannt wird. Sie nutzt dafür keine öffentliche Zertifizierungsstelle, sondern diese eigene Root-CA, die nur für diesen Bridge-PC bestimmt ist.", false),
            ($"Damit ein Browser auf einem Client-Gerät der Bridge vertraut, wird die Datei {fileName} dort einmalig als vertrauenswürdige Stammzertifizierungsstelle (Root-CA) installiert:", false),
            ("• Windows: Doppelklick auf die .cer-Datei, „Zertifikat installieren“, „Lokaler Computer“, Speicher „Vertrauenswürdige Stammzertifizierungsstellen“ wählen und abschließen.", false),
            ("• macOS: Die .cer-Datei in der Schlüsselbundverwaltung zum Schlüsselbund „System“ hinzufügen, das Zertifikat öffnen und unter „Vertrauen“ „Immer vertrauen“ wählen.", false),
            ("• Linux: Die Datei als PEM nach /usr/local/share/ca-certificates/ kopieren (openssl x509 -inform der -in DATEI.cer -out lanlaria-bridge-ca.crt) und sudo update-ca-certificates ausführen; Firefox: Einstellungen, Zertifikate, Zertifizierungsstellen, Importieren.", false),
            ("• iPhone/iPad: Die .cer-Datei per AirDrop oder Mail öffnen, unter Einstellungen „Profil geladen“ installieren und danach unter Allgemein, Info, Zertifikatsvertrauenseinstellungen das volle Vertrauen einschalten.", false),
            ("Vor dem Vertrauen den Fingerabdruck oben mit dem auf dem Gerät angezeigten vergleichen. Die .cer-Datei enthält nur das öffentliche CA-Zertifikat; der private Schlüssel bleibt auf dem Bridge-PC und wird nicht weitergegeben.", false),
            ("", false),
            ("English", true),
            ("LanlaRia HQPlayer Bridge uses HTTPS so that the connection between the browser and the Bridge is encrypted on the local network and the Bridge is authenticated. It uses no public certificate authority but this root CA of its own, dedicated to this Bridge PC.", false),
            ($"For a browser on a client device to trust the Bridge, install the file {fileName} on that device once as a trusted root CA:", false),
            ("• Windows: double-click the .cer file, choose “Install Certificate”, “Local Machine” and the store “Trusted Root Certification Authorities”, then finish.", false),
            ("• macOS: add the .cer file to the “System” keychain in Keychain Access, open the certificate and set “Trust” to “Always Trust”.", false),
            ("• Linux: copy the file as PEM to /usr/local/share/ca-certificates/ (openssl x509 -inform der -in FILE.cer -out lanlaria-bridge-ca.crt) and run sudo update-ca-certificates; Firefox: Settings, Certificates, Authorities, Import.", false),
            ("• iPhone/iPad: open the .cer file via AirDrop or mail, install it under Settings, “Profile Downloaded”, then turn on full trust under General, About, Certificate Trust Settings.", false),
            ("Compare the thumbprint above with the one the device shows before trusting it. The .cer file holds only the public CA certificate; the private key stays on the Bridge PC and is never distributed.", false)
        };
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, Pdf(lines));
    }

    /// <summary>A4 pages of Helvetica text (WinAnsiEncoding), wrapped at a fixed width and paged.</summary>
    private static byte[] Pdf(IEnumerable<(string Text, bool Heading)> paragraphs)
    {
        const int top = 790, bottom = 60, width = 92;
        var pages = new List<StringBuilder> { new() };
        var y = top;
        foreach (var (text, heading) in paragraphs)
        {
            var lines = new List<string>();
            var line = "";
            foreach (var word in text.Split(' '))
            {
                if (line.Length > 0 && line.Length + 1 + word.Length > width)
                {
                    lines.Add(line);
                    line = text.StartsWith("•") ? "   " : "";
                }
                line += (line.Trim().Length > 0 ? " " : "") + word;
            }
            lines.Add(line);
            foreach (var part in lines)
            {
                if (y < bottom)
                {
                    pages.Add(new());
                    y = top;
                }
                var escaped = part.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
                pages[^1].Append($"BT /{(heading ? "F2 13" : "F1 10")} Tf 50 {y} Td ({escaped}) Tj ET\n");
                y -= heading ? 20 : 14;
            }
            y -= text.Length > 0 && !heading ? 4 : 0;
        }

        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{5 + 2 * i} 0 R"))}] /Count {pages.Count} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"
        };
        foreach (var (page, i) in pages.Select((page, i) => (page.ToString(), i)))
        {
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {6 + 2 * i} 0 R >>");
            objects.Add($"<< /Length {WinAnsi(page).Length} >>\nstream\n{page}endstream");
        }
        using var output = new MemoryStream();
        void Write(string text)
        {
            var bytes = WinAnsi(text);
            output.Write(bytes, 0, bytes.Length);
        }
        Write("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
        var offsets = new List<long>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(output.Position);
            Write($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = output.Position;
        Write($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            Write($"{offset:D10} 00000 n \n");
        Write($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return output.ToArray();
    }

    /// <summary>Windows-1252 bytes (what WinAnsiEncoding means); characters it lacks become '?'.</summary>
    private static byte[] WinAnsi(string text)
    {
        const string upper = "€\0‚ƒ„…†‡ˆ‰Š‹Œ\0Ž\0\0‘’“”•–—˜™š›œ\0žŸ";
        return text.Select(c => c < 0x80 || c is >= '\u00a0' and <= '\u00ff' ? (byte)c
            : upper.IndexOf(c) is >= 0 and var index && c != '\0' ? (byte)(0x80 + index) : (byte)'?').ToArray();
    }
}
