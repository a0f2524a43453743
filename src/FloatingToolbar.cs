/*
 * Builds a borderless, always-on-top floating toolbar window whose buttons, palette, size slider
 * and menus forward the user's choices to the OverlayController passed in. The constructor
 * assembles the whole layout once, and RefreshState later reads the controller's current tool and
 * settings back into those controls: highlights, enabled states, slider range and captions. The
 * logo acts as the drag handle, persisting the window position into the shared settings, and in
 * minimized mode it also serves as the button that restores the overlays. Two context menus and
 * one MenuWindow hang off the toolbar, and the open paths close the others first so at most one of
 * them shows. Closing the window is cancelled unless the controller reports that it is quitting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using App.Resources;
using IxsaZo;

namespace AddOns
{
public sealed class FloatingToolbar : Window
{
    /// <summary>
    /// Controller that owns all tool, color, size and board state; the toolbar reads from it and
    /// sends actions to it, but keeps no copy of that state.
    /// </summary>
    private readonly OverlayController _owner;
    /// <summary>
    /// One button per tool, filled by AddToolButton, so RefreshState can give the active tool the
    /// accent background.
    /// </summary>
    private readonly Dictionary<Tool, Button> _toolButtons = new();
    /// <summary>
    /// Palette buttons keyed by their color string; RefreshState compares these keys
    /// case-insensitively with the current pen or halo color to mark the selected swatch.
    /// </summary>
    private readonly Dictionary<string, Button> _swatches = new();
    private readonly TextBlock _sizeLabel;
    private readonly Image _logo;
    private readonly Button _paletteButton;
    private readonly Button _pickerButton;
    private readonly StackPanel _tools;
    private readonly Slider _slider;
    private readonly ContextMenu _paletteMenu;
    private readonly ContextMenu _boardMenu;
    private readonly MenuWindow _menu;
    private readonly Button _fadingButton;
    /// <summary>
    /// Set only through SetMinimized; RefreshState reapplies it and DragEnd and ToolbarClosing
    /// branch on it.
    /// </summary>
    private bool _minimized;
    /// <summary>
    /// True while RefreshState writes the slider's range and value, so SliderChanged does not treat
    /// those programmatic changes as user edits and write them back into the settings.
    /// </summary>
    private bool _restoring;
    /// <summary>
    /// Becomes true once a press on the logo has turned into a drag or a double-click, so DragEnd
    /// can tell a plain click apart.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Press position relative to the window, used to measure the 5-unit drag threshold in
    /// DragMove.
    /// </summary>
    private Point _dragStart;

    public bool IsMinimized() { return _minimized; }

    public FloatingToolbar(OverlayController owner)
    {
        _owner = owner;
        Title = StringTable.GetString11();
        Icon = _owner.GetOverlayIcon();
        Width = 92;
        SizeToContent = SizeToContent.Height;
        // Leaves 24 units below the work-area height; content taller than that scrolls inside the
        // ScrollViewer instead of running off screen.
        MaxHeight = SystemParameters.WorkArea.Height - 24;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = true;
        // Showing the toolbar does not take keyboard focus away from the window the user is
        // working in.
        ShowActivated = false;
        // The saved position may lie off the current screens; ToolbarLoaded clamps it to the work
        // area once the window has loaded.
        Left = _owner.GetSettings().ToolbarX;
        Top = _owner.GetSettings().ToolbarY;

        var outer = new Border
        {
            CornerRadius = new CornerRadius(15),
            Background = UiFactory.WindowBackgroundBrush,
            BorderBrush = ShapeRenderer.CreateBrush(StringTable.GetString448()),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6)
        };
        var panel = new StackPanel();
        outer.Child = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Content = outer;

        _tools = new StackPanel();
        _logo = new Image
        {
            Source = _owner.GetOverlayIcon(),
            Width = 44,
            Height = 44,
            Cursor = Cursors.SizeAll,
            Margin = new Thickness(0, 1, 0, 5),
            ToolTip = StringTable.GetString449()
        };
        // The logo is the only drag surface; the three handlers share _dragStart, _dragging and
        // the mouse capture.
        _logo.MouseLeftButtonDown += DragBegin;
        _logo.MouseMove += DragMove;
        _logo.MouseLeftButtonUp += DragEnd;
        panel.Children.Add(_logo);
        panel.Children.Add(_tools);

        _boardMenu = CreateMenu();
        // Each board entry closes the menu and runs its action later on the dispatcher, with
        // failures logged and reported as a status message (see AddMenuButton).
        AddMenuButton(_boardMenu, StringTable.GetString60(), delegate { _owner.SetBoardBackground(StringTable.GetString63()); });
        AddMenuButton(_boardMenu, StringTable.GetString61(), delegate { _owner.SetBoardBackground(StringTable.GetString64()); });
        AddMenuButton(_boardMenu, StringTable.GetString59(), _owner.ClearBoardBackground);

        // Two-column grid: the tool buttons first, in the order added below, followed by clear,
        // undo and redo.
        var toolGrid = new UniformGrid { Columns = 2 };
        _tools.Children.Add(toolGrid);

        // Local helper so each tool button captures its own tool value and is also registered in
        // _toolButtons.
        void AddToolButton(Tool tool, string symbol, string name)
        {
            var button = ButtonFor(symbol, delegate
            {
                // The Mouse button does not change the tool here: ClearBoardBackground clears the
                // board background and then returns to the Mouse tool.
                if (tool == Tool.Mouse)
                {
                    _owner.ClearBoardBackground();
                    return;
                }
                _owner.ChangeTool(tool);
                if (tool == Tool.Emoji) _owner.ReportStatus(StringTable.GetString674());
            }, name);
            _toolButtons[tool] = button;
            toolGrid.Children.Add(button);
        }

        AddToolButton(Tool.Mouse, StringTable.GetString422(), StringTable.GetString450());
        AddToolButton(Tool.Pen, StringTable.GetString35(), StringTable.GetString451());
        AddToolButton(Tool.Arrow, StringTable.GetString104(), StringTable.GetString104());
        AddToolButton(Tool.Rectangle, StringTable.GetString105(), StringTable.GetString105());
        AddToolButton(Tool.Ellipse, StringTable.GetString106(), StringTable.GetString452());
        AddToolButton(Tool.Line, StringTable.GetString103(), StringTable.GetString103());
        AddToolButton(Tool.Highlighter, StringTable.GetString102(), StringTable.GetString102());
        AddToolButton(Tool.Select, StringTable.GetString453(), StringTable.GetString454());
        AddToolButton(Tool.Text, StringTable.GetString67(), StringTable.GetString455());
        AddToolButton(Tool.Emoji, StringTable.GetString74(), StringTable.GetString456());
        AddToolButton(Tool.Eraser, StringTable.GetString400(), StringTable.GetString457());

        var clear = ButtonFor(StringTable.GetString56(), _owner.ClearBoard, StringTable.GetString458());
        clear.Foreground = ShapeRenderer.CreateBrush(StringTable.GetString5());
        toolGrid.Children.Add(clear);
        toolGrid.Children.Add(ButtonFor(StringTable.GetString53(), _owner.UndoStroke, StringTable.GetString459()));
        toolGrid.Children.Add(ButtonFor(StringTable.GetString54(), _owner.RedoStroke, StringTable.GetString460()));

        _paletteMenu = CreateMenu();
        // Four columns of 36-wide buttons with 3-unit margins on each side come to 4 × 42 = 168,
        // which fits inside the fixed 176 width.
        var swatchGrid = new UniformGrid { Columns = 4, Width = 176 };
        // StaysOpenOnClick keeps the menu item from closing the menu on its own; each swatch
        // closes the menu itself after applying its color.
        var swatchItem = new MenuItem { Style = (Style)FindResource(StringTable.GetString112()), Header = swatchGrid, StaysOpenOnClick = true };
        _paletteMenu.Items.Add(swatchItem);

        foreach (var color in new[] { StringTable.GetString116(), StringTable.GetString117(), StringTable.GetString461(), StringTable.GetString462(), StringTable.GetString463(), StringTable.GetString464(), StringTable.GetString465(), StringTable.GetString466() })
        {
            var button = UiFactory.CreateButton(StringTable.GetString33(), delegate
            {
                // The same swatches serve two settings: with the Mouse tool they recolor the halo,
                // otherwise the pen.
                if (_owner.GetTool() == Tool.Mouse) _owner.SetHaloColor(color);
                else _owner.SetPenColor(color);
                _paletteMenu.IsOpen = false;
            }, StringTable.GetString47() + color);
            button.Background = ShapeRenderer.CreateBrush(color);
            button.Height = 34;
            button.Width = 36;
            button.Padding = new Thickness(0);
            button.Margin = new Thickness(3);
            // Keyed by the color string so RefreshState can look the color up again and outline
            // the current one.
            _swatches[color] = button;
            swatchGrid.Children.Add(button);
        }

        _pickerButton = UiFactory.CreateButton(StringTable.GetString270(), delegate
        {
            _paletteMenu.IsOpen = false;
            // Deferred so the palette popup has closed before picking from the window begins; the
            // Mouse tool picks the halo color, any other tool the pen color.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                if (_owner.GetTool() == Tool.Mouse)
                {
                    _owner.PickHaloColorFromWindow(this);
                    return;
                }
                _owner.PickColorFromWindow(this);
            }));
        }, StringTable.GetString467());
        _paletteMenu.Items.Add(new MenuItem { Style = (Style)FindResource(StringTable.GetString112()), Header = _pickerButton, StaysOpenOnClick = true });

        // The lambda reads the _paletteButton field at click time, when it has already been
        // assigned.
        _paletteButton = ButtonFor(StringTable.GetString468(), delegate { OpenMenu(_paletteMenu, _paletteButton); }, StringTable.GetString469());
        _tools.Children.Add(_paletteButton);

        _sizeLabel = UiFactory.CreateTextBlock(StringTable.GetString33(), 10, UiFactory.TooltipBorderBrush);
        _sizeLabel.TextAlignment = TextAlignment.Center;
        _sizeLabel.Margin = new Thickness(0, 2, 0, 0);
        _tools.Children.Add(_sizeLabel);
        // The 1–80 range and the pen Size match what RefreshState applies for drawing tools;
        // RefreshState replaces both for the Mouse, Text and Emoji tools.
        _slider = new Slider { Minimum = 1, Maximum = 80, Value = _owner.GetSettings().Size, Margin = new Thickness(1, 0, 1, 2) };
        _slider.ValueChanged += SliderChanged;
        _tools.Children.Add(_slider);

        // Secondary actions live in a separate MenuWindow, opened by Toggle from the more button,
        // a right-click or the context-menu keys.
        _menu = new MenuWindow(this, _owner);
        _menu.AddItem(StringTable.GetString62(), delegate { _owner.TakeScreenshot(false); });
        _menu.AddItem(StringTable.GetString470(), delegate { _owner.TakeScreenshot(true); });
        _menu.AddItem(StringTable.GetString180(), delegate { _owner.OpenTextEditor(StringTable.GetString166()); });
        _menu.AddItem(StringTable.GetString471(), delegate { _owner.OpenTextEditor(StringTable.GetString74()); });
        _menu.AddItem(StringTable.GetString472(), delegate { _owner.OpenTextEditor(StringTable.GetString168()); });
        _menu.AddSeparator();
        // The fading setting is flipped inside ChangeSettings; RefreshState then updates this
        // button's caption.
        _fadingButton = _menu.AddItem(StringTable.GetString199(), delegate { _owner.ChangeSettings(delegate { _owner.GetSettings().Fading = !_owner.GetSettings().Fading; }); });
        _menu.AddItem(StringTable.GetString44(), delegate { _owner.OpenTextEditor(StringTable.GetString44()); });
        _menu.AddItem(StringTable.GetString473(), _owner.SaveSettings);
        _menu.AddSeparator();
        _menu.AddItem(StringTable.GetString4(), _owner.Quit);

        var bottomGrid = new UniformGrid { Columns = 2 };
        // Declared first and assigned afterwards because the lambda refers to the button itself,
        // which C# allows only for a variable that is already definitely assigned.
        Button boardButton = null;
        boardButton = ButtonFor(StringTable.GetString201(), delegate { OpenMenu(_boardMenu, boardButton); }, StringTable.GetString474());
        bottomGrid.Children.Add(boardButton);
        var moreButton = ButtonFor(StringTable.GetString475(), delegate { Toggle(); }, StringTable.GetString476());
        bottomGrid.Children.Add(moreButton);
        _tools.Children.Add(bottomGrid);

        // A right-click anywhere on the toolbar that is not handled by a control opens or closes
        // the menu window, and is marked handled.
        MouseRightButtonUp += delegate(object sender, MouseButtonEventArgs eventArgs) { Toggle(); eventArgs.Handled = true; };
        PreviewKeyDown += ToolbarKeyDown;
        LocationChanged += ToolbarLocationChanged;
        Loaded += ToolbarLoaded;
        Closing += ToolbarClosing;
    }

    /// <summary>
    /// Shared factory for the palette and board menus; every time either one opens, the topmost
    /// state of the windows is reasserted so the menu is not left behind other topmost windows.
    /// </summary>
    private ContextMenu CreateMenu()
    {
        var menu = new ContextMenu();
        menu.Style = (Style)FindResource(StringTable.GetString107());
        menu.Background = UiFactory.WindowBackgroundBrush;
        menu.Foreground = Brushes.White;
        menu.BorderBrush = UiFactory.TooltipBorderBrush;
        menu.Padding = new Thickness(5);
        menu.Opened += delegate { NativeMethods.ReassertTopmostWindows(); };
        return menu;
    }

    /// <summary>
    /// Adds an icon-and-text button as a board menu entry. A click closes the menu and queues the
    /// action at Normal priority, so the menu is gone before the action runs; an exception is
    /// logged and shown in the status as a message built from the entry text and the exception
    /// message.
    /// </summary>
    private Button AddMenuButton(ContextMenu menu, string text, Action run)
    {
        var button = UiFactory.CreateButton(text, delegate
        {
            menu.IsOpen = false;
            Dispatcher.BeginInvoke(new Action(delegate
            {
                try { run(); }
                catch (Exception exception) { AppStorage.LogError(exception); _owner.ReportStatus(StringTable.GetString526() + text + StringTable.GetString148() + exception.Message); }
            }), DispatcherPriority.Normal);
        }, text);
        // The entry already shows its text as a label, so the tooltip set by CreateButton is
        // removed.
        button.ToolTip = null;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.MinWidth = 180;
        button.Height = 36;
        button.Margin = new Thickness(0);
        button.Background = Brushes.Transparent;
        button.BorderThickness = new Thickness(0);
        button.Content = CreateLabeledIcon(text, text);
        button.Padding = new Thickness(8, 5, 8, 5);
        // StaysOpenOnClick and a non-focusable item leave the click to the inner button, which
        // closes the menu itself.
        var item = new MenuItem { Style = (Style)FindResource(StringTable.GetString112()), Header = button, StaysOpenOnClick = true, Focusable = false, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch };
        menu.Items.Add(item);
        return button;
    }

    /// <summary>
    /// Shows one context menu to the right of the button that opened it, after hiding the menu
    /// window and closing the other context menu.
    /// </summary>
    private void OpenMenu(ContextMenu menu, FrameworkElement target)
    {
        _menu.Hide();
        foreach (var other in GetAllMenus()) if (other != menu) other.IsOpen = false;
        menu.PlacementTarget = target;
        menu.Placement = PlacementMode.Right;
        menu.IsOpen = true;
    }

    internal MenuWindow GetContextPopup() { return _menu; }

    /// <summary>
    /// Pressing the same trigger again closes the menu window. Otherwise it closes the context
    /// menus and calls RefreshState first, so captions such as the fading entry are current when
    /// ShowAt displays it.
    /// </summary>
    internal void Toggle()
    {
        if (_menu.IsVisible) { _menu.Hide(); return; }
        foreach (var menu in GetAllMenus()) menu.IsOpen = false;
        RefreshState();
        _menu.ShowAt();
    }

    internal void HidePopup() { _menu.Hide(); }

    /// <summary>
    /// Creates a square 36-high button and replaces the placeholder content passed to CreateButton
    /// with the vector icon for the symbol.
    /// </summary>
    private Button ButtonFor(string symbol, Action run, string tip)
    {
        var button = UiFactory.CreateButton(StringTable.GetString33(), run, tip);
        button.Content = CreateToolIcon(symbol);
        button.Height = 36;
        button.MinHeight = 36;
        button.Margin = new Thickness(1);
        button.Padding = new Thickness(0);
        button.FontSize = 21;
        return button;
    }

    /// <summary>
    /// Icon and caption side by side; hit testing is turned off so clicks reach the enclosing
    /// button.
    /// </summary>
    internal static FrameworkElement CreateLabeledIcon(string symbol, string title)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, IsHitTestVisible = false };
        var icon = CreateToolIcon(symbol);
        icon.Margin = new Thickness(0, 0, 12, 0);
        panel.Children.Add(icon);
        var caption = UiFactory.CreateTextBlock(title, 13, null);
        caption.Margin = new Thickness(0);
        caption.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(caption);
        return panel;
    }

    /// <summary>
    /// Maps a symbol string to path geometry by comparing it with table strings in order, first
    /// match wins, with a fallback geometry for anything unmatched. The stroke is bound to a
    /// property of the nearest enclosing Button, so the icon follows that button's brush, for
    /// example the color applied to the palette button.
    /// </summary>
    internal static FrameworkElement CreateToolIcon(string symbol)
    {
        string data;
        if (symbol == StringTable.GetString422()) data = StringTable.GetString477();
        else if (symbol == StringTable.GetString35()) data = StringTable.GetString478();
        else if (symbol == StringTable.GetString104()) data = StringTable.GetString479();
        else if (symbol == StringTable.GetString105()) data = StringTable.GetString480();
        else if (symbol == StringTable.GetString106()) data = StringTable.GetString481();
        else if (symbol == StringTable.GetString103()) data = StringTable.GetString482();
        else if (symbol == StringTable.GetString102()) data = StringTable.GetString483();
        else if (symbol == StringTable.GetString453()) data = StringTable.GetString484();
        else if (symbol == StringTable.GetString67()) data = StringTable.GetString485();
        else if (symbol == StringTable.GetString74()) data = StringTable.GetString486();
        else if (symbol == StringTable.GetString400()) data = StringTable.GetString487();
        else if (symbol == StringTable.GetString56()) data = StringTable.GetString488();
        else if (symbol == StringTable.GetString53()) data = StringTable.GetString489();
        else if (symbol == StringTable.GetString54()) data = StringTable.GetString490();
        else if (symbol == StringTable.GetString201()) data = StringTable.GetString491();
        else if (symbol == StringTable.GetString475()) data = StringTable.GetString492();
        else if (symbol == StringTable.GetString62()) data = StringTable.GetString493();
        else if (symbol == StringTable.GetString470()) data = StringTable.GetString494();
        else if (symbol == StringTable.GetString180()) data = StringTable.GetString495();
        else if (symbol == StringTable.GetString471()) data = StringTable.GetString486();
        else if (symbol == StringTable.GetString472()) data = StringTable.GetString496();
        else if (symbol == StringTable.GetString199()) data = StringTable.GetString497();
        else if (symbol == StringTable.GetString44()) data = StringTable.GetString498();
        else if (symbol == StringTable.GetString473()) data = StringTable.GetString499();
        else if (symbol == StringTable.GetString4()) data = StringTable.GetString500();
        else if (symbol == StringTable.GetString60() || symbol == StringTable.GetString61()) data = StringTable.GetString491();
        else if (symbol == StringTable.GetString59()) data = StringTable.GetString501();
        else data = StringTable.GetString502();

        // Geometry.Parse throws on path markup it cannot read, so every table string reached here
        // must be valid path data.
        var path = new Path { Data = Geometry.Parse(data) };
        path.StrokeThickness = 1.8;
        path.StrokeStartLineCap = PenLineCap.Round;
        path.StrokeEndLineCap = PenLineCap.Round;
        path.StrokeLineJoin = PenLineJoin.Round;
        var brush = new Binding(StringTable.GetString503()) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) };
        path.SetBinding(Shape.StrokeProperty, brush);
        // Only the palette symbol is filled as well as stroked.
        if (symbol == StringTable.GetString468()) path.SetBinding(Shape.FillProperty, brush);
        var sprite = new Canvas { Width = 24, Height = 24, IsHitTestVisible = false };
        sprite.Children.Add(path);
        // The two board-background entries draw a small filled rectangle, inserted at index 0 so
        // it is drawn beneath the outline path.
        if (symbol == StringTable.GetString60() || symbol == StringTable.GetString61())
        {
            var swatch = new Rectangle { Width = 14, Height = 11, Fill = symbol == StringTable.GetString60() ? Brushes.White : ShapeRenderer.CreateBrush(StringTable.GetString504()) };
            Canvas.SetLeft(swatch, 5);
            Canvas.SetTop(swatch, 5);
            sprite.Children.Insert(0, swatch);
        }
        // The 24×24 drawing canvas is scaled uniformly down to 22×22.
        return new Viewbox { Width = 22, Height = 22, Stretch = Stretch.Uniform, Child = sprite, IsHitTestVisible = false };
    }

    /// <summary>
    /// Lists only the two context menus; the MenuWindow is checked and hidden separately by every
    /// caller.
    /// </summary>
    internal IEnumerable<ContextMenu> GetAllMenus() { return new[] { _paletteMenu, _boardMenu }; }

    internal bool IsAnyPanelOpen() { return GetAllMenus().Any(delegate(ContextMenu menu) { return menu.IsOpen; }) || _menu.IsVisible; }

    /// <summary>
    /// Closes all menus, then collapses or restores the tool area. A minimized logo uses the saved
    /// size clamped to 28–80, for example 100 becomes 80 and the window 94 wide; restored, it goes
    /// back to 44 and 92. Clamping is skipped before load, when ToolbarLoaded will do it.
    /// </summary>
    public void SetMinimized(bool value)
    {
        _minimized = value;
        foreach (var menu in GetAllMenus())
        {
            menu.IsOpen = false;
        }
        _menu.Hide();
        _tools.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        _logo.Width = _logo.Height = value ? Math.Clamp(_owner.GetSettings().MinimizedLogoSize, 28d, 80d) : 44;
        Width = value ? _logo.Width + 14 : 92;
        _logo.ToolTip = value ? StringTable.GetString505() : StringTable.GetString449();
        if (IsLoaded) NativeMethods.ClampToWorkArea(this);
    }

    /// <summary>
    /// Builds the slider caption as a tool-dependent prefix, the rounded value and a suffix.
    /// Math.Round rounds halves to even, so 12.5 shows as 12 and 13.5 as 14.
    /// </summary>
    private void UpdateText()
    {
        string prefix;
        if (_owner.GetTool() == Tool.Mouse)
        {
            prefix = StringTable.GetString506();
        }
        else
        {
            var tool = _owner.GetTool();
            prefix = tool == Tool.Text || tool == Tool.Emoji ? StringTable.GetString509() : tool == Tool.Eraser ? StringTable.GetString508() : StringTable.GetString507();
        }
        _sizeLabel.Text = prefix + Math.Round(_slider.Value) + StringTable.GetString510();
    }

    /// <summary>
    /// Pulls the controller's current tool and settings back into every control. Call it after any
    /// change made elsewhere, because the toolbar keeps no state of its own beyond minimization and
    /// drag tracking.
    /// </summary>
    public void RefreshState()
    {
        foreach (var entry in _toolButtons)
        {
            entry.Value.Background = entry.Key == _owner.GetTool() ? UiFactory.AccentBrush : UiFactory.ControlBackgroundBrush;
        }
        var mouseMode = _owner.GetTool() == Tool.Mouse;
        var colorMenu = mouseMode;
        if (!colorMenu)
        {
            var current = _owner.GetTool();
            // Relies on the declared order of Tool: every member after Mouse and before Select
            // enables the palette, as does Emoji.
            colorMenu = (current > Tool.Mouse && current < Tool.Select) || current == Tool.Emoji;
        }
        // With Select, colors can be changed only when an item is selected, it is not locked and
        // its kind differs from one excluded kind.
        if (!colorMenu && _owner.GetTool() == Tool.Select)
        {
            var selected = _owner.PrimaryCanvas?.GetInkLayer().SelectedItem;
            colorMenu = selected != null && !selected.Locked && selected.Kind != StringTable.GetString68();
        }
        // The palette shows the halo color in Mouse mode and the pen color otherwise; that color
        // is also applied to the palette button's foreground.
        var color = mouseMode ? _owner.GetSettings().HaloColor : _owner.GetSettings().Color;
        foreach (var entry in _swatches)
        {
            var name = entry.Key;
            var button = entry.Value;
            var selectedColor = string.Equals(name, color, StringComparison.OrdinalIgnoreCase);
            button.IsEnabled = colorMenu;
            if (button.ToolTip is ToolTip chipTip) chipTip.Content = (mouseMode ? StringTable.GetString511() : StringTable.GetString47()) + name;
            AutomationProperties.SetName(button, (mouseMode ? StringTable.GetString511() : StringTable.GetString47()) + name);
            button.BorderThickness = new Thickness(selectedColor ? 3 : 1);
            button.BorderBrush = selectedColor ? ShapeRenderer.CreateBrush(StringTable.GetString513()) : ShapeRenderer.CreateBrush(StringTable.GetString512());
        }
        _paletteButton.IsEnabled = _pickerButton.IsEnabled = colorMenu;
        _paletteButton.Foreground = ShapeRenderer.CreateBrush(color);
        if (_paletteButton.ToolTip is ToolTip paletteTip) paletteTip.Content = (mouseMode ? StringTable.GetString515() : StringTable.GetString514()) + StringTable.GetString27() + color;
        _fadingButton.Content = CreateLabeledIcon(StringTable.GetString199(), _owner.GetSettings().Fading ? StringTable.GetString517() : StringTable.GetString516());
        var activeTool = _owner.GetTool();
        var textTool = activeTool == Tool.Text || activeTool == Tool.Emoji;
        // Minimum is set before Maximum and the value last. For example, switching from Mouse
        // (20–200) to Pen (1–80) lowers the minimum, then the maximum coerces a halo value above
        // 80 down to 80, and finally the saved Size replaces it; _restoring keeps each of those
        // value changes out of the settings.
        _restoring = true;
        _slider.Minimum = mouseMode ? 20 : textTool ? 12 : 1;
        _slider.Maximum = mouseMode ? 200 : textTool ? 100 : 80;
        _slider.Value = mouseMode ? _owner.GetSettings().HaloSize : textTool ? _owner.GetSettings().TextSize : _owner.GetSettings().Size;
        // The slider stays visible but is disabled for Select, Emoji and Eraser; Emoji still has
        // its text-size range and value loaded.
        _slider.IsEnabled = !(activeTool == Tool.Select || activeTool == Tool.Emoji || activeTool == Tool.Eraser);
        _slider.ToolTip = mouseMode ? StringTable.GetString519() : textTool ? StringTable.GetString518() : StringTable.GetString195();
        UpdateText();
        _restoring = false;
        // Reapplies minimization so that the tool area stays collapsed after a refresh.
        if (_minimized) SetMinimized(true);
    }

    private void DragBegin(object sender, MouseButtonEventArgs eventArgs)
    {
        _dragStart = eventArgs.GetPosition(this);
        _dragging = false;
        // A double-click on the restored toolbar toggles ghost mode instead of starting a drag;
        // when minimized, double-clicks are handled as ordinary presses.
        if (!_minimized && eventArgs.ClickCount == 2)
        {
            _dragging = true;
            _owner.ToggleGhostMode();
            eventArgs.Handled = true;
            return;
        }
        // Capturing keeps MouseMove events coming to the logo until the threshold is crossed or
        // the button is released.
        _logo.CaptureMouse();
        eventArgs.Handled = true;
    }

    private void DragMove(object sender, MouseEventArgs eventArgs)
    {
        if (!_logo.IsMouseCaptured || eventArgs.LeftButton != MouseButtonState.Pressed) return;
        // Waits for more than 5 units of movement, for example a press at (10,10) starts a drag
        // only once the pointer is beyond (13,14). Capture is released first because
        // Window.DragMove runs its own move loop and returns only after the button is released, so
        // the position read afterwards is the final one.
        if ((eventArgs.GetPosition(this) - _dragStart).Length > 5)
        {
            _dragging = true;
            _logo.ReleaseMouseCapture();
            DragMove();
            NativeMethods.ClampToWorkArea(this);
            _owner.GetSettings().ToolbarX = Left;
            _owner.GetSettings().ToolbarY = Top;
            _owner.MarkSettingsDirty();
        }
    }

    private void DragEnd(object sender, MouseButtonEventArgs eventArgs)
    {
        _logo.ReleaseMouseCapture();
        // A plain click on the minimized logo, one that never turned into a drag, activates the
        // overlays.
        if (_minimized && !_dragging) _owner.ActivateOverlays();
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Routes user slider edits to the setting that the current tool uses, and ignores the changes
    /// RefreshState makes while _restoring is set. Halo edits trigger a redraw, and both halo and
    /// text edits mark the settings dirty; pen sizes go through SetPenSize.
    /// </summary>
    private void SliderChanged(object sender, RoutedPropertyChangedEventArgs<double> eventArgs)
    {
        if (!_restoring)
        {
            var tool = _owner.GetTool();
            if (tool == Tool.Mouse)
            {
                _owner.GetSettings().HaloSize = _slider.Value;
                _owner.GetHaloWindow().RequestRedraw();
                _owner.MarkSettingsDirty();
            }
            else if (tool == Tool.Text || tool == Tool.Emoji) { _owner.GetSettings().TextSize = _slider.Value; _owner.MarkSettingsDirty(); }
            else _owner.SetPenSize(_slider.Value);
            UpdateText();
        }
    }

    private void ToolbarLoaded(object sender, RoutedEventArgs eventArgs)
    {
        NativeMethods.ClampToWorkArea(this);
    }

    private void ToolbarLocationChanged(object sender, EventArgs eventArgs)
    {
        // Keeps the settings in step with every move, including ones made by clamping, but does
        // not mark them dirty; DragMove does that after a user drag.
        _owner.GetSettings().ToolbarX = Left;
        _owner.GetSettings().ToolbarY = Top;
    }

    private void ToolbarKeyDown(object sender, KeyEventArgs eventArgs)
    {
        // Both the Apps key and Shift+F10 open or close the menu window, mirroring the right-click
        // behavior.
        if (eventArgs.Key == Key.Apps || (eventArgs.Key == Key.F10 && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)))
        {
            Toggle();
            eventArgs.Handled = true;
        }
    }

    /// <summary>
    /// Unless the app is quitting, closing is cancelled, the tool returns to Mouse, and a visible,
    /// restored toolbar toggles ghost mode.
    /// </summary>
    private void ToolbarClosing(object sender, System.ComponentModel.CancelEventArgs eventArgs)
    {
        if (!_owner.GetIsQuitting())
        {
            eventArgs.Cancel = true;
            _owner.ChangeTool(Tool.Mouse);
            if (IsVisible && !_minimized) _owner.ToggleGhostMode();
        }
    }
}
}
