namespace LanlaRia.HQPlayerBridge.Installer;

/// <summary>
/// Runs one fetch at a time for a target and hands its result or failure to the form, on the thread
/// that requested it (the form's UI thread). A result whose request started before an Invalidate, or
/// that belongs to another target than the current server, is dropped.
/// </summary>
internal sealed class ManagerRefreshController<T> : IDisposable
{
    private readonly Func<string, CancellationToken, Task<T>> fetch;
    private readonly Action<string, T> result;
    private readonly Action<string, Exception> failure;
    private CancellationTokenSource lifetime = new();
    private int generation;
    private string? server;
    private (string Target, int Generation, Task Task)? pending;
    private bool disposed;

    internal ManagerRefreshController(
        Func<string, CancellationToken, Task<T>> fetch,
        Action<string, T> result,
        Action<string, Exception> failure)
    {
        this.fetch = fetch;
        this.result = result;
        this.failure = failure;
    }

    /// <summary>
    /// Joins a request for the same target that is still running; otherwise starts a new one.
    /// </summary>
    internal Task RequestAsync(string target)
    {
        if (disposed) return Task.CompletedTask;
        if (pending is { } running && running.Generation == generation &&
            running.Target.Equals(target, StringComparison.OrdinalIgnoreCase) && !running.Task.IsCompleted)
            return running.Task;
        var task = RunAsync(target, generation, lifetime.Token);
        pending = (target, generation, task);
        return task;
    }

    private async Task RunAsync(string target, int started, CancellationToken token)
    {
        T value;
        try
        {
            value = await fetch(target, token);
        }
        catch (Exception error)
        {
            if (Current(target, started)) failure(target, error);
            return;
        }
        if (Current(target, started)) result(target, value);
    }

    private bool Current(string target, int started) =>
        !disposed && started == generation &&
        (server is null || server.Equals(target, StringComparison.OrdinalIgnoreCase));

    /// <summary>Drops every request already started and cancels its fetch.</summary>
    internal void Invalidate()
    {
        if (disposed) return;
        generation++;
        lifetime.Cancel();
        lifetime = new CancellationTokenSource();
    }

    internal void ChangeServer(string target)
    {
        server = target.Trim();
        Invalidate();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        lifetime.Cancel();
    }
}
