/*
 * Win32 and DWM helpers for the installer's borderless, self-painted windows. CreateTitleBar
 * builds a title bar whose drag hands the move to Windows, and PaintBorder draws the frame.
 * ApplyResizeHitTest turns client hits near the edges into resize hits, so it must run after the
 * base WndProc has produced HTCLIENT. ApplyInitialBounds places a form once on load, and
 * FitExistingBounds refits it later. The scroll pair keeps a RichTextBox view across a text
 * replacement.
 */
using System.Runtime.InteropServices;

namespace LanlaRia.HQPlayerBridge.Installer;

internal static class NativeWindowTheme
{
    private const int WmNcLButtonDown = 0x00A1;
    private const int HtCaption = 2;
    private const int HTCLIENT = 1;
    private const int HTLEFT = 10;
    private const int HTRIGHT = 11;
    private const int HTTOP = 12;
    private const int HTBOTTOM = 15;
    private const int HTTOPLEFT = 13;
    private const int HTTOPRIGHT = 14;
    private const int HTBOTTOMLEFT = 16;
    private const int HTBOTTOMRIGHT = 17;
    private const int EmGetScrollPos = 0x04DD;
    private const int EmSetScrollPos = 0x04DE;

    [DllImport("user32.dll")]
    internal static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    internal static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    /// <summary>
    /// The point is passed by reference so that the scroll messages can read it from, or write it
    /// into, the caller's Point through lParam.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern nint SendMessagePoint(nint hWnd, int msg, nint wParam, ref Point point);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    internal static Point ReadTextScrollPosition(RichTextBox text)
    {
        var point = Point.Empty;
        // Reading Handle would create the control's window. Without a handle, (0,0) is returned
        // instead.
        if (text.IsHandleCreated)
            SendMessagePoint(text.Handle, EmGetScrollPos, 0, ref point);

        return point;
    }

    internal static void RestoreTextScrollPosition(RichTextBox text, Point point)
    {
        if (!text.IsHandleCreated)
            return;

        SendMessagePoint(text.Handle, EmSetScrollPos, 0, ref point);
    }

    internal static Control CreateTitleBar(
        Form owner,
        Func<bool> canClose,
        bool minimize = false,
        Action? maximize = null)
    {
        var bar = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Black,
            Margin = Padding.Empty,
            Tag = "__chrome"
        };

        var title = new Label
        {
            Text = owner.Text,
            ForeColor = Color.White,
            BackColor = Color.Black,
            AutoSize = false,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Dock = DockStyle.Fill,
            Padding = new(8, 0, 0, 0)
        };
        // ReleaseCapture frees the mouse held by the pressed control. The caption-hit message then
        // makes Windows run its own move loop, as if the system title bar were being dragged.
        MouseEventHandler startDrag = (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            ReleaseCapture();
            SendMessage(owner.Handle, WmNcLButtonDown, HtCaption, 0);
        };
        title.MouseDown += startDrag;
        bar.MouseDown += startDrag;
        if (maximize is not null)
        {
            title.DoubleClick += (_, _) => maximize();
            bar.DoubleClick += (_, _) => maximize();
        }

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            BackColor = Color.Black,
            Margin = Padding.Empty
        };

        Button CreateButton(string text, string accessibleName, Action action)
        {
            var button = new Button
            {
                Text = text,
                AccessibleName = accessibleName,
                Size = new(42, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Black,
                ForeColor = Color.White,
                TabStop = false,
                Margin = Padding.Empty,
                Font = new(owner.Font.FontFamily, 12f)
            };
            button.FlatAppearance.BorderSize = 0;
            // The button is recognised by its text, so only the close button gets the red hover
            // colour.
            button.FlatAppearance.MouseOverBackColor = text == "×"
                ? Color.FromArgb(125, 35, 35)
                : Color.FromArgb(38, 38, 38);
            button.Click += (_, _) => action();
            buttons.Controls.Add(button);
            return button;
        }

        // The flow panel keeps the adding order, so the buttons read minimize, maximize, close
        // from left to right. Close is always present and closes only when canClose returns true.
        if (minimize) CreateButton("−", "Minimize", () => owner.WindowState = FormWindowState.Minimized);
        if (maximize is not null) CreateButton("□", "Maximize / Restore", maximize);
        CreateButton("×", "Close", () => { if (canClose()) owner.Close(); });
        // The title is added first, so it is docked last and fills only the width left of the
        // right-docked buttons.
        bar.Controls.Add(title);
        bar.Controls.Add(buttons);
        return bar;
    }

    internal static void PaintBorder(Form form, Graphics graphics, Color border)
    {
        // A client area narrower or shorter than 2 pixels would give a rectangle of zero or
        // negative size.
        if (form.ClientSize.Width < 2 || form.ClientSize.Height < 2) return;
        using var pen = new Pen(border);
        graphics.DrawRectangle(pen, 0, 0, form.ClientSize.Width - 1, form.ClientSize.Height - 1);
    }

    internal static void ApplyInitialBounds(Form form, Size preferred, Size minimum)
    {
        // Set to Manual so that the bounds set below are used as they stand, rather than a
        // position chosen from the start position.
        form.StartPosition = FormStartPosition.Manual;
        // The work area comes from the owner's monitor, or from the monitor under the cursor when
        // the form has no owner.
        var monitor = (form.Owner is null ? Screen.FromPoint(Cursor.Position) : Screen.FromControl(form.Owner)).WorkingArea;
        var bounds = DesktopWindowLayout.InitialBounds(monitor, form.DeviceDpi, preferred, minimum);

        var owner = form.Owner;
        // Example: an owner at x=100 that is 1200 wide, with a 900-wide form, gives
        // x=100+(1200-900)/2=250 before clamping.
        if (owner is not null)
        {
            // Owned windows are centred on their owner and kept inside its work area.
            bounds = DesktopWindowLayout.ClampExistingBounds(new(
                owner.Left + ((owner.Width - bounds.Width) / 2),
                owner.Top + ((owner.Height - bounds.Height) / 2),
                bounds.Width,
                bounds.Height), monitor, form.DeviceDpi, minimum);
        }

        form.MinimumSize = DesktopWindowLayout.MinimumForArea(monitor, form.DeviceDpi, minimum);
        form.Bounds = bounds;
    }

    internal static bool IsWorkingAreaChange(Message message) =>
        message.Msg == 0x007E || (message.Msg == 0x001A && message.WParam == 0x002F);

    internal static void FitExistingBounds(Form form, Size minimum)
    {
        if (form.IsDisposed || !form.IsHandleCreated) return;
        var monitor = Screen.FromControl(form).WorkingArea;
        form.MinimumSize = DesktopWindowLayout.MinimumForArea(monitor, form.DeviceDpi, minimum);
        // A maximized or minimized window keeps its bounds. Only its minimum size follows the new
        // work area.
        if (form.WindowState != FormWindowState.Normal) return;
        var fitted = DesktopWindowLayout.ClampExistingBounds(form.Bounds, monitor, form.DeviceDpi, minimum);
        // Bounds are assigned only when the clamp changed them, so an unchanged window is not
        // moved or laid out again.
        if (fitted != form.Bounds) form.Bounds = fitted;
    }

    internal static void ApplyResizeHitTest(Form form, ref Message message)
    {
        const int wmNcHitTest = 0x0084;
        // Only hits that the base handler left as client area are replaced, and only for a normal
        // window, so a maximized or minimized one gets no edge resizing.
        if (message.Msg != wmNcHitTest || message.Result != HTCLIENT || form.WindowState != FormWindowState.Normal) return;
        var margin = DesktopWindowLayout.Scale(8, form.DeviceDpi);
        var point = form.PointToClient(Cursor.Position);
        var left = point.X >= 0 && point.X < margin;
        // Right and bottom include the pixel at the full client width and height. Example: width
        // 900 and margin 8 make x from 893 to 900 count as right.
        var right = point.X <= form.ClientSize.Width && point.X > form.ClientSize.Width - margin;
        var top = point.Y >= 0 && point.Y < margin;
        var bottom = point.Y <= form.ClientSize.Height && point.Y > form.ClientSize.Height - margin;
        // Corners win over edges. Example: with margin 8, the point (3, 2) is both left and top,
        // so it gives HTTOPLEFT.
        var hit = left && top ? HTTOPLEFT : right && top ? HTTOPRIGHT : left && bottom ? HTBOTTOMLEFT : right && bottom ? HTBOTTOMRIGHT : left ? HTLEFT : right ? HTRIGHT : top ? HTTOP : bottom ? HTBOTTOM : HTCLIENT;
        message.Result = (nint)hit;
    }

    public static void ApplyDarkTitleBar(Form form, Color borderColor)
    {
        if (!OperatingSystem.IsWindows()) return;

        try
        {
            const int dwmwaUseImmersiveDarkMode = 20;
            const int dwmwaUseImmersiveDarkModeLegacy = 19;
            const int dwmwaCaptionColor = 35;
            const int dwmwaTextColor = 36;
            const int dwmwaBorderColor = 34;

            var dark = 1;
            var result = DwmSetWindowAttribute(form.Handle, dwmwaUseImmersiveDarkMode, ref dark, sizeof(int));
            // A nonzero result means attribute 20 was refused, so attribute 19 is tried with the
            // same value.
            if (result != 0)
                DwmSetWindowAttribute(form.Handle, dwmwaUseImmersiveDarkModeLegacy, ref dark, sizeof(int));

            var caption = ColorTranslator.ToWin32(Color.FromArgb(8, 8, 8));
            var text = ColorTranslator.ToWin32(Color.White);
            var border = ColorTranslator.ToWin32(borderColor);
            DwmSetWindowAttribute(form.Handle, dwmwaCaptionColor, ref caption, sizeof(int));
            DwmSetWindowAttribute(form.Handle, dwmwaTextColor, ref text, sizeof(int));
            DwmSetWindowAttribute(form.Handle, dwmwaBorderColor, ref border, sizeof(int));
        }
        catch
        {
            // Older Windows builds simply keep the system chrome.
        }
    }
}
