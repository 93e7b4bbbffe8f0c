namespace LanlaRia.HQPlayerBridge.Installer;

/// <summary>
/// Tells a user's change from one the form makes itself. Changes inside BeginApply are not writes; a
/// pending edit on a key keeps snapshots off that key and blocks a second write of it.
/// </summary>
internal sealed class ManagerUiUpdateGuard
{
    private readonly HashSet<string> edits = [];
    private int applyDepth;

    internal bool HasEdits => edits.Count > 0;

    internal bool CanWrite() => applyDepth == 0;

    internal bool CanWrite(string key) => applyDepth == 0 && !edits.Contains(key);

    internal bool CanApply(string key) => !edits.Contains(key);

    internal IDisposable BeginApply()
    {
        applyDepth++;
        return new Scope(() => applyDepth--);
    }

    internal IDisposable BeginEdit(string key)
    {
        edits.Add(key);
        return new Scope(() => edits.Remove(key));
    }

    /// <summary>Runs its action on the first Dispose only, so disposing twice is harmless.</summary>
    private sealed class Scope(Action end) : IDisposable
    {
        private Action? end = end;
        public void Dispose() => Interlocked.Exchange(ref end, null)?.Invoke();
    }
}

internal static class ManagerCheckboxState
{
    /// <summary>Leaves the unconfirmed (indeterminate) state and shows the confirmed value.</summary>
    internal static void ApplyConfirmed(CheckBox check, bool value)
    {
        check.ThreeState = false;
        check.CheckState = value ? CheckState.Checked : CheckState.Unchecked;
    }
}
