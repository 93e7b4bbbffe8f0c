// Plain stand-in for the tray icon program (the real one shows the Bridge's state in the notification area).
namespace LanlaRia.TrayStandIn;

static class Program
{
    // Stays running, sleeping, until the process is closed (killed).
    static void Main() => Thread.Sleep(Timeout.Infinite);
}
