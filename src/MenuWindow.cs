/*
 * Builds a borderless, topmost popup menu of command buttons that opens beside a floating toolbar.
 * Callers add entries with AddItem and AddSeparator, then call ShowAt, which places the window to
 * the toolbar's right and focuses a button. Choosing an entry, pressing the close button or
 * pressing Escape hides the window rather than closing it, so the same instance can be shown
 * again. Entry actions run after the hide, and their failures are logged and reported through the
 * overlay controller's status instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Resources;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Orientation = System.Windows.Controls.Orientation;

namespace AddOns;

public sealed class MenuWindow : Window
{
    private readonly FloatingToolbar owner;
    private readonly OverlayController controller;
    private readonly StackPanel list = new() { Orientation = Orientation.Vertical };
    /// <summary>
    /// Entries are keyed by their label text. Adding a second entry with the same text replaces the
    /// earlier lookup, but both buttons stay in the list.
    /// </summary>
    private readonly Dictionary<string, Button> buttons = new();

    /// <summary>
    /// Hands out the live dictionary itself, so any change a caller makes also changes which button
    /// ShowAt focuses.
    /// </summary>
    internal Dictionary<string, Button> GetButtons()
    {
        return buttons;
    }

    public MenuWindow(FloatingToolbar window, OverlayController overlay)
    {
        owner = window;
        controller = overlay;
        Title = StringTable.GetString0();
        Width = 252; SizeToContent = SizeToContent.Height; WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; Topmost = true;
        Background = UiFactory.WindowBackgroundBrush; Foreground = Brushes.White;

        // Height is capped and the list scrolls, so a small monitor cannot clip the
        // lowest entries off the bottom of the screen.
        var border = new Border { BorderBrush = UiFactory.TooltipBorderBrush, BorderThickness = new Thickness(1), Padding = new Thickness(6) };
        border.Child = new ScrollViewer
        {
            Content = list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 520
        };
        Content = border;
        // Close is a compact button in its own right-aligned row above the command list.
        var head = new DockPanel();
        // Hide, not Close, keeps the window reusable, because a closed WPF window cannot be shown
        // again.
        var close = UiFactory.CreateButton(StringTable.GetString1(), Hide, StringTable.GetString2());
        close.Width = 32; close.Padding = new Thickness(0); close.Margin = new Thickness(0);
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(UiFactory.CreateTextBlock(StringTable.GetString3(), 14, null));
        list.Children.Add(head);
        PreviewKeyDown += OnKeyDown;
    }

    public Button AddItem(string text, Action action)
    {
        var button = UiFactory.CreateButton(text, () =>
        {
            // The menu hides first and the action is queued on the dispatcher, so the action runs
            // after the click handler returns. An exception from it is logged and shown as a
            // status message naming the entry rather than escaping the click.
            Hide();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try { action(); }
                catch (Exception exception)
                {
                    AppStorage.LogError(exception);
                    controller.ReportStatus(StringTable.GetString526() + text + StringTable.GetString148() + exception.Message);
                }
            }));
        }, text);
        button.ToolTip = null; button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Height = 36; button.Margin = new Thickness(0);
        button.Background = Brushes.Transparent; button.BorderThickness = new Thickness(0);
        button.Content = FloatingToolbar.CreateLabeledIcon(text, text);
        button.Padding = new Thickness(8, 5, 8, 5);
        if (text == StringTable.GetString4())
        {
            button.Foreground = ShapeRenderer.CreateBrush(StringTable.GetString5());
        }
        list.Children.Add(button);
        buttons[text] = button;
        return button;
    }

    public void AddSeparator()
    {
        list.Children.Add(new Border { Height = 1, Background = UiFactory.TooltipBorderBrush, Margin = new Thickness(6, 5, 6, 5) });
    }

    internal void ShowAt()
    {
        Owner = owner;
        // Places the menu 6 pixels past the toolbar's right edge, top-aligned. For example, a
        // toolbar at Left 100 that is 60 wide puts the menu at Left 166.
        Left = owner.Left + owner.ActualWidth + 6;
        Top = owner.Top;
        Show();
        // Clamping comes after Show, once the height sized to content has been laid out, so a
        // toolbar near the screen edge does not push the menu off the work area.
        NativeMethods.ClampToWorkArea(this);
        NativeMethods.BringToTopmost(this);
        Activate();
        // At least one AddItem call must come first, since First throws on an empty dictionary.
        buttons.Values.First().Focus();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Hooked to PreviewKeyDown so Escape is seen before the focused button gets it. Marking it
        // handled stops further routing, and focus returns to the toolbar.
        if (e.Key == Key.Escape)
        {
            Hide(); owner.Activate(); e.Handled = true;
        }
    }
}
