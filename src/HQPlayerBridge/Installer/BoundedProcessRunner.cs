/*
 * Runs external programs under a time budget and captures their standard output and standard
 * error. On timeout the process tree is killed and a result marked as timed out is returned, while
 * cancellation by the caller is rethrown. InstallerCommandRunner builds on this and turns a
 * timeout or a nonzero exit code into an exception with a German/English message.
 * WindowsServiceProbe runs "sc.exe query" and "sc.exe qc" at the same time and parses their text
 * into a snapshot of the run state and the auto-start setting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace LanlaRia.HQPlayerBridge.Installer;
internal static class BoundedProcessRunner
{
    internal static async Task<ProcessRunResult> RunAsync(string fileName, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(fileName);
        foreach (var item in arguments) start.ArgumentList.Add(item);
        return await RunAsync(start, timeout, cancellationToken).ConfigureAwait(false);
    }
    internal static async Task<ProcessRunResult> RunAsync(ProcessStartInfo startInfo, TimeSpan timeout, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = startInfo.RedirectStandardError = true;
        using var process = new Process { StartInfo = startInfo };
        // The caller's token and the timeout cancel the same linked token, so the catch below
        // checks the caller's token to tell them apart.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(timeout);
        process.Start();
        // Both streams are read from the moment of start, so a full pipe buffer cannot block the
        // child and stall WaitForExitAsync.
        var stdout = process.StandardOutput.ReadToEndAsync(budget.Token);
        var stderr = process.StandardError.ReadToEndAsync(budget.Token);
        try
        {
            await process.WaitForExitAsync(budget.Token).ConfigureAwait(false);
            // Output can still be draining after the process exits, so the readers are awaited
            // separately.
            await Task.WhenAll(stdout, stderr).WaitAsync(budget.Token).ConfigureAwait(false);
            return new ProcessRunResult(process.ExitCode, await stdout, await stderr, false);
        }
        catch (OperationCanceledException)
        {
            // Kill(true) ends the whole process tree. Errors are swallowed because the process may
            // exit between the check and the kill.
            try { if (!process.HasExited) process.Kill(true); } catch { }
            // The budget token is already cancelled, so cleanup waits on a fresh one-second token.
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            try { await process.WaitForExitAsync(cleanup.Token).ConfigureAwait(false); } catch { }
            try { await Task.WhenAll(stdout, stderr).WaitAsync(cleanup.Token).ConfigureAwait(false); } catch { }
            // Only a timeout reaches the return below. A stream whose read did not complete comes
            // back as an empty string.
            cancellationToken.ThrowIfCancellationRequested();
            return new ProcessRunResult(process.HasExited ? process.ExitCode : null,
                stdout.IsCompletedSuccessfully ? stdout.Result : "", stderr.IsCompletedSuccessfully ? stderr.Result : "", true);
        }
    }
}
internal static class InstallerCommandRunner
{
    internal static async Task<ProcessRunResult> RunAsync(ProcessStartInfo startInfo, bool ignoreExitCode, TimeSpan timeout, CancellationToken token = default)
    {
        var result = await BoundedProcessRunner.RunAsync(startInfo, timeout, token).ConfigureAwait(false);
        var file = Path.GetFileName(startInfo.FileName);
        // The verb is the first ArgumentList entry, or else the first space-separated token of
        // Arguments. For example, sc.exe with ["stop", "svc"] gives "stop".
        var verb = startInfo.ArgumentList.Count > 0 ? startInfo.ArgumentList[0] : startInfo.Arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        if (result.TimedOut)
            throw new TimeoutException($"Zeitlimit bei {file} {verb} ({timeout.TotalSeconds:0.#} s). / Command timed out.");
        if (!ignoreExitCode && result.ExitCode != 0)
            throw new InvalidOperationException($"{file} {verb}: Fehler / error {result.ExitCode}: {result.StandardError} {result.StandardOutput}".Trim());
        return result;
    }
}

/// <summary>
/// Error stays empty unless the probe threw or one of the sc.exe calls timed out.
/// </summary>
internal sealed record WindowsServiceSnapshot(WindowsServiceState State, bool? AutoStart, string Error = "");

internal static class WindowsServiceProbe
{
    internal static Task<WindowsServiceSnapshot> ReadAsync(string serviceName, CancellationToken token)
        => Task.Run(async () =>
        {
            try
            {
                var queryTask = BoundedProcessRunner.RunAsync("sc.exe", ["query", serviceName], TimeSpan.FromSeconds(3), token);
                var configTask = BoundedProcessRunner.RunAsync("sc.exe", ["qc", serviceName], TimeSpan.FromSeconds(3), token);
                await Task.WhenAll(queryTask, configTask).ConfigureAwait(false);
                return Parse(queryTask.Result, configTask.Result);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates. Other failures, such as sc.exe failing to start, become
                // an Unknown snapshot carrying the exception message.
                throw;
            }
            catch (Exception ex)
            {
                return new WindowsServiceSnapshot(WindowsServiceState.Unknown, null, ex.Message);
            }
        }, token);

    internal static WindowsServiceSnapshot Parse(ProcessRunResult query, ProcessRunResult config)
    {
        var text = query.StandardOutput + "\n" + query.StandardError;
        // The first match wins: 1060 means NotFound, then pending states, then RUNNING, then
        // STOPPED. A query that timed out is Unknown regardless of its partial text.
        var state = query.TimedOut ? WindowsServiceState.Unknown : text.Contains("1060", StringComparison.OrdinalIgnoreCase) ? WindowsServiceState.NotFound : text.Contains("STOP_PENDING", StringComparison.OrdinalIgnoreCase) ? WindowsServiceState.Stopping : text.Contains("START_PENDING", StringComparison.OrdinalIgnoreCase) ? WindowsServiceState.Starting : text.Contains("RUNNING", StringComparison.OrdinalIgnoreCase) ? WindowsServiceState.Running : text.Contains("STOPPED", StringComparison.OrdinalIgnoreCase) ? WindowsServiceState.Stopped : WindowsServiceState.Unknown;
        var configText = config.StandardOutput;
        // AUTO_START gives true, and DEMAND_START or DISABLED gives false. The value is null if qc
        // timed out, exited nonzero, or matched none of these.
        var auto = config.TimedOut || config.ExitCode != 0 ? null : configText.Contains("AUTO_START", StringComparison.OrdinalIgnoreCase) ? true as bool? : configText.Contains("DEMAND_START", StringComparison.OrdinalIgnoreCase) || configText.Contains("DISABLED", StringComparison.OrdinalIgnoreCase) ? false as bool? : null;
        return new(state, auto, query.TimedOut || config.TimedOut ? "service_probe_timeout" : "");
    }
}
