using System.Diagnostics;
using System.Reflection;

namespace LanlaRia.HQPlayerBridge.Installer;

/// <summary>
/// Verifies that a built Setup contains its complete ordered payload and stages
/// repair executables without overwriting files by which they were started.
/// </summary>
internal static class SetupDeployment
{
    /// <summary>
    /// Names of the embedded resources a complete Setup must contain; matching is ordinal and
    /// case-sensitive.
    /// </summary>
    internal static readonly string[] PayloadNames =
    [
        "LanlaRia.Bridge.exe",
        "LanlaRia.Tray.exe",
        "LanlaRia.Manager.exe"
    ];

    /// <summary>
    /// Fails with a bilingual message if any payload resource is missing.
    /// </summary>
    internal static void RequirePayloads(Assembly assembly)
    {
        var resources = assembly.GetManifestResourceNames();
        if (PayloadNames.Any(name => !resources.Contains(name, StringComparer.Ordinal)))
        {
            throw new InvalidOperationException(
                "Dieses Programm enthält keine vollständigen Installationsdateien. "
                + "Bitte das passende Bridge-Setup verwenden. / This program has no "
                + "complete installation payload. Please use the matching Bridge Setup.");
        }
    }

    /// <summary>
    /// Checks the retained Setup's version and copies it to
    /// <paramref name="temporaryDirectory" />, so repair runs from a copy that
    /// overwriting the installed executables cannot affect.
    /// </summary>
    internal static string PrepareRepair(string installedSetup, string expectedVersion, string temporaryDirectory)
    {
        // Checks the version before copying, so a mismatched Setup is never staged.
        RequireMatchingVersion(installedSetup, expectedVersion);
        return CopyToTemporary(installedSetup, temporaryDirectory, "Repair");
    }

    internal static void RequireMatchingVersion(string installedSetup, string expectedVersion)
    {
        if (!File.Exists(installedSetup))
        {
            throw new FileNotFoundException(
                $"Das gespeicherte Setup fehlt. Bitte Bridge-Setup {expectedVersion} erneut herunterladen und "
                + $"ausführen. / The retained Setup is missing. Download and run Bridge Setup {expectedVersion} "
                + "again.", installedSetup);
        }
        // Compares ProductVersion exactly; a null version never matches.
        var actualVersion = FileVersionInfo.GetVersionInfo(installedSetup).ProductVersion;
        if (!string.Equals(actualVersion, expectedVersion, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Das gespeicherte Setup ({actualVersion ?? "?"}) passt nicht zu Manager "
                + $"{expectedVersion}. Bitte das passende Setup erneut ausführen. / The retained Setup does not "
                + "match this Manager; run the matching Setup again.");
        }
    }

    /// <summary>
    /// Waits for the Manager that requested elevated repair. Verifying the PID and
    /// start time prevents Windows PID reuse from blocking repair indefinitely.
    /// </summary>
    internal static async Task WaitForManagerExitAsync(
        int processId, long expectedStartTicks, TimeSpan timeout,
        CancellationToken token = default)
    {
        // A missing id, or this process's own id, would wait on the wrong process.
        if (processId <= 0 || processId == Environment.ProcessId)
            throw new InvalidOperationException(
                "Ungültiger Manager-Prozess für die Reparatur. / Invalid Manager "
                + "process for repair.");
        Process process;
        // GetProcessById throws ArgumentException when no such process is running; then the
        // Manager is already gone.
        try { process = Process.GetProcessById(processId); }
        catch (ArgumentException) { return; }
        using (process)
        {
            if (process.HasExited) return;
            try
            {
                // A different start time means the id now belongs to another process, so there is
                // nothing to wait for.
#if MONO
                // Mono derives StartTime from the uptime clock, so two reads differ by milliseconds.
                if (Math.Abs(process.StartTime.ToUniversalTime().Ticks - expectedStartTicks) > TimeSpan.TicksPerSecond) return;
#else
                if (process.StartTime.ToUniversalTime().Ticks != expectedStartTicks) return;
#endif
            }
            catch (Exception e) when ((e is InvalidOperationException || e is System.ComponentModel.Win32Exception)
                && process.HasExited)
            { return; }
            // Waits only after id and start time both match the requesting Manager.
            await WaitForProcessExitAsync(process, timeout, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Waits for the process to exit within <paramref name="timeout" />.
    /// Cancellation of <paramref name="token" /> remains observed independently.
    /// </summary>
    internal static async Task WaitForProcessExitAsync(Process process,
        TimeSpan timeout, CancellationToken token = default)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source ends on either the caller's token or the timeout.
        budget.CancelAfter(timeout);
        // The filter turns only the timeout into TimeoutException; a cancellation by the caller
        // still propagates as cancellation.
        try { await process.WaitForExitAsync(budget.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException(
                "Der Bridge Manager wurde nicht rechtzeitig geschlossen. Bitte alle "
                + "Manager-Fenster schließen und die Reparatur erneut starten. / The "
                + "Bridge Manager did not close in time. Close all Manager windows "
                + "and retry repair.");
        }
    }

    /// <summary>
    /// Confirms that the installed Manager executable is neither open nor locked,
    /// so repair can replace it.
    /// </summary>
    internal static void RequireManagerReplaceable(string managerExecutable)
    {
        // A missing executable counts as replaceable.
        if (!File.Exists(managerExecutable)) return;
        try
        {
            // Opening for exclusive read/write fails while any other handle is open, so this tests
            // for locks without changing the file.
            using var _ = new FileStream(managerExecutable, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException e)
        {
            throw new IOException(
                "Der installierte Manager ist noch geöffnet oder gesperrt. Bitte alle "
                + "Manager-Fenster schließen und die Reparatur erneut starten. / The "
                + "installed Manager is still open or locked. Close all Manager "
                + "windows and retry repair.", e);
        }
    }

    internal static string CopyToTemporary(string source, string temporaryDirectory, string operation)
    {
        // CreateDirectory does nothing if the directory already exists.
        Directory.CreateDirectory(temporaryDirectory);
        // A fresh GUID gives each copy a unique name, so overwrite false does not hit an earlier
        // copy.
        var target = Path.Combine(
            temporaryDirectory, $"LanlaRia-HQPlayer-Bridge-{operation}-{Guid.NewGuid():N}.exe");
        File.Copy(source, target, overwrite: false);
        return target;
    }

    /// <summary>
    /// Compares full paths case-insensitively, with trailing separators removed, so "C:\App\"
    /// equals "C:\app".
    /// </summary>
    internal static bool IsInstalledExecutable(string executable, string installDirectory)
    {
        return string.Equals(
            Path.GetDirectoryName(Path.GetFullPath(executable))?.TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// ExitCode is nullable because a run can end without an exit code, such as after a timeout.
/// </summary>
internal sealed record ProcessRunResult(
    int? ExitCode, string StandardOutput, string StandardError, bool TimedOut);
