/*
 * Flows children left to right and wraps them. On every layout pass it caps each child's maximum
 * width at the usable client width less its margin, without stretching the child, so a wide
 * control cannot overflow the row.
 */
namespace LanlaRia.HQPlayerBridge.Installer;

/// <summary>A wrapping row that expands when localized controls need a second line.</summary>
internal sealed class ResponsiveWrapRow : FlowLayoutPanel
{
    private bool arranging;

    internal ResponsiveWrapRow()
    {
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FlowDirection = FlowDirection.LeftToRight;
        WrapContents = true;
        Margin = new Padding(0, 2, 0, 4);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        if (arranging) return;
        arranging = true;
        try
        {
            int available = Math.Max(1, ClientSize.Width - Padding.Horizontal);
            foreach (Control child in Controls)
                ResponsiveControlWidth.Set(child, available, false);
            base.OnLayout(e);
        }
        finally { arranging = false; }
    }
}
