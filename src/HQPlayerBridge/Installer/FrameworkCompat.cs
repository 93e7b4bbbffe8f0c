#if NETFRAMEWORK
#if MONO
global using static LanlaRia.HQPlayerBridge.Installer.MonoDpi;
#endif

namespace LanlaRia.HQPlayerBridge.Installer;

/// <summary>
/// Newer .NET members the files call, supplied for net48 without touching their callers.
/// </summary>
internal static class FrameworkCompat
{
    extension(double)
    {
        internal static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension<T>(Task<T> task)
    {
        internal bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(IntPtr)
    {
        public static bool operator ==(IntPtr left, int right) => left == (IntPtr)right;
        public static bool operator !=(IntPtr left, int right) => left != (IntPtr)right;
    }
}

#if MONO
/// <summary>
/// Mono's Windows Forms has no per-monitor DPI: one value, the screen's, holds for every control.
/// </summary>
internal static class MonoDpi
{
    private static readonly Lazy<int> ScreenDpi = new(() =>
    {
        try
        {
            using var graphics = Graphics.FromHwnd(IntPtr.Zero);
            return Math.Max(96, (int)Math.Round(graphics.DpiX));
        }
        catch { return 96; }
    });

    internal static int DeviceDpi => ScreenDpi.Value;

    extension(Control control)
    {
        internal int DeviceDpi => ScreenDpi.Value;
    }

    extension(SystemInformation)
    {
        internal static int GetVerticalScrollBarWidthForDpi(int dpi) =>
            SystemInformation.VerticalScrollBarWidth * dpi / ScreenDpi.Value;
    }
}

/// <summary>
/// Process.Start for MainForm: Mono's shell execute runs programs but does not open documents, so a
/// document goes to xdg-open, the desktop's opener.
/// </summary>
internal static class MonoShell
{
    internal static System.Diagnostics.Process? Start(System.Diagnostics.ProcessStartInfo info)
    {
        if (info.UseShellExecute && !info.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            var open = new System.Diagnostics.ProcessStartInfo("xdg-open") { UseShellExecute = false };
            open.ArgumentList.Add(info.FileName);
            info = open;
        }
        return System.Diagnostics.Process.Start(info);
    }

    internal static System.Diagnostics.Process GetCurrentProcess() => System.Diagnostics.Process.GetCurrentProcess();
}
#endif
#endif
