/*
 * Provides two transparent, borderless, topmost overlay windows driven by one controller. The
 * first covers a host screen: an ink layer sits under a canvas that holds at most one in-place
 * text box, and committing that box measures its text and adds it to the ink layer as a drawing
 * item. The second is a 420-unit click-through window that a 16 ms timer keeps centred on the
 * cursor. It watches mouse-button edges to start a fading click effect, shows a timed badge, and
 * periodically re-asserts topmost order and a system-cursor halo. Its nested renderer reads the
 * window's private state on every frame.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using App.Resources;
using W = System.Windows;
using F = System.Windows.Forms;

namespace AddOns;

public sealed class TextOverlayWindow : W.Window
{
    /// <summary>
    /// Window message that arrives when the window's DPI changes; WndProc watches for it.
    /// </summary>
    private const int WmDpiChanged = 0x02E0;

    private readonly OverlayController controller;
    public W.Controls.TextBox? ActiveTextBox { get; private set; }
    private readonly Canvas inputCanvas = new();
    /// <summary>
    /// Top-left of the active text box in canvas coordinates. CloseTextInput places the committed
    /// item 5 units inside this point, so it must not change while a box is open.
    /// </summary>
    private W.Point inputOrigin;
    public bool HasActiveTextBox() { return ActiveTextBox is not null; }
    public F.Screen HostScreen() { return screen; }
    public InkCanvas GetInkLayer() { return inkLayer; }
    private readonly F.Screen screen;
    private readonly InkCanvas inkLayer;

    public TextOverlayWindow(OverlayController app, F.Screen hostScreen)
    {
        controller = app; screen = hostScreen;
        Title = StringTable.GetString120() + hostScreen.DeviceName;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; AllowsTransparency = true;
        Background = W.Media.Brushes.Transparent; ShowInTaskbar = false; Topmost = true; ShowActivated = false;
        inkLayer = new InkCanvas(app, this);
        W.Controls.Grid wrap = new();
        // Later grid children render on top, so the input canvas and its text box sit above the
        // ink layer.
        wrap.Children.Add(GetInkLayer()); wrap.Children.Add(inputCanvas);
        Content = wrap;
        SourceInitialized += OnSourceInitialized; Loaded += OnLoaded; ContentRendered += OnContentRendered;
    }

    public void ShowTextInput(W.Point position, bool viaHotkey = false, bool checkFocus = true)
    {
        // Commits any open box first, so each window has at most one text box.
        CloseTextInput(true);
        // Width is the window width less 20, clamped to 100..560; a 1920-wide window gives 560 and
        // a 300-wide one gives 280.
        double width = Math.Min(560, Math.Max(100, ActualWidth - 20));
        // Keeps the box inside the window: X runs from 4 to the window width minus the box width
        // minus 12, and Y leaves room for two text heights plus 20. The inner Max(4, ...) keeps
        // each upper bound from dropping below 4, which would make Math.Clamp throw. For example,
        // a width of 560 in a 1920 window pulls X 1800 back to 1348.
        inputOrigin = new W.Point(Math.Clamp(position.X, 4, Math.Max(4, ActualWidth - width - 12)),
                         Math.Clamp(position.Y, 4, Math.Max(4, ActualHeight - controller.GetSettings().TextSize * 2 - 20)));
        W.Controls.TextBox tb = new()
        {
            FontFamily = new W.Media.FontFamily(StringTable.GetString66()),
            FontSize = controller.GetSettings().TextSize,
            Foreground = ShapeRenderer.CreateBrush(controller.GetSettings().Color),
            Background = ShapeRenderer.CreateBrush(GetInputBackground()),
            BorderBrush = UiFactory.AccentBrush, BorderThickness = new W.Thickness(1),
            Padding = new W.Thickness(4), Width = width, MinHeight = controller.GetSettings().TextSize * 1.5,
            MaxHeight = Math.Max(60, ActualHeight - inputOrigin.Y - 12),
            AcceptsReturn = true, TextWrapping = W.TextWrapping.Wrap,
            VerticalScrollBarVisibility = W.Controls.ScrollBarVisibility.Auto,
            ToolTip = StringTable.GetString121(),
        };
        W.Automation.AutomationProperties.SetName(tb, StringTable.GetString122());
        ActiveTextBox = tb;
        Canvas.SetLeft(tb, inputOrigin.X); Canvas.SetTop(tb, inputOrigin.Y);
        inputCanvas.Children.Add(tb);
        // Escape discards the text and Ctrl+Enter commits it; both switch to the Select tool and
        // mark the key handled. Plain Enter inserts a newline because AcceptsReturn is set.
        tb.PreviewKeyDown += (sender, e) =>
        {
            if (e.Key == Key.Escape) { CloseTextInput(false); controller.ChangeTool(IxsaZo.Tool.Select); e.Handled = true; }
            else if (e.Key == Key.Enter && W.Input.Keyboard.Modifiers.HasFlag(W.Input.ModifierKeys.Control))
            {
                CloseTextInput(true); controller.ChangeTool(IxsaZo.Tool.Select); e.Handled = true;
            }
        };
        // The window is created with ShowActivated false, so it must be activated before the box
        // can take keyboard focus.
        Activate(); tb.Focus(); W.Input.Keyboard.Focus(tb);
        // For boxes opened by hotkey, a Background-priority check runs after focus settles. If
        // this box is still active and holds keyboard focus, it calls SendWinPeriod and reports a
        // status message when that call returns false.
        if (viaHotkey && checkFocus) Dispatcher.BeginInvoke(new Action(() =>
        {
            if (ActiveTextBox == tb && tb.IsKeyboardFocusWithin && !NativeMethods.SendWinPeriod()) { controller.ReportStatus(StringTable.GetString545()); }
        }), DispatcherPriority.Background);
        controller.ReportStatus(StringTable.GetString123());
    }

    /// <summary>
    /// Chooses between two background colour strings, depending on whether the ink layer's
    /// PaperStyle equals one StringTable value.
    /// </summary>
    private string GetInputBackground() { return GetInkLayer().PaperStyle == StringTable.GetString63() ? StringTable.GetString125() : StringTable.GetString124(); }

    public void CloseTextInput(bool commit)
    {
        // The box is detached and removed before the commit check, so cancelled or blank input
        // still closes it.
        W.Controls.TextBox? tb = ActiveTextBox; if (tb is null) return;
        ActiveTextBox = null; inputCanvas.Children.Remove(tb);
        if (!commit || string.IsNullOrWhiteSpace(tb.Text)) return;
        // Text is measured wrapped at the box width less 10, with a minimum of 60. W is the
        // measured width plus 2, clamped between 60 and that wrap width, and H is at least one
        // font size. With a 560 box, maxW is 550, and a word measuring 40 gets W 60.
        double maxW = Math.Max(60, tb.Width - 10);
        W.Media.FormattedText ft = new(tb.Text, System.Globalization.CultureInfo.CurrentUICulture, W.FlowDirection.LeftToRight,
            new W.Media.Typeface(StringTable.GetString66()), tb.FontSize, tb.Foreground, 1.0) { MaxTextWidth = maxW };
        GetInkLayer().AddItem(new IxsaZo.DrawItem
        {
            Kind = StringTable.GetString67(), Text = tb.Text, X = inputOrigin.X + 5, Y = inputOrigin.Y + 5,
            W = Math.Min(maxW, Math.Max(60, ft.WidthIncludingTrailingWhitespace + 2)),
            H = Math.Max(tb.FontSize, ft.Height), Size = tb.FontSize, Color = controller.GetSettings().Color,
        });
    }

    /// <summary>
    /// Returns zero without setting handled, so every message still gets default processing. The
    /// DPI reaction is queued on the dispatcher at Loaded priority instead of running inside the
    /// hook.
    /// </summary>
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmDpiChanged) Dispatcher.BeginInvoke(new Action(OnDisplayChanged), DispatcherPriority.Loaded);
        return IntPtr.Zero;
    }

    /// <summary>
    /// Returns when there is no handle yet, or when the native window rect already equals the host
    /// screen bounds in device pixels. Otherwise it calls SetTopmostBounds, so repeated calls cost
    /// nothing once the window is in place.
    /// </summary>
    public void ClampToScreen() { System.Drawing.Rectangle bounds = HostScreen().Bounds; nint h = NativeMethods.GetWindowHandle(this); if (h == 0) return; if (NativeMethods.GetWindowRect(h, out NativeMethods.NativeRect r) && r.Left == bounds.Left && r.Top == bounds.Top && r.Right == bounds.Right && r.Bottom == bounds.Bottom) return; NativeMethods.SetTopmostBounds(this, bounds); }

    /// <summary>
    /// Resets transient ink state and turns click-through off so the layer receives input. The
    /// cursor is an arrow for the default tool, SizeAll for Select, IBeam for Text or Emoji, and a
    /// cross for every other tool; any non-default tool also forces Topmost.
    /// </summary>
    public void SetToolCursor(IxsaZo.Tool tool)
    {
        GetInkLayer().ResetTransientState();
        NativeMethods.SetClickThrough(this, false);
        InkCanvas layer = GetInkLayer();
        layer.Cursor = tool == default(IxsaZo.Tool) ? Cursors.Arrow
            : tool == IxsaZo.Tool.Select ? Cursors.SizeAll
            : tool == IxsaZo.Tool.Text || tool == IxsaZo.Tool.Emoji ? Cursors.IBeam
            : Cursors.Cross;
        if (tool != default(IxsaZo.Tool)) Topmost = true;
        GetInkLayer().Refresh();
    }

    /// <summary>
    /// The hook and the click-through setting both need the native handle, which first exists here.
    /// </summary>
    private void OnSourceInitialized(object sender, EventArgs e)
    {
        HwndSource.FromHwnd(NativeMethods.GetWindowHandle(this))?.AddHook(WndProc);
        NativeMethods.SetClickThrough(this, false);
    }

    /// <summary>
    /// Clamping runs on load, on first render and after DPI changes, so the window matches the
    /// screen bounds at each of those points.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e) { ClampToScreen(); }

    private void OnContentRendered(object sender, EventArgs e) { ClampToScreen(); }

    private void OnDisplayChanged() { ClampToScreen(); }
}

public sealed class CursorHaloWindow : W.Window
{
    /// <summary>
    /// Draws everything around (210, 210), the centre of the 420-unit window that is kept over the
    /// cursor.
    /// </summary>
    private sealed class HaloRenderer : W.FrameworkElement
    {
        private readonly CursorHaloWindow owner;
        public HaloRenderer(CursorHaloWindow window) { owner = window; }
        protected override void OnRender(W.Media.DrawingContext drawingContext)
        {
            IxsaZo.PenSettings setting = owner.controller.GetSettings();
            W.Point point = new(210, 210);
            W.Media.SolidColorBrush brush = ShapeRenderer.CreateBrush(setting.HaloColor);
            double r = setting.HaloSize / 2.0;
            // The in-window halo is drawn only while the system-cursor halo is not applied, so the
            // two never show together.
            if (setting.Halo && !owner.cursorHalo.IsHaloApplied) global::AddOns.HaloRenderer.DrawHalo(drawingContext, point, setting.HaloStyle, setting.HaloColor, r, setting.HaloThickness, setting.HaloOpacity);
            // t is progress through a 0.65 s click animation. The ring size d grows from 12 to 62
            // while opacity falls from 1 to 0; 0.325 s after a click, t is 0.5, d is 37 and
            // opacity is 0.5.
            double t = (DateTime.UtcNow - owner.clickTime).TotalSeconds / 0.65;
            if (t >= 0 && t < 1 && setting.ClickEffect != StringTable.GetString127())
            {
                drawingContext.PushOpacity(1 - t);
                double d = 12 + t * 50; W.Media.Pen pen = new(brush, 3);
                string effect = setting.ClickEffect;
                // Each branch matches one StringTable effect name. An unmatched name draws
                // nothing, but the opacity push and pop still happen.
                if (effect == StringTable.GetString282()) { drawingContext.DrawEllipse(null, pen, point, d, d); drawingContext.DrawEllipse(null, new W.Media.Pen(brush, 1.5), point, d * .65, d * .65); }
                else if (effect == StringTable.GetString283()) { drawingContext.DrawEllipse(brush, null, point, d * .5, d * .5); }
                else if (effect == StringTable.GetString286()) { drawingContext.DrawLine(pen, new(210 - d, 210), new(210 + d, 210)); drawingContext.DrawLine(pen, new(210, 210 - d), new(210, 210 + d)); }
                else if (effect == StringTable.GetString284()) { drawingContext.DrawEllipse(null, new W.Media.Pen(brush, 8 * (1 - t) + 1), point, d, d); }
                else if (effect == StringTable.GetString285()) { for (int i = 0; i < 8; i++) { double angle = i * Math.PI / 4; W.Vector v = new(Math.Cos(angle), Math.Sin(angle)); drawingContext.DrawLine(pen, point + v * d * .65, point + v * d); } }
                drawingContext.Pop();
            }
            if (setting.BrandCursor)
            {
                // Uses the configured image file if it exists, otherwise the overlay icon, offset
                // from the centre by CursorOffsetX/Y.
                W.Media.Imaging.BitmapSource img = File.Exists(setting.CursorImage) ? ShapeRenderer.LoadBitmap(setting.CursorImage)
                    : owner.controller.GetOverlayIcon();
                drawingContext.DrawImage(img, new W.Rect(210 + setting.CursorOffsetX, 210 + setting.CursorOffsetY, setting.CursorSize, setting.CursorSize));
            }
            if (owner.badgeText.Length > 0 && DateTime.UtcNow < owner.badgeUntil)
            {
                // badgeText is drawn as an image when it names an existing file, and as 40-unit
                // white text otherwise.
                if (File.Exists(owner.badgeText)) drawingContext.DrawImage(ShapeRenderer.LoadBitmap(owner.badgeText), new W.Rect(225, 140, 64, 64));
                else drawingContext.DrawText(new W.Media.FormattedText(owner.badgeText, System.Globalization.CultureInfo.CurrentUICulture, W.FlowDirection.LeftToRight, new W.Media.Typeface(StringTable.GetString546()), 40, W.Media.Brushes.White, 1), new W.Point(224, 150));
            }
        }
    }
    private readonly OverlayController controller;
    private readonly HaloRenderer renderer;
    private readonly WinEventHooks winEvents = new();
    private readonly SystemCursorHalo cursorHalo = new();
    private readonly DispatcherTimer timer;
    private DateTime nextHaloCheck;
    /// <summary>
    /// Button states from the previous frame, used to detect the moment a button goes down.
    /// </summary>
    private bool leftWasDown, rightWasDown;
    private DateTime clickTime, nextTopmostCheck;
    private string badgeText = StringTable.GetString33();
    private DateTime badgeUntil;
    private NativeMethods.NativePoint lastCursor;
    /// <summary>
    /// False forces the window to be repositioned and redrawn on the next frame even if the cursor
    /// has not moved.
    /// </summary>
    private bool positioned;
    public CursorHaloWindow(OverlayController app)
    {
        controller = app;
        Title = StringTable.GetString126();
        Width = Height = 420;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = W.Media.Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        IsHitTestVisible = false;
        renderer = new HaloRenderer(this);
        Content = renderer;
        // Click-through is set as soon as the handle exists, so mouse input passes to the windows
        // beneath.
        SourceInitialized += (sender, e) => NativeMethods.SetClickThrough(this, true);
        timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (sender, e) => UpdateFrame();
        timer.Start();
    }

    public void ShowBadge(string text) { badgeText = text; badgeUntil = DateTime.UtcNow.AddSeconds(3); positioned = false; }
    public void RequestRedraw() { positioned = false; renderer.InvalidateVisual(); }

    private void UpdateFrame()
    {
        // While capturing or hidden, the system halo is removed and the window hides every frame
        // until that state ends.
        if (controller.GetIsCapturing() || controller.GetIsHidden()) { cursorHalo.ClearHalo(); if (IsVisible) Hide(); return; }
        // With no halo, brand cursor, click effect or badge to show, the window hides.
        if (!controller.GetSettings().Halo && !controller.GetSettings().BrandCursor && controller.GetSettings().ClickEffect == StringTable.GetString127() && badgeUntil < DateTime.UtcNow) { cursorHalo.ClearHalo(); if (IsVisible) Hide(); return; }
        if (!IsVisible) Show();
        NativeMethods.GetCursorPos(out NativeMethods.NativePoint cursor);
        bool leftDown = NativeMethods.GetAsyncKeyState(0x01) < 0, rightDown = NativeMethods.GetAsyncKeyState(0x02) < 0;   // A set high bit from GetAsyncKeyState means the button is down now.
        // A click counts only when a button was up last frame and is down now, so a held button
        // triggers one effect.
        bool clicked = leftDown && !leftWasDown || rightDown && !rightWasDown;
        leftWasDown = leftDown; rightWasDown = rightDown;
        if (clicked) clickTime = DateTime.UtcNow;
        if (!positioned || cursor.X != lastCursor.X || cursor.Y != lastCursor.Y)
        {
            nint hwnd = new W.Interop.WindowInteropHelper(this).Handle;
            // SetWindowPos works in device pixels, so the 210 and 420 units are scaled by DPI/96.
            // At 144 DPI the scale is 1.5, giving a 630-pixel window offset 315 from the cursor;
            // Max(1u) avoids a zero scale.
            double scale = Math.Max(1u, NativeMethods.GetDpiForWindow(hwnd)) / 96.0;
            NativeMethods.SetWindowPos(hwnd, new nint(-1), cursor.X - (int)(210 * scale), cursor.Y - (int)(210 * scale), (int)(420 * scale), (int)(420 * scale), 0x0200 /*SWP_NOOWNERZORDER*/ | 16 /*SWP_NOACTIVATE*/);
            lastCursor = cursor; positioned = true;
            renderer.InvalidateVisual();
        }
        // Topmost order is forced after a window-event signal or a click; otherwise RefreshTopmost
        // throttles itself.
        RefreshTopmost(winEvents.ConsumeSignal() || clicked);
        // The system halo is re-evaluated at most every 100 ms, with a DPI floor of 96 and a flag
        // saying whether another process covers the cursor point. A redraw follows when its
        // applied state flips, so the in-window halo appears or disappears.
        if (DateTime.UtcNow >= nextHaloCheck) { bool wasApplied = cursorHalo.IsHaloApplied;
            cursorHalo.ApplyHalo(controller.GetSettings(), Math.Max(96u, NativeMethods.GetDpiForWindow(NativeMethods.GetWindowHandle(this))) / 96.0, NativeMethods.IsPointCoveredByOtherProcess(this, cursor)); if (wasApplied != cursorHalo.IsHaloApplied) renderer.InvalidateVisual(); nextHaloCheck = DateTime.UtcNow.AddMilliseconds(100); }
        // Redrawing continues for 0.8 s after a click, past the 0.65 s animation, so its last
        // frame is cleared. It also continues while badge text exists, and the text is reset to
        // its initial value once badgeUntil passes.
        if ((DateTime.UtcNow - clickTime).TotalSeconds < 0.8 || badgeText.Length > 0)
        {
            renderer.InvalidateVisual();
            if (DateTime.UtcNow > badgeUntil) badgeText = StringTable.GetString33();
        }
    }

    internal void RefreshTopmost(bool force = false)
    {
        if (!IsVisible || controller.GetIsCapturing()) return;
        // A forced call raises the window unconditionally. Otherwise, at most every 100 ms, it is
        // raised only when IsOverlapped reports that it is covered.
        if (force || DateTime.UtcNow >= nextTopmostCheck) { if (force || NativeMethods.IsOverlapped(this, true)) NativeMethods.BringToTopmost(this); nextTopmostCheck = DateTime.UtcNow.AddMilliseconds(100); }
    }

    /// <summary>
    /// The timer stops before the hooks and halo are disposed, so no tick reaches disposed objects.
    /// </summary>
    protected override void OnClosed(EventArgs e) { timer.Stop(); winEvents.Dispose(); cursorHalo.Dispose(); base.OnClosed(e); }
}
