using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanlaRia.Tests;

/// <summary>Runs window code on a thread of its own and pumps its messages, as the program does.</summary>
internal static class Ui
{
    // Mono's Windows Forms posts every await continuation to the first thread that made a control, so
    // all window code of the tests runs on this one thread.
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = [];

    static Ui()
    {
        var thread = new Thread(() => { foreach (var action in Work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    internal static void Run(Action action)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { action(); }
            catch (Exception error) { failure = error; }
            finally { done.Set(); }
        });
        done.Wait();
        if (failure is not null) throw new Xunit.Sdk.XunitException(failure.ToString());
    }

    /// <summary>Pumps messages until the condition holds; false when it did not within the time.</summary>
    internal static bool Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    /// <summary>
    /// Acts once on the first open window that matches, even while a modal dialog runs its own loop.
    /// </summary>
    internal static void Answer(Func<Form, bool> match, Action<Form> act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
            if (form is null) return;
            timer.Dispose();
            act(form);
        };
        timer.Start();
    }

    /// <summary>Clicks the button with this text in the first open window that has one.</summary>
    internal static void Click(string text) => Answer(
        form => Controls(form).Any(control => control is Button && control.Text == text),
        form => Controls(form).OfType<Button>().First(button => button.Text == text).PerformClick());

    internal static IEnumerable<Control> Controls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => Controls(child).Prepend(child));

    internal static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    internal static object? Call(object owner, string name, params object[] arguments) =>
        owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(owner, arguments);
}
