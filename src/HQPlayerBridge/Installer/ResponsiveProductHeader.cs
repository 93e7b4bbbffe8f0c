/*
 * Arranges a logo, a title and a language selector in three columns. When the usable width is
 * below 720 scaled to the DPI, the title moves to a second row that spans all three columns. The
 * grid is rebuilt only when that choice flips, while column widths are recomputed on every pass
 * from each side control's preferred width plus its margin. A flag makes the layout requested by
 * these width changes return immediately.
 */
namespace LanlaRia.HQPlayerBridge.Installer;

/// <summary>Logo, title and language selector that collapse under width pressure.</summary>
internal sealed class ResponsiveProductHeader : TableLayoutPanel
{
    private readonly Control? logo;
    private readonly Control? text;
    private readonly Control? languages;
    private bool? compact;
    private bool arranging;

    internal ResponsiveProductHeader(Control logo, Control text, Control languages)
    {
        this.logo = logo;
        this.text = text;
        this.languages = languages;
        SuspendLayout();
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        ColumnCount = 3;
        ColumnStyles.Add(new ColumnStyle(SizeType.Absolute));
        ColumnStyles.Add(new ColumnStyle(SizeType.Absolute));
        ColumnStyles.Add(new ColumnStyle(SizeType.Absolute));
        Padding = new Padding(12, 8, 12, 8);
        Margin = new Padding(0, 0, 0, 12);
        Controls.Add(logo, 0, 0);
        Controls.Add(text, 1, 0);
        Controls.Add(languages, 2, 0);
        ResumeLayout(false);
    }

    protected override void OnLayout(LayoutEventArgs? e)
    {
        if (arranging) return;
        // Without all three controls, or once fewer than three children remain, the base table
        // layout runs unchanged.
        if (logo == null || text == null || languages == null || Controls.Count < 3)
        {
            base.OnLayout(e);
            return;
        }
        arranging = true;
        try
        {
            int available = Math.Max(3, ClientSize.Width - Padding.Horizontal);
            bool stack = available < DesktopWindowLayout.Scale(720, DeviceDpi);
            if (compact != stack)
            {
                compact = stack;
                RowStyles.Clear();
                if (stack)
                {
                    RowCount = 2;
                    SetCellPosition(text, new TableLayoutPanelCellPosition(0, 1));
                    SetColumnSpan(text, 3);
                }
                else
                {
                    // The span drops to 1 before the title moves back to column 1, so the title
                    // never spans past the three columns.
                    SetColumnSpan(text, 1);
                    SetCellPosition(text, new TableLayoutPanelCellPosition(1, 0));
                    RowCount = 1;
                }
                RowStyles.Add(new RowStyle(SizeType.AutoSize));
                if (stack) RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            // In the wide layout both side columns get the same lane width, the
            // larger of the logo's and the selector's needs. The remaining width
            // goes to the title, so its centre is the window centre.
            int logoNeed = logo.GetPreferredSize(Size.Empty).Width + logo.Margin.Horizontal;
            int languagesNeed = languages.GetPreferredSize(Size.Empty).Width + languages.Margin.Horizontal;
            // With 900 available, a logo need of 120 and a selector need of 200, the lane is 200,
            // so both side columns are 200 and the title column is 500; the lane never exceeds a
            // third of the width.
            int lane = Math.Min(available / 3, Math.Max(logoNeed, languagesNeed));
            // In the compact layout, the logo takes its need up to half the width, the selector
            // takes its need up to what remains, and the middle column gets the rest, while the
            // title, on its own row, gets the full width.
            int logoWidth = stack ? Math.Min(logoNeed, available / 2) : lane;
            int languagesWidth = stack ? Math.Min(languagesNeed, available - logoWidth) : lane;
            ColumnStyles[0].Width = logoWidth;
            ColumnStyles[2].Width = languagesWidth;
            ColumnStyles[1].Width = available - logoWidth - languagesWidth;
            ResponsiveControlWidth.Set(text, stack ? available : available - 2 * lane, true);
            logo.Anchor = AnchorStyles.Left;
            languages.Anchor = AnchorStyles.Right;
            base.OnLayout(e);
        }
        finally { arranging = false; }
    }
}
