using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using App.Resources;
using IxsaZo;
using F = System.Windows.Forms;

namespace AddOns;

/// <summary>
/// The program's centre: owns the settings, the overlays (one per screen), the toolbar, the halo
/// window, the hotkeys and the editor window, and runs every operation they ask for.
/// </summary>
public sealed class OverlayController : IDisposable
{
    private PenSettings settings = new();
    private readonly List<TextOverlayWindow> overlays = new();
    private FloatingToolbar? toolbar;
    private CursorHaloWindow? halo;
    private GlobalHotkeys? hotkeys;
    private TextEditorWindow? editor;
    private DispatcherTimer? timer;
    private readonly DispatcherTimer statusTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };
    private Popup? status;
    private TextBlock? statusText;
    private BitmapSource? icon;
    private Tool tool;
    private string? stamp;
    private bool dirty, quitting, capturing, hidden, disposed;
    private DateTime lastSave;

    public TextOverlayWindow? PrimaryCanvas { get; set; }
    /// <summary>Runs instead of restoring while the overlays are hidden (the licence window is open).</summary>
    public Action? BusyAction { get; set; }

    public PenSettings GetSettings() => settings;
    public Tool GetTool() => tool;
    public FloatingToolbar GetToolbar() => toolbar!;
    public CursorHaloWindow GetHaloWindow() => halo!;
    public bool GetIsQuitting() => quitting;
    public bool GetIsCapturing() => capturing;
    public bool GetIsHidden() => hidden;
    public string GetStamp() => stamp ?? settings.Emojis.FirstOrDefault() ?? StringTable.GetString33();
    public void SetStamp(string value) => stamp = value;
    public void MarkSettingsDirty() => dirty = true;

    public BitmapSource GetOverlayIcon()
    {
        if (icon != null) return icon;
        var image = new BitmapImage(new Uri(StringTable.GetString36()));
        image.Freeze();
        return icon = image;
    }

    private static string SettingsPath() => Path.Combine(AppStorage.GetDataFolder(), StringTable.GetString700());
    private static string SessionPath(F.Screen screen) => Path.Combine(AppStorage.GetDataFolder(), StringTable.GetString305(), string.Concat(screen.DeviceName.Split(Path.GetInvalidFileNameChars())) + StringTable.GetString708());

    public void Start()
    {
        settings = AppStorage.LoadJson(SettingsPath(), new PenSettings());
        bool changed = false;
        if (settings.DefaultsVersion == 0) { settings.ApplyScale(F.Screen.PrimaryScreen?.Bounds.Height ?? 1080); changed = true; }
        changed |= settings.ApplyLanguage();
        if (changed) SaveNow();
        foreach (F.Screen screen in F.Screen.AllScreens)
        {
            var bounds = screen.Bounds;
            var window = new TextOverlayWindow(this, screen) { Left = bounds.Left, Top = bounds.Top, Width = bounds.Width, Height = bounds.Height };
            if (settings.RememberSession) window.GetInkLayer().Document.ReplaceItems(AppStorage.LoadJson(SessionPath(screen), new List<DrawItem>()));
            overlays.Add(window);
            // An activated overlay rises above the other topmost windows and would cover the
            // toolbar and the editor, so they are raised over it again.
            window.Activated += delegate { RaiseControls(); };
            window.Show();
        }
        PrimaryCanvas = ScreenOverlay();
        toolbar = new FloatingToolbar(this);
        toolbar.Show();
        toolbar.RefreshState();
        halo = new CursorHaloWindow(this);
        halo.Show();
        // The hotkeys hang on the toolbar's window handle, which exists once it has been shown.
        try { hotkeys = new GlobalHotkeys(toolbar, OnHotkey); RegisterHotkeys(); }
        catch (Exception exception) { AppStorage.LogError(exception); ReportStatus(StringTable.GetString704() + exception.Message); }
        // Ticks often enough for the 0.7 s fade-out of expiring ink to look smooth.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        timer.Tick += OnTick;
        timer.Start();
        ChangeTool(Tool.Mouse);
    }

    private void OnTick(object? sender, EventArgs e)
    {
        foreach (var window in overlays) window.GetInkLayer().RemoveExpiredStrokes();
        // Every stroke marks the state dirty, so saving is held to once every two seconds.
        if (dirty && DateTime.UtcNow - lastSave > TimeSpan.FromSeconds(2)) SaveNow();
    }

    public void RegisterHotkeys()
    {
        if (hotkeys == null) return;
        var failed = hotkeys.RegisterHotkeys(settings.Hotkeys);
        // Registering drops the Escape hotkey too, so it is set again for the current tool.
        hotkeys.SetEscapeHotkey(tool != Tool.Mouse);
        if (failed.Count > 0) ReportStatus(StringTable.GetString704() + string.Join(StringTable.GetString713(), failed));
    }

    private void OnHotkey(string name)
    {
        if (hidden) { BusyAction?.Invoke(); return; }
        // Mouse does what the toolbar's Mouse button does: leave the board and return to Mouse.
        if (name == StringTable.GetString422()) ClearBoardBackground();
        else if (name == StringTable.GetString35()) ChangeTool(Tool.Pen);
        else if (name == StringTable.GetString102()) ChangeTool(Tool.Highlighter);
        else if (name == StringTable.GetString400()) ChangeTool(Tool.Eraser);
        else if (name == StringTable.GetString53()) UndoStroke();
        else if (name == StringTable.GetString54()) RedoStroke();
        else if (name == StringTable.GetString55())
        {
            ChangeSettings(delegate { settings.Fading = !settings.Fading; });
            ReportStatus(settings.Fading ? StringTable.GetString517() : StringTable.GetString516());
        }
        else if (name == StringTable.GetString56()) ClearBoard();
        else if (name == StringTable.GetString57()) ToggleGhostMode();
        else if (name == StringTable.GetString58()) TakeScreenshot(true);
        else if (name == StringTable.GetString59())
        {
            // The global Escape reaches no window, so an open text box is cancelled here the way
            // its own Escape key would.
            var typing = overlays.FirstOrDefault(window => window.HasActiveTextBox());
            if (typing == null) { ClearBoardBackground(); return; }
            typing.CloseTextInput(false);
            ChangeTool(Tool.Select);
        }
        else if (name == StringTable.GetString60()) SetBoardBackground(StringTable.GetString63());
        else if (name == StringTable.GetString61()) SetBoardBackground(StringTable.GetString64());
        else if (name == StringTable.GetString62()) TakeScreenshot(false);
    }

    /// <summary>
    /// The overlay of the primary screen, or of the screen named by device name (the primary
    /// screen's when that screen is gone).
    /// </summary>
    private TextOverlayWindow? ScreenOverlay(string? deviceName = null) =>
        overlays.FirstOrDefault(window => deviceName == null ? window.HostScreen().Primary : window.HostScreen().DeviceName == deviceName)
        ?? (deviceName == null ? overlays.FirstOrDefault() : ScreenOverlay());

    public void ChangeTool(Tool next)
    {
        tool = next;
        if (settings.PerToolSize && settings.ToolSizes.TryGetValue(next.ToString(), out double size)) settings.Size = size;
        // A drawing tool needs the overlays, so a minimised toolbar (hotkey, editor) restores them.
        if (next != Tool.Mouse && toolbar?.IsMinimized() == true) ActivateOverlays();
        foreach (var window in overlays)
        {
            // An open text box is placed, as a click elsewhere would, so none is left behind
            // where it can no longer be reached.
            if (next is not (Tool.Text or Tool.Emoji)) window.CloseTextInput(true);
            window.SetToolCursor(next);
        }
        hotkeys?.SetEscapeHotkey(next != Tool.Mouse);
        toolbar?.RefreshState();
    }

    public void ChangeSettings(Action change)
    {
        change();
        toolbar?.RefreshState();
        MarkSettingsDirty();
    }

    public void SetPenSize(double size)
    {
        settings.Size = Math.Clamp(size, 1, 80);
        // Only the drawing tools and the eraser have a remembered size.
        if (settings.PerToolSize && tool is (>= Tool.Pen and <= Tool.Ellipse) or Tool.Eraser) settings.ToolSizes[tool.ToString()] = settings.Size;
        toolbar?.RefreshState();
        MarkSettingsDirty();
    }

    public void SetPenColor(string color)
    {
        settings.Color = color;
        if (tool == Tool.Select) PrimaryCanvas?.GetInkLayer().SetSelectedColor(color);
        toolbar?.RefreshState();
        MarkSettingsDirty();
    }

    public void SetHaloColor(string color)
    {
        settings.HaloColor = color;
        halo?.RequestRedraw();
        toolbar?.RefreshState();
        MarkSettingsDirty();
    }

    public void PickColorFromWindow(Window owner) => UiFactory.ShowColorDialog(owner, settings.Color, SetPenColor);
    public void PickHaloColorFromWindow(Window owner) => UiFactory.ShowColorDialog(owner, settings.HaloColor, SetHaloColor);

    public void UndoStroke() => PrimaryCanvas?.GetInkLayer().Undo();
    public void RedoStroke() => PrimaryCanvas?.GetInkLayer().Redo();

    public void ClearBoard()
    {
        foreach (var window in overlays) window.GetInkLayer().ClearItems();
    }

    public void SetBoardBackground(string style)
    {
        var window = settings.BoardMonitor == StringTable.GetString50() ? ScreenOverlay() : ScreenOverlay(settings.BoardMonitor);
        if (window == null) return;
        window.GetInkLayer().PaperStyle = style;
        // A board is for drawing on, so Mouse gives way to the pen; ChangeTool also repaints it.
        ChangeTool(tool == Tool.Mouse ? Tool.Pen : tool);
    }

    public void ClearBoardBackground()
    {
        foreach (var window in overlays) window.GetInkLayer().PaperStyle = StringTable.GetString31();
        ChangeTool(Tool.Mouse);
    }

    public void TakeScreenshot(bool region)
    {
        // A region is dragged on an overlay with the Capture tool; the canvas then calls
        // CaptureRegionAsync.
        if (region) { ChangeTool(Tool.Capture); ReportStatus(StringTable.GetString709()); return; }
        var screen = PrimaryCanvas?.HostScreen() ?? F.Screen.PrimaryScreen;
        _ = CaptureRegionAsync(settings.ScreenshotWholeDesktop || screen == null ? F.SystemInformation.VirtualScreen : screen.Bounds, false);
    }

    public async Task CaptureRegionAsync(System.Drawing.Rectangle area, bool ocr)
    {
        if (capturing || area.Width < 1 || area.Height < 1) return;
        if (tool is Tool.Capture or Tool.Ocr) ChangeTool(Tool.Mouse);
        bool shown = toolbar?.IsVisible == true;
        capturing = true;
        HideToolbar();
        try
        {
            using var bitmap = new System.Drawing.Bitmap(area.Width, area.Height);
            try
            {
                // The halo window hides itself on its next tick (GetIsCapturing), and the hidden
                // toolbar and the cleared selection frame need a repaint before the copy.
                await Task.Delay(200);
                using var graphics = System.Drawing.Graphics.FromImage(bitmap);
                graphics.CopyFromScreen(area.Location, System.Drawing.Point.Empty, area.Size);
            }
            finally
            {
                capturing = false;
                if (shown && !hidden) toolbar!.Show();
            }
            // The OCR crop is no screenshot: it goes to the temporary folder and is removed after
            // recognition.
            var path = ocr ? Path.Combine(AppStorage.GetDataFolder(), StringTable.GetString381(), Guid.NewGuid() + StringTable.GetString707()) : ScreenshotPath(settings.AskScreenshotLocation);
            if (path == null) return;
            bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            if (!ocr) { ReportStatus(StringTable.GetString701() + path); return; }
            ReportStatus(StringTable.GetString710());
            string text;
            try { text = await TextRecognition.RecognizeTextAsync(path, CancellationToken.None); }
            finally { File.Delete(path); }
            // The editor was minimised for the read; it comes back on AI studio whatever was read.
            OpenTextEditor(StringTable.GetString166());
            if (string.IsNullOrWhiteSpace(text)) { ReportStatus(StringTable.GetString703()); return; }
            // The clipboard can be held by another program; the text still goes to AI studio.
            try { Clipboard.SetText(text); } catch (Exception exception) { AppStorage.LogError(exception); }
            editor?.SetWorkingText(text);
            ReportStatus(StringTable.GetString702());
        }
        catch (Exception exception)
        {
            AppStorage.LogError(exception);
            if (ocr) OpenTextEditor(StringTable.GetString166());
            ReportStatus(StringTable.GetString526() + (ocr ? StringTable.GetString711() : StringTable.GetString62()) + StringTable.GetString148() + exception.Message);
        }
    }

    /// <summary>
    /// A timestamped PNG name in the screenshot folder, or where the user chooses; null when the
    /// user cancels.
    /// </summary>
    private string? ScreenshotPath(bool ask)
    {
        var folder = string.IsNullOrWhiteSpace(settings.ScreenshotFolder) ? Path.Combine(AppStorage.GetDataFolder(), StringTable.GetString80()) : settings.ScreenshotFolder;
        Directory.CreateDirectory(folder);
        var name = DateTime.Now.ToString(StringTable.GetString706()) + StringTable.GetString707();
        if (!ask) return Path.Combine(folder, name);
        var dialog = new Microsoft.Win32.SaveFileDialog { InitialDirectory = folder, FileName = name, Filter = StringTable.GetString705(), DefaultExt = StringTable.GetString707() };
        // Owned by the topmost toolbar so that the dialog is not covered by the overlays.
        bool? accepted = toolbar?.IsVisible == true ? dialog.ShowDialog(toolbar) : dialog.ShowDialog();
        return accepted == true ? dialog.FileName : null;
    }

    public void PlaceStampAt(InkCanvas canvas, Point point)
    {
        var window = overlays.FirstOrDefault(overlay => overlay.GetInkLayer() == canvas);
        if (window == null) return;
        if (tool == Tool.Text) { window.ShowTextInput(point); return; }
        if (settings.EmojiMode == StringTable.GetString677()) { window.ShowTextInput(point, true, true); return; }
        var chosen = GetStamp();
        if (chosen.Length == 0) { ReportStatus(StringTable.GetString674()); return; }
        double size = settings.TextSize;
        DrawItem item;
        if (File.Exists(chosen))
        {
            // A library image is scaled so its longer side is twice the text size.
            var bitmap = ShapeRenderer.LoadBitmap(chosen);
            double scale = size * 2 / Math.Max(1, Math.Max(bitmap.Width, bitmap.Height));
            item = new DrawItem { Kind = StringTable.GetString68(), ImagePath = chosen, W = Math.Max(1, bitmap.Width * scale), H = Math.Max(1, bitmap.Height * scale) };
        }
        else
        {
            // Measured as TextOverlayWindow.CloseTextInput measures text, so W, the wrap width,
            // holds the emoji on one line.
            var text = new FormattedText(chosen, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(StringTable.GetString66()), size, Brushes.Black, 1.0);
            item = new DrawItem { Kind = StringTable.GetString67(), Text = chosen, Size = size, Color = settings.Color, W = Math.Max(size, text.WidthIncludingTrailingWhitespace + 2), H = Math.Max(size, text.Height) };
        }
        // The stamp is centred on the click.
        item.X = point.X - item.W / 2;
        item.Y = point.Y - item.H / 2;
        canvas.AddItem(item);
    }

    public void OpenTextEditor(string page)
    {
        if (editor == null)
        {
            editor = new TextEditorWindow(this);
            editor.Closed += delegate { editor = null; };
        }
        // ShowPage also shows, restores and activates the window.
        editor.ShowPage(page);
    }

    public void ToggleGhostMode()
    {
        if (toolbar == null) return;
        if (toolbar.IsMinimized()) { ActivateOverlays(); return; }
        // Leaves the board as the Mouse button does, so no board stays over a click-through screen.
        ClearBoardBackground();
        toolbar.SetMinimized(true);
        foreach (var window in overlays)
        {
            // Ghost mode keeps the ink on screen with every click passing through; without it the
            // overlays go away until the logo is clicked.
            if (settings.GhostMode) NativeMethods.SetClickThrough(window, true);
            else window.Hide();
        }
    }

    public void ActivateOverlays()
    {
        if (hidden) { BusyAction?.Invoke(); return; }
        toolbar?.SetMinimized(false);
        foreach (var window in overlays)
        {
            window.Show();
            // Ghost mode let every click through; the overlays take clicks on their ink again.
            NativeMethods.SetClickThrough(window, false);
        }
        if (toolbar == null) return;
        toolbar.Show();
        NativeMethods.BringToTopmost(toolbar);
        toolbar.RefreshState();
    }

    private void RaiseControls()
    {
        if (capturing || hidden) return;
        NativeMethods.ReassertTopmostWindows();
        if (editor != null) NativeMethods.BringToTopmost(editor);
    }

    private void HideToolbar()
    {
        if (status != null) status.IsOpen = false;
        if (toolbar == null) return;
        foreach (var menu in toolbar.GetAllMenus()) menu.IsOpen = false;
        toolbar.HidePopup();
        toolbar.Hide();
    }

    public void HideOverlay()
    {
        hidden = true;
        HideToolbar();
        foreach (var window in overlays) window.Hide();
    }

    public void ShowOverlay()
    {
        hidden = false;
        ActivateOverlays();
    }

    public void ReportStatus(string text)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess()) { dispatcher.BeginInvoke(new Action(() => ReportStatus(text))); return; }
        AppStorage.LogInfo(text);
        if (toolbar == null || !toolbar.IsVisible || !settings.Notifications || capturing) return;
        if (status == null)
        {
            statusText = UiFactory.CreateTextBlock(text, 13, null);
            statusText.Margin = new Thickness(0);
            statusText.MaxWidth = 360;
            status = new Popup
            {
                PlacementTarget = toolbar, Placement = PlacementMode.Right, HorizontalOffset = 6, AllowsTransparency = true,
                Child = new Border { Child = statusText, Background = UiFactory.WindowBackgroundBrush, BorderBrush = UiFactory.TooltipBorderBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 6, 12, 6), IsHitTestVisible = false }
            };
            statusTimer.Tick += delegate { statusTimer.Stop(); status.IsOpen = false; };
        }
        statusText!.Text = text;
        // Reopening places the popup beside the toolbar where it is now.
        status.IsOpen = false;
        status.IsOpen = true;
        statusTimer.Stop();
        statusTimer.Start();
    }

    private bool SaveNow()
    {
        dirty = false;
        lastSave = DateTime.UtcNow;
        try
        {
            AppStorage.SaveJson(SettingsPath(), settings);
            if (settings.RememberSession) foreach (var window in overlays) AppStorage.SaveJson(SessionPath(window.HostScreen()), window.GetInkLayer().Document.GetItems());
            return true;
        }
        catch (Exception exception)
        {
            AppStorage.LogError(exception);
            ReportStatus(StringTable.GetString526() + StringTable.GetString473() + StringTable.GetString148() + exception.Message);
            return false;
        }
    }

    public void SaveSettings()
    {
        if (SaveNow()) ReportStatus(StringTable.GetString712());
    }

    public void Quit()
    {
        if (quitting) return;
        quitting = true;
        SaveNow();
        Application.Current.Shutdown();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = quitting = true;
        timer?.Stop();
        statusTimer.Stop();
        if (dirty) SaveNow();
        // Shutdown may have closed the windows already; a second close must not stop the rest.
        static void Try(Action action) { try { action(); } catch (Exception exception) { AppStorage.LogError(exception); } }
        Try(() => hotkeys?.Dispose());
        if (status != null) status.IsOpen = false;
        foreach (var window in new Window?[] { editor, halo, toolbar }.Concat(overlays)) Try(() => window?.Close());
    }
}
