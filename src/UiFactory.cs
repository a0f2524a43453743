/*
 * Builds WPF controls with a shared dark styling and connects each control's user events to
 * callbacks the caller supplies. Four static brushes are created once and reused by the factory
 * methods, while some border brushes are created anew on each call. The higher-level helpers are
 * built from the lower ones: CreateSlider and CreateSection use CreateTextBlock, and
 * ShowInputDialog assembles CreateTextBox, CreateButton and CreateWrapPanel inside a modal window.
 * Callbacks run from the controls' event handlers on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using App.Resources;

namespace AddOns;

public static class UiFactory
{
    /// <summary>
    /// These brushes are static, so one Brush instance backs every element that uses it.
    /// </summary>
    public static readonly Brush WindowBackgroundBrush = ShapeRenderer.CreateBrush(StringTable.GetString523());

    public static readonly Brush ControlBackgroundBrush = ShapeRenderer.CreateBrush(StringTable.GetString524());

    public static readonly Brush TooltipBorderBrush = ShapeRenderer.CreateBrush(StringTable.GetString525());

    public static readonly Brush AccentBrush = ShapeRenderer.CreateBrush(StringTable.GetString116());

    /// <summary>
    /// Text is white unless a color is given and always wraps; the 4 top and 8 bottom margin space
    /// out blocks stacked in a panel.
    /// </summary>
    public static TextBlock CreateTextBlock(string text, double fontSize = 13.0, Brush? color = null)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            Foreground = color ?? Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 8)
        };
    }

    /// <summary>
    /// The tooltip shows tip, or the button text when tip is null, and that same value becomes the
    /// automation name, so assistive tools read the hint.
    /// </summary>
    public static Button CreateButton(string text, Action action, string? tip = null)
    {
        Button button = new Button
        {
            Content = text,
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(3),
            Background = ControlBackgroundBrush,
            Foreground = Brushes.White,
            BorderBrush = ShapeRenderer.CreateBrush(StringTable.GetString520()),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            MinHeight = 32
        };
        ToolTip toolTip = new ToolTip
        {
            Content = tip ?? text,
            Background = WindowBackgroundBrush,
            Foreground = Brushes.White,
            BorderBrush = TooltipBorderBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 8, 12, 8),
            FontSize = 13.0,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Right,
            HorizontalOffset = 8.0,
            HasDropShadow = true
        };
        // ReassertTopmostWindows runs once as the tooltip opens and again queued at Loaded
        // priority, so the second call comes after the layout work that opening the tooltip
        // schedules.
        toolTip.Opened += delegate
        {
            NativeMethods.ReassertTopmostWindows();
            toolTip.Dispatcher.BeginInvoke(new Action(NativeMethods.ReassertTopmostWindows), DispatcherPriority.Loaded);
        };
        button.ToolTip = toolTip;
        // The delays are in milliseconds: the tooltip appears after 300 ms of hover, after 100 ms
        // when moving between tooltips, and stays for up to 15 s; it also shows on disabled
        // buttons.
        ToolTipService.SetInitialShowDelay(button, 300);
        ToolTipService.SetBetweenShowDelay(button, 100);
        ToolTipService.SetShowDuration(button, 15000);
        ToolTipService.SetShowOnDisabled(button, value: true);
        System.Windows.Automation.AutomationProperties.SetName(button, tip ?? text);
        // An exception thrown by the action is logged and shown in a message box instead of
        // escaping the click handler.
        button.Click += delegate
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                AppStorage.LogError(ex);
                System.Windows.MessageBox.Show(ex.Message, StringTable.GetString11(), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        };
        return button;
    }

    public static CheckBox CreateCheckBox(string text, bool isChecked, Action<bool> onChanged)
    {
        CheckBox checkBox = new CheckBox
        {
            Content = text,
            IsChecked = isChecked,
            Foreground = Brushes.White,
            Margin = new Thickness(3, 8, 3, 8)
        };
        // IsChecked is set in the initializer before these handlers are attached, so the starting
        // value does not trigger onChanged.
        checkBox.Checked += delegate
        {
            onChanged(true);
        };
        checkBox.Unchecked += delegate
        {
            onChanged(false);
        };
        return checkBox;
    }

    /// <summary>
    /// One line or fewer gives a 34-pixel minimum height with no wrapping or Enter; for example, 6
    /// lines give 6 * 24 = 144 pixels, plus wrapping and Enter.
    /// </summary>
    public static TextBox CreateTextBox(string text, int lines = 1)
    {
        return new TextBox
        {
            Text = text,
            Foreground = Brushes.White,
            Background = ControlBackgroundBrush,
            BorderBrush = ShapeRenderer.CreateBrush(StringTable.GetString521()),
            Padding = new Thickness(8),
            Margin = new Thickness(3),
            MinHeight = ((lines <= 1) ? 34 : (lines * 24)),
            AcceptsReturn = (lines > 1),
            TextWrapping = ((lines > 1) ? TextWrapping.Wrap : TextWrapping.NoWrap),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
    }

    /// <summary>
    /// ToList copies the items, so later changes to the source sequence do not show in the box.
    /// </summary>
    public static ComboBox CreateComboBox(IEnumerable<string> items, string selected, Action<string> onSelected)
    {
        ComboBox comboBox = new ComboBox
        {
            Margin = new Thickness(3.0, 5.0, 3.0, 8.0),
            MinHeight = 32.0,
            Padding = new Thickness(5.0),
            ItemsSource = items.ToList()
        };
        // If selected is not in the list, SelectedIndex stays -1 and the first item is picked; the
        // handler is attached afterwards, so this first selection does not call onSelected.
        comboBox.SelectedItem = selected;
        if (comboBox.SelectedIndex < 0)
        {
            comboBox.SelectedIndex = 0;
        }
        comboBox.SelectionChanged += delegate
        {
            // The pattern test skips a null selection, so onSelected only ever gets a string.
            if (comboBox.SelectedItem is string value)
            {
                onSelected(value);
            }
        };
        return comboBox;
    }

    /// <summary>
    /// The label shows the caption, a separator from StringTable and the value rounded to one
    /// decimal (3.14159 shows as 3.1), and it is refreshed on every change.
    /// </summary>
    public static FrameworkElement CreateSlider(string caption, double minimum, double maximum, double value, Action<double> onValueChanged)
    {
        var stackPanel = new StackPanel
        {
            Margin = new Thickness(3.0, 5.0, 3.0, 10.0)
        };
        TextBlock label = CreateTextBlock(caption + StringTable.GetString27() + Math.Round(value, 1), 12.0, TooltipBorderBrush);
        stackPanel.Children.Add(label);
        Slider slider = new Slider
        {
            Minimum = minimum,
            Maximum = maximum,
            Value = value,
            TickFrequency = 1.0,
            IsSnapToTickEnabled = (maximum - minimum > 10.0),
            Margin = new Thickness(3.0, 0.0, 3.0, 2.0)
        };
        slider.ValueChanged += delegate
        {
            label.Text = caption + StringTable.GetString27() + Math.Round(slider.Value, 1);
            onValueChanged(slider.Value);
        };
        stackPanel.Children.Add(slider);
        return stackPanel;
    }

    /// <summary>
    /// Elements are added in the order given; an empty call returns an empty panel.
    /// </summary>
    public static WrapPanel CreateWrapPanel(params UIElement[] elements)
    {
        WrapPanel wrapPanel = new WrapPanel();
        foreach (UIElement element in elements)
        {
            wrapPanel.Children.Add(element);
        }
        return wrapPanel;
    }

    /// <summary>
    /// The title comes first at 16 points, semibold, with a 16-pixel gap below it, followed by the
    /// elements in order inside a rounded border.
    /// </summary>
    public static Border CreateSection(string title, params UIElement[] elements)
    {
        var stackPanel = new StackPanel();
        TextBlock textBlock = CreateTextBlock(title, 16.0);
        textBlock.FontWeight = FontWeights.SemiBold;
        textBlock.Margin = new Thickness(3.0, 0.0, 0.0, 16.0);
        stackPanel.Children.Add(textBlock);
        foreach (UIElement child in elements)
        {
            stackPanel.Children.Add(child);
        }
        return new Border
        {
            Child = stackPanel,
            Padding = new Thickness(20.0),
            Margin = new Thickness(0.0, 0.0, 0.0, 16.0),
            Background = ControlBackgroundBrush,
            BorderBrush = ShapeRenderer.CreateBrush(StringTable.GetString164()),
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(14.0)
        };
    }

    /// <summary>
    /// Returns the entered text only when the confirming button closed the dialog; cancelling or
    /// closing the window returns null.
    /// </summary>
    public static string? ShowInputDialog(Window owner, string title, string initialText = "", bool multiline = false)
    {
        var window = new Window
        {
            Title = title,
            Owner = owner,
            Width = 440.0,
            Height = (multiline ? 320 : 180),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = WindowBackgroundBrush,
            Foreground = Brushes.White,
            ResizeMode = ResizeMode.CanResize,
            Topmost = true
        };
        var dockPanel = new DockPanel
        {
            Margin = new Thickness(16.0)
        };
        // In multiline mode the box gets 6 lines, a 144-pixel minimum height inside the 320-pixel
        // window.
        TextBox inputBox = CreateTextBox(initialText, multiline ? 6 : 1);
        WrapPanel actionButtons = CreateWrapPanel(CreateButton(StringTable.GetString101(), delegate
        {
            // Setting DialogResult on a window shown with ShowDialog closes it and becomes the
            // value ShowDialog returns.
            window.DialogResult = false;
        }), CreateButton(StringTable.GetString522(), delegate
        {
            window.DialogResult = true;
        }));
        // The buttons are docked at the bottom and added before the text box, because by default a
        // DockPanel's last child fills the remaining space.
        DockPanel.SetDock(actionButtons, Dock.Bottom);
        dockPanel.Children.Add(actionButtons);
        dockPanel.Children.Add(inputBox);
        window.Content = dockPanel;
        // Focus is set on Loaded because the text box is not yet part of a shown window when
        // ShowDialog is called.
        window.Loaded += delegate
        {
            inputBox.Focus();
        };
        if (window.ShowDialog() != true)
        {
            return null;
        }
        return inputBox.Text;
    }

    /// <summary>
    /// onAccepted is called only when the picker returns true, and it receives the picker's
    /// GetSelectedColor value; a cancelled picker calls nothing.
    /// </summary>
    public static void ShowColorDialog(Window owner, string initialValue, Action<string> onAccepted)
    {
        ColorPickerWindow pickerWindow = new ColorPickerWindow(owner, initialValue);
        if (pickerWindow.ShowDialog() == true)
        {
            onAccepted(pickerWindow.GetSelectedColor());
        }
    }
}
