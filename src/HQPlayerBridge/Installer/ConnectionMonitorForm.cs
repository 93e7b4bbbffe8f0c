namespace LanlaRia.HQPlayerBridge.Installer;

/// <summary>
/// Borderless window with its own title bar, border painting and edge hit testing. It polls the
/// connection inspector every two seconds.
/// </summary>
internal sealed class ConnectionMonitorForm : Form
{
    private static readonly Color Bg          = Color.FromArgb(8, 8, 8);
    private static readonly Color PanelBg     = Color.FromArgb(15, 15, 15);
    private static readonly Color Border      = Color.FromArgb(66, 56, 30);
    private static readonly Color Gold        = Color.FromArgb(214, 174, 78);
    private static readonly Color TextMain    = Color.FromArgb(240, 240, 240);
    private static readonly Color Green       = Color.FromArgb(112, 190, 118);
    private static readonly Color Red         = Color.FromArgb(220, 120, 120);

    private readonly string serverIp;
    private readonly UiLanguage language;
    private bool initialWindowBoundsApplied;

    private readonly Label summary = new()
    {
        AutoSize = true,
        ForeColor = Green,
        BackColor = PanelBg,
        Margin = new(10)
    };

    private readonly RichTextBox details = new()
    {
        ReadOnly = true,
        WordWrap = false,
        DetectUrls = false,
        ScrollBars = RichTextBoxScrollBars.Both,
        Dock = DockStyle.Fill,
        BackColor = Color.FromArgb(18, 18, 18),
        ForeColor = TextMain,
        BorderStyle = BorderStyle.FixedSingle,
        Font = new("Consolas", 10f)
    };

    private readonly System.Windows.Forms.Timer timer = new()
    {
        Interval = 2000
    };

    internal ConnectionMonitorForm(string serverIp, UiLanguage language)
    {
        this.serverIp = serverIp;
        this.language = language;

        Text = "LanlaRia Connection Monitor";
        Width = 900;
        Height = 540;
        MinimumSize = new(640, 380);
        AutoScaleDimensions = new(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterParent;
        // With no system frame, the title bar, the painted border and the WndProc hit test
        // together give the window move, resize and close.
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Bg;
        ForeColor = TextMain;
        // The padding leaves a strip of the form's own surface that no child covers. The resize
        // hit test only runs there, because children answer hit tests over their own area.
        Padding = new(6);
        MinimizeBox = true;
        MaximizeBox = true;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Paint += (_, e) => NativeWindowTheme.PaintBorder(this, e.Graphics, Border);

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Bg,
            Padding = new(14),
            RowCount = 2,
            ColumnCount = 1,
            Margin = Padding.Empty
        };
        root.ColumnStyles.Add(new(SizeType.Percent, 100f));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.Percent, 100f));

        var heading = new Label
        {
            Text = "Connection Monitor",
            AutoSize = true,
            ForeColor = Gold,
            BackColor = Bg,
            Font = new(Font.FontFamily, 13f, FontStyle.Bold),
            Margin = new(0, 0, 0, 8)
        };

        var header = new ResponsiveStackPanel
        {
            BackColor = Bg
        };
        header.Controls.Add(heading);
        header.Controls.Add(summary);

        var frame = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = PanelBg,
            Padding = new(10),
            Margin = Padding.Empty
        };
        frame.Paint += (_, e) =>
        {
            using var pen = new Pen(Border);
            e.Graphics.DrawRectangle(pen, 0, 0, frame.Width - 1, frame.Height - 1);
        };
        frame.Controls.Add(details);

        root.Controls.Add(header, 0, 0);
        root.Controls.Add(frame, 0, 1);

        var shell = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Bg,
            RowCount = 2,
            ColumnCount = 1,
            Margin = Padding.Empty
        };
        shell.ColumnStyles.Add(new(SizeType.Percent, 100f));
        shell.RowStyles.Add(new(SizeType.Absolute, 34f));
        shell.RowStyles.Add(new(SizeType.Percent, 100f));
        // Closing is always allowed. Minimize and maximize are both offered, and maximize goes
        // through ToggleMaximize so that MaximizedBounds is refreshed first.
        shell.Controls.Add(NativeWindowTheme.CreateTitleBar(this, () => true, true, ToggleMaximize), 0, 0);
        shell.Controls.Add(root, 0, 1);
        Controls.Add(shell);

        // RefreshAsync catches its own exceptions, so this async handler never lets a failure
        // escape onto the UI thread. The timer pauses while a refresh runs, so a slow request
        // never overlaps the next one.
        timer.Tick += async (_, _) =>
        {
            timer.Stop();
            await RefreshAsync();
            if (!IsDisposed) timer.Start();
        };
        FormClosed += (_, _) =>
        {
            // The timer belongs to no container, so nothing else would stop or dispose it.
            timer.Stop();
            timer.Dispose();
        };
        Shown += async (_, _) =>
        {
            // The first refresh runs before the timer starts, so the view is filled as soon as the
            // window appears. The form may close during the await, hence the check.
            await RefreshAsync();
            if (!IsDisposed) timer.Start();
        };
    }

    protected override void OnLoad(EventArgs e)
    {
        // From here on, DPI and work-area changes refit the window. Before this point the window
        // has not been placed yet.
        initialWindowBoundsApplied = true;
        NativeWindowTheme.ApplyInitialBounds(this, new(900, 540), new(640, 380));
        base.OnLoad(e);
    }

#if !MONO
    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        if (!initialWindowBoundsApplied) return;
        // A borderless form maximizes over the whole screen unless MaximizedBounds limits it to
        // the working area.
        MaximizedBounds = Screen.FromControl(this).WorkingArea;
        NativeWindowTheme.FitExistingBounds(this, new(640, 380));
    }
#endif

    protected override void WndProc(ref Message m)
    {
        // The base handler runs first so that ApplyResizeHitTest can see its HTCLIENT result and
        // replace it.
        base.WndProc(ref m);
        NativeWindowTheme.ApplyResizeHitTest(this, ref m);
        if (!initialWindowBoundsApplied || !NativeWindowTheme.IsWorkingAreaChange(m)) return;
        MaximizedBounds = Screen.FromControl(this).WorkingArea;
        NativeWindowTheme.FitExistingBounds(this, new(640, 380));
    }

    private void ToggleMaximize()
    {
        // Read on every toggle, because the window may have moved to another monitor since the
        // last one.
        MaximizedBounds = Screen.FromControl(this).WorkingArea;
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
    }

    /// <summary>
    /// German is the default. Only UiLanguage.En selects the English text.
    /// </summary>
    private string Tr(string de, string en) => language == UiLanguage.En ? en : de;

    private async Task RefreshAsync()
    {
        try
        {
            var status = await InstallerCore.GetConnectionInspectorAsync(serverIp, true);

            // The window may have been closed while the status was being fetched.
            if (IsDisposed) return;

            summary.Text =
                $"● Normal   {Tr("Offen", "Open")}: {status.Open}   {Tr("Neu / 60 s", "New / 60 s")}: {status.NewOpen60s}   Peak: {status.PeakOpen}";
            summary.ForeColor = Green;

            var sb = new System.Text.StringBuilder();

            foreach (var group in status.Groups)
            {
                // Fixed field widths keep the columns aligned in the monospaced Consolas font.
                sb.AppendLine(
                    $"{group.Target,-14} {"open",-5} {group.Open,3}   oldest: {FormatDuration(group.OldestSeconds)}   RX (Read) {FormatBytes(group.RxBytes),10}   TX (Write) {FormatBytes(group.TxBytes),10}");
            }

            if (status.Connections.Length > 0)
            {
                sb.AppendLine();

                sb.AppendLine(
                    $"{"ID",-7} {"Target",-14} {"Owner",-20} {"Reason",-22} {"Age",10} {"RX (Read)",11} {"TX (Write)",11}");

                foreach (var connection in status.Connections)
                {
                    sb.AppendLine(
                        $"{connection.Id,-7} {connection.Target,-14} {connection.Owner,-20} {connection.Reason,-22} {FormatDuration(connection.AgeSeconds),10} {FormatBytes(connection.RxBytes),11} {FormatBytes(connection.TxBytes),11}");
                }
            }

            var textValue = sb.ToString();

            // The text is replaced only when it changed. Otherwise every tick would reset the
            // user's selection and scroll position.
            if (details.Text != textValue)
            {
                var selectionStart = details.SelectionStart;
                var selectionLength = details.SelectionLength;
                // Read before assigning Text, because the assignment moves the view back to the
                // start.
                var scrollPosition = NativeWindowTheme.ReadTextScrollPosition(details);

                details.Text = textValue;

                // The old selection is clamped to the new text. Example: start 500 and length 20
                // with new text of 510 chars gives Select(500, 10). New text of 300 chars gives
                // Select(300, 0).
                details.Select(
                    Math.Min(selectionStart, textValue.Length),
                    Math.Min(selectionLength, Math.Max(0, textValue.Length - selectionStart)));

                NativeWindowTheme.RestoreTextScrollPosition(details, scrollPosition);
            }
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            // On failure only the summary changes. The details keep the last successful content.
            summary.Text = Tr("● Status nicht verfügbar · ", "● Status unavailable · ") + ex.Message;
            summary.ForeColor = Red;
        }
    }

    internal static string FormatDuration(int seconds)
    {
        // Hours count on past 23 instead of dropping days. Example: 3725 gives "01:02:05", and
        // 90000 gives "25:00:00".
        var duration = TimeSpan.FromSeconds(seconds);
        return $"{(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
    }

    /// <summary>
    /// Uses binary units with one decimal, formatted in the current culture. Example: 1536 gives
    /// "1.5 KB" (or "1,5 KB" under German), 1048576 gives "1.0 MB", and 1023 gives "1023 B".
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        if (bytes >= 1024 * 1024)
            return $"{bytes / 1048576.0:F1} MB";

        if (bytes >= 1024)
            return $"{bytes / 1024.0:F1} KB";

        return $"{bytes} B";
    }
}
