using LanlaRia.HQPlayerBridge.Installer;

namespace LanlaRia.Tests;

public class SmokeTests
{
    [Fact]
    public void ColumnsSplitTheWidth()
    {
        var (left, right, gap) = DesktopWindowLayout.Columns(1000, 96, 0.5);
        Assert.Equal(1000, left + right + gap);
    }
}
