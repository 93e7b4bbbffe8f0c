/*
 * A scrolling panel that lays out a header (logo, title, version and the two controls de and en)
 * and five group-box sections from measured text sizes and rectangles returned by
 * CompactManagerGeometry. The constructor and AddSection build the surface with layout suspended,
 * CompleteBuild enables it, and MeasureInitialContentHeight must run once before OnLayout does its
 * own arranging instead of deferring to the base Panel. After that, text or font changes, section
 * changes and InvalidateMetrics mark parts dirty and call PerformLayout, unless a BatchUpdate
 * scope is open. OnLayout then remeasures only dirty parts and applies the rectangles at the
 * current scroll offset. TextSize caches measurements per control so repeated layouts avoid
 * calling TextRenderer again.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace LanlaRia.HQPlayerBridge.Installer;

/// <summary>
/// Owns only the five authoritative root sections of the compact manager.
/// </summary>
internal sealed class CompactManagerSurface : Panel
{
    /// <summary>
    /// Container for the five header controls; their bounds are set only by MeasureHeader.
    /// </summary>
    private readonly Panel header;
    private readonly Control logo, title, version, de, en;
    private readonly List<CompactManagerSection> sections = [];
    /// <summary>
    /// Per-control text measurement cache, emptied by InvalidateMetrics and refreshed by TextSize
    /// when text, font or DPI differ.
    /// </summary>
    private readonly Dictionary<Control, TextMetric> metrics = [];
    /// <summary>
    /// Set by CompleteBuild; until then RequestLayout does nothing and OnLayout defers to the base
    /// Panel.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Reentrancy guard, since Place and AutoScrollMinSize changes inside OnLayout can raise layout
    /// again.
    /// </summary>
    private bool arranging;
    private bool initialMeasurementComplete;
    private bool headerDirty = true;
    /// <summary>
    /// Nesting depth of open BatchUpdate scopes; layout is suppressed while it is above zero.
    /// </summary>
    private int updateDepth;
    private int headerHeight;
    /// <summary>
    /// Width and DPI that the current header and section sizes were measured for; -1 means not
    /// measured, and any mismatch makes OnLayout remeasure everything.
    /// </summary>
    private int measuredWidth = -1, measuredDpi = -1;
    /// <summary>
    /// Viewport from the last layout; while it and the DPI stay the same, OnLayout reuses
    /// measuredWidth as its first candidate.
    /// </summary>
    private Size measuredViewport;
    /// <summary>
    /// Running count of TextRenderer calls, subtracted before and after a layout to report how many
    /// it cost.
    /// </summary>
    private int textMeasurements;
    /// <summary>
    /// Rectangles from the last arrangement, null until MeasureInitialContentHeight or OnLayout
    /// first arranges.
    /// </summary>
    private ManagerFrame frame;

    internal int ContentHeight => frame?.ContentHeight ?? 0;

    /// <summary>
    /// Derives first vertical content directly from retained section sizes. The
    /// ordinary OnLayout path still remains the scrolling/applying mechanism and
    /// revalidates the result, including scrollbar width, to a fixpoint.
    /// </summary>
    internal int MeasureInitialContentHeight(int width)
    {
        var watch = Stopwatch.GetTimestamp();
        int textBefore = textMeasurements;
        var columns = CompactManagerGeometry.ColumnWidths(width, DeviceDpi);
        // Here the header inset comes from the column margin, whereas OnLayout uses S(20) per
        // side.
        int projectedHeaderHeight = MeasureHeader(Math.Max(1, width - 2 * columns.Margin));
        for (int i = 0; i < sections.Count; i++)
            sections[i].Measure(i < 2 ? columns.Left : columns.Right);
        var measured = CompactManagerGeometry.Arrange(
            width, DeviceDpi, projectedHeaderHeight,
            sections[0].Height, sections[1].Height, sections[2].Height,
            sections[3].Height, sections[4].Height);
        frame = measured;
        headerHeight = projectedHeaderHeight;
        headerDirty = false;
        // Recording width and DPI lets a later OnLayout at the same candidate width skip marking
        // every part dirty.
        measuredWidth = width;
        measuredDpi = DeviceDpi;
        initialMeasurementComplete = true;
        Program.StartupTiming?.RecordLayout(
            Stopwatch.GetElapsedTime(watch).TotalMilliseconds,
            sections.Count,
            textMeasurements - textBefore,
            DeviceDpi,
            measured.Wide,
            measured.ContentHeight);
        return measured.ContentHeight;
    }

    internal CompactManagerSurface(
        Panel header, Control logo, Control title, Control version,
        Control de, Control en)
    {
        this.header = header;
        this.logo = logo;
        this.title = title;
        this.version = version;
        this.de = de;
        this.en = en;
        // Double buffering, with all painting done in WM_PAINT, reduces flicker while sections are
        // repositioned.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        AutoScroll = true;
        Margin = Padding.Empty;
        // Header layout stays suspended until CompleteBuild resumes it.
        header.SuspendLayout();
        Controls.Add(header);
        // Prepare turns off auto-sizing, docking and margins so only MeasureHeader positions these
        // controls; text or font changes mark the header for remeasurement.
        foreach (var control in new[] { logo, title, version, de, en })
        {
            Prepare(control);
            header.Controls.Add(control);
            control.TextChanged += HeaderChanged;
            control.FontChanged += HeaderChanged;
        }
        header.Paint += (_, _) => Program.StartupTiming?.Mark("first-header-paint", true);
    }

    /// <summary>
    /// Call order fixes the rectangle each group gets (0 Status, 1 Administration, 2 Inspector, 3
    /// Legal, 4 Actions), and OnLayout arranges only when exactly five exist.
    /// </summary>
    internal CompactManagerSection AddSection(GroupBox group, Font contentFont)
    {
        group.AutoSize = false;
        group.Margin = Padding.Empty;
        group.Padding = Padding.Empty;
        group.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        // Group layout stays suspended until CompleteBuild.
        group.SuspendLayout();
        Controls.Add(group);
        var section = new CompactManagerSection(this, group, contentFont);
        sections.Add(section);
        group.FontChanged += (_, _) => Changed(section);
        return section;
    }

    internal void CompleteBuild()
    {
        // ready is set before resuming, and ResumeLayout(false) resumes without forcing an
        // immediate layout.
        ready = true;
        header.ResumeLayout(false);
        foreach (var section in sections) section.Group.ResumeLayout(false);
    }

    internal IDisposable BatchUpdate()
    {
        // Only the outermost scope suspends layout: with two nested scopes depth goes 1, 2, and
        // only the dispose that returns it to 0 resumes and requests layout.
        if (updateDepth++ == 0)
        {
            SuspendLayout();
            header.SuspendLayout();
            foreach (var section in sections) section.Group.SuspendLayout();
        }
        return new UpdateScope(this);
    }

    private void EndUpdate()
    {
        if (--updateDepth != 0) return;
        header.ResumeLayout(false);
        foreach (var section in sections) section.Group.ResumeLayout(false);
        ResumeLayout(false);
        // Changes made during the batch were not laid out because RequestLayout skipped them, so
        // one layout is requested now.
        RequestLayout();
    }

    internal void InvalidateMetrics()
    {
        metrics.Clear();
        headerDirty = true;
        // measuredDpi -1 makes OnLayout ignore the saved viewport and remeasure at the full
        // viewport width.
        measuredDpi = -1;
        foreach (var section in sections) section.Dirty = true;
        RequestLayout();
    }

    internal void Changed(CompactManagerSection section)
    {
        section.Dirty = true;
        RequestLayout();
    }

    private void HeaderChanged(object sender, EventArgs e)
    {
        headerDirty = true;
        RequestLayout();
    }

    private void RequestLayout()
    {
        // Skipped before CompleteBuild, inside a batch (EndUpdate catches up), during OnLayout
        // itself, or after disposal.
        if (ready && updateDepth == 0 && !arranging && !IsDisposed) PerformLayout();
    }

    internal static void Prepare(Control control)
    {
        control.AutoSize = false;
        control.Dock = DockStyle.None;
        control.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        control.Margin = Padding.Empty;
        control.MinimumSize = control.MaximumSize = Size.Empty;
        if (control is Label label)
        {
            // Mnemonics off keeps '&' as literal text, matching NoPrefix in TextSize.
            label.UseMnemonic = false;
            label.AutoEllipsis = false;
        }
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        // Nested layout requests raised while placing controls or during a batch are dropped.
        if (arranging || updateDepth > 0) return;
        if (!ready || !initialMeasurementComplete || sections.Count != 5)
        {
            base.OnLayout(levent);
            return;
        }

        arranging = true;
        var total = Stopwatch.GetTimestamp();
        int measurements = 0, textBefore = textMeasurements;
        bool changed = false;
        try
        {
            // Candidate width 1 prevents an existing vertical scrollbar from
            // becoming an input. Arrange twice: once to decide scrollbar
            // visibility, then with that stable candidate width.
            int scrollbarWidth = SystemInformation.GetVerticalScrollBarWidthForDpi(DeviceDpi);
            // The scrollbar width is added back when it is shown, so viewportWidth does not depend
            // on whether a scrollbar is currently visible.
            int viewportWidth = ClientSize.Width + (VerticalScroll.Visible ? scrollbarWidth : 0);
            var viewport = new Size(viewportWidth, ClientSize.Height);
            int candidate = Math.Max(1,
                measuredViewport == viewport && measuredDpi == DeviceDpi
                    ? measuredWidth
                    : viewportWidth);
            for (int pass = 0; pass < 2; pass++)
            {
                // Any width or DPI change invalidates every cached height, since all of them
                // depend on it.
                if (measuredWidth != candidate || measuredDpi != DeviceDpi)
                {
                    headerDirty = true;
                    foreach (var item in sections) item.Dirty = true;
                }
                if (headerDirty)
                {
                    // The header is measured at the candidate width minus S(20) on each side.
                    headerHeight = MeasureHeader(Math.Max(1, candidate - 2 * S(20)));
                    headerDirty = false;
                    changed = true;
                }

                var columns = CompactManagerGeometry.ColumnWidths(candidate, DeviceDpi);
                for (int i = 0; i < sections.Count; i++)
                {
                    var item = sections[i];
                    if (!item.Dirty) continue;
                    item.Measure(i < 2 ? columns.Left : columns.Right);
                    measurements++;
                    changed = true;
                }
                measuredWidth = candidate;
                measuredDpi = DeviceDpi;
                // Rearranging is skipped when nothing was remeasured and a frame already exists.
                if (changed || frame == null)
                    frame = CompactManagerGeometry.Arrange(
                        candidate, DeviceDpi, headerHeight,
                        sections[0].Height, sections[1].Height, sections[2].Height,
                        sections[3].Height, sections[4].Height);
                if (pass == 0)
                {
                    // Example: viewportWidth 800, scrollbar 17, content 1200 against client height
                    // 600 gives 783 and a second pass; if content fits, 800 equals measuredWidth
                    // and the loop ends after one pass.
                    candidate = Math.Max(1, viewportWidth - (frame.ContentHeight > ClientSize.Height ? scrollbarWidth : 0));
                    if (candidate == measuredWidth) break;
                }
            }
            measuredViewport = viewport;
            if (frame == null) return;

            // Width 0 asks for vertical scrolling only; the height covers the arranged content.
            var minimum = new Size(0, frame.ContentHeight);
            if (AutoScrollMinSize != minimum)
                AutoScrollMinSize = minimum;
            // AutoScrollPosition is negative when scrolled down, so offsetting by it moves the
            // rectangles up into view coordinates.
            var position = AutoScrollPosition;
            Place(header, Offset(frame.Header, position));
            var rectangles = new[] { frame.Status, frame.Administration, frame.Inspector, frame.Legal, frame.Actions };
            for (int i = 0; i < sections.Count; i++)
                Place(sections[i].Group, Offset(rectangles[i], position));
            // WinForms applies scroll offsets while the platform Panel layout
            // runs. Do not overwrite that pass with a second absolute placement;
            // correct it afterwards only if the viewport position changed.
            base.OnLayout(levent);
            if (AutoScrollPosition != position)
            {
                position = AutoScrollPosition;
                Place(header, Offset(frame.Header, position));
                for (int i = 0; i < sections.Count; i++)
                    Place(sections[i].Group, Offset(rectangles[i], position));
            }
        }
        finally
        {
            // Cleared in finally so an exception cannot leave later layouts blocked; timing is
            // recorded only when something was remeasured or rearranged.
            arranging = false;
            if (changed)
            {
                Program.StartupTiming?.RecordLayout(
                    Stopwatch.GetElapsedTime(total).TotalMilliseconds,
                    measurements,
                    textMeasurements - textBefore,
                    DeviceDpi,
                    frame?.Wide ?? false,
                    frame?.ContentHeight ?? 0);
            }
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Program.StartupTiming?.Mark("first-manager-surface-paint", true);
    }

    /// <summary>
    /// Returns the header height for the given width and positions the header controls as it goes.
    /// Unscaled: controls column max(47, 72*2+6)+12 = 162; at width 1000, content 976 is not under
    /// 720, so text is 976-324 = 652 wide, centered at x 174.
    /// </summary>
    private int MeasureHeader(int width)
    {
        int spacing = S(12), gap = S(6), logoWidth = S(47);
        int languageWidth = S(72), languageHeight = S(36);
        int languageButtonsWidth = languageWidth * 2 + gap;
        int controlColumn = Math.Max(logoWidth, languageButtonsWidth) + spacing;
        int contentWidth = Math.Max(1, width - 2 * spacing);
        // Below 720 the logo, text and language controls stack vertically instead of sharing one
        // row.
        bool stacked = contentWidth < S(720);
        int textWidth = Math.Max(1, stacked ? contentWidth : contentWidth - 2 * controlColumn);
        int titleHeight = Math.Max(S(30), TextSize(title, textWidth).Height);
        int versionHeight = Math.Max(S(18), TextSize(version, textWidth).Height);
        int textHeight = titleHeight + S(3) + versionHeight;
        int headerHeight = stacked
            ? S(16) + logoWidth + S(8) + textHeight
            : S(16) + Math.Max(logoWidth, textHeight);
        int logoY = stacked ? S(8) : (headerHeight - logoWidth) / 2;
        Place(logo, new Rectangle(spacing, logoY, logoWidth, logoWidth));
        // de sits left of en at the right edge, and en copies de.Top so both share one row.
        Place(de, new Rectangle(width - spacing - languageButtonsWidth, stacked ? S(12) : (headerHeight - languageHeight) / 2, languageWidth, languageHeight));
        Place(en, new Rectangle(width - spacing - languageWidth, de.Top, languageWidth, languageHeight));
        int textX = stacked ? spacing : (width - textWidth) / 2;
        int textY = stacked ? S(8) + logoWidth + S(8) : (headerHeight - textHeight) / 2;
        Place(title, new Rectangle(textX, textY, textWidth, titleHeight));
        Place(version, new Rectangle(textX, textY + titleHeight + S(3), textWidth, versionHeight));
        return headerHeight;
    }

    /// <summary>
    /// Natural size is measured without limits, single-line unless the text has line breaks; empty
    /// text is measured as a space so it still gets one line of height.
    /// </summary>
    internal Size TextSize(Control control, int width = int.MaxValue)
    {
        if (!metrics.TryGetValue(control, out var metric) ||
            metric.Text != control.Text || metric.Font != control.Font || metric.Dpi != DeviceDpi)
        {
            var natural = TextRenderer.MeasureText(
                string.IsNullOrEmpty(control.Text) ? " " : control.Text,
                control.Font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | (control.Text.Contains('\n') || control.Text.Contains('\r')
                    ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine));
            metric = new TextMetric(control.Text, control.Font, DeviceDpi, natural);
            metrics[control] = metric;
            textMeasurements++;
        }
        // Wrapping is measured only when the width is narrower than the natural width, and one
        // wrapped result per control is kept until the width changes.
        if (width >= metric.Natural.Width) return metric.Natural;
        width = Math.Max(1, width);
        if (metric.WrappedWidth != width)
        {
            metric.Wrapped = TextRenderer.MeasureText(
                string.IsNullOrEmpty(control.Text) ? " " : control.Text,
                control.Font, new Size(width, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            metric.WrappedWidth = width;
            textMeasurements++;
        }
        return metric.Wrapped;
    }

    /// <summary>
    /// CheckBox and Button reserve S(24) beside the text. Example: a Button with natural text width
    /// 100 and 80 available gets width min(80, max(68, 124)) = 80, wraps its text at 56, and height
    /// max(S(36), wrapped height + S(10)).
    /// </summary>
    internal Size ControlSize(Control control, int availableWidth)
    {
        int inset = control is CheckBox or Button ? S(24) : 0;
        var full = TextSize(control);
        int width = Math.Min(availableWidth,
            Math.Max(control is Button ? S(68) : 1, full.Width + inset));
        int textWidth = Math.Max(1, width - inset);
        int textHeight = TextSize(control, textWidth).Height;
        if (control is RoundedButton rounded) rounded.WrapText = textWidth < full.Width;
        int minimum = S(control is Button ? 36 : 24);
        int verticalPadding = S(control is Button ? 10 : 2);
        return new Size(Math.Max(1, width), Math.Max(minimum, textHeight + verticalPadding));
    }
    internal int S(int logical) => DesktopWindowLayout.Scale(logical, DeviceDpi);
    internal static void Place(Control control, Rectangle bounds)
    {
        // Bounds are assigned only when they differ, so unchanged controls are left alone.
        if (control.Bounds != bounds) control.Bounds = bounds;
    }
    private static Rectangle Offset(Rectangle bounds, Point offset)
    {
        // Rectangle is a struct, so this offsets the copy passed in.
        bounds.Offset(offset);
        return bounds;
    }

    private sealed class UpdateScope : IDisposable
    {
        private CompactManagerSurface surface;
        public UpdateScope(CompactManagerSurface owner) => surface = owner;
        /// <summary>
        /// Exchanging to null makes a repeated Dispose a no-op, so each scope decreases updateDepth
        /// once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref surface, null)?.EndUpdate();
    }

    /// <summary>
    /// Cache entry valid only for the text, font and DPI it was measured with; WrappedWidth -1
    /// means no wrapped size yet.
    /// </summary>
    private sealed class TextMetric(string text, Font font, int dpi, Size natural)
    {
        internal readonly string Text = text;
        internal readonly Font Font = font;
        internal readonly int Dpi = dpi;
        internal readonly Size Natural = natural;
        internal int WrappedWidth = -1;
        internal Size Wrapped;
    }
}
