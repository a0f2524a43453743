using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Resources;

namespace AddOns;

/// <summary>
/// Modal picker for a "#RRGGBB" colour: sliders for the three channels, a hex box and preset
/// swatches, all kept in step. OK sets DialogResult true, Cancel and Escape false.
/// </summary>
public sealed class ColorPickerWindow : Window
{
    private readonly Border preview;
    private readonly TextBox hexBox;
    private readonly Slider[] sliders;
    private Color color;
    /// <summary>Set while the controls are being brought in step, so their handlers do nothing.</summary>
    private bool updating;

    public ColorPickerWindow(Window owner, string initialValue)
    {
        Title = StringTable.GetString680();
        Owner = owner;
        Width = 400;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = UiFactory.WindowBackgroundBrush;
        Foreground = Brushes.White;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;

        preview = new Border { Height = 48, Margin = new Thickness(3, 0, 3, 8), CornerRadius = new CornerRadius(8), BorderBrush = UiFactory.TooltipBorderBrush, BorderThickness = new Thickness(1) };
        FrameworkElement[] channels =
        {
            UiFactory.CreateSlider(StringTable.GetString681(), 0, 255, 0, v => SetChannel(0, v)),
            UiFactory.CreateSlider(StringTable.GetString682(), 0, 255, 0, v => SetChannel(1, v)),
            UiFactory.CreateSlider(StringTable.GetString683(), 0, 255, 0, v => SetChannel(2, v)),
        };
        // CreateSlider returns its caption and slider in one panel; the sliders are needed to move
        // them when the hex box or a swatch changes the colour.
        sliders = channels.Select(c => ((Panel)c).Children.OfType<Slider>().First()).ToArray();
        hexBox = UiFactory.CreateTextBox(StringTable.GetString33());
        hexBox.MinWidth = 120;
        hexBox.TextChanged += delegate
        {
            if (!updating && TryParse(hexBox.Text.Trim(), out Color typed)) Apply(typed, false);
        };
        var hexCaption = UiFactory.CreateTextBlock(StringTable.GetString684(), 12.0, UiFactory.TooltipBorderBrush);
        hexCaption.VerticalAlignment = VerticalAlignment.Center;
        hexCaption.Margin = new Thickness(3, 0, 8, 0);

        var swatches = UiFactory.CreateWrapPanel();
        foreach (var preset in new[] { StringTable.GetString116(), StringTable.GetString117(), StringTable.GetString461(), StringTable.GetString462(), StringTable.GetString463(), StringTable.GetString464(), StringTable.GetString465(), StringTable.GetString466() })
        {
            var button = UiFactory.CreateButton(StringTable.GetString33(), delegate
            {
                if (TryParse(preset, out Color chosen)) Apply(chosen, true);
            }, preset);
            button.Background = ShapeRenderer.CreateBrush(preset);
            button.Width = 36;
            button.Height = 34;
            button.Padding = new Thickness(0);
            swatches.Children.Add(button);
        }

        var cancel = UiFactory.CreateButton(StringTable.GetString101(), delegate { DialogResult = false; });
        cancel.IsCancel = true;
        var ok = UiFactory.CreateButton(StringTable.GetString522(), delegate { DialogResult = true; });
        ok.IsDefault = true;

        var content = new StackPanel { Margin = new Thickness(16) };
        content.Children.Add(preview);
        foreach (var channel in channels) content.Children.Add(channel);
        content.Children.Add(UiFactory.CreateWrapPanel(hexCaption, hexBox));
        content.Children.Add(swatches);
        content.Children.Add(UiFactory.CreateWrapPanel(cancel, ok));
        Content = content;

        // An unreadable start value falls back to the accent colour.
        if (!TryParse(initialValue, out Color start)) TryParse(StringTable.GetString116(), out start);
        Apply(start, true);
    }

    /// <summary>The colour as "#RRGGBB"; Color.ToString gives "#AARRGGBB", whose alpha is dropped.</summary>
    public string GetSelectedColor() => color.ToString().Remove(1, 2);

    private void SetChannel(int channel, double value)
    {
        if (updating) return;
        byte level = (byte)Math.Round(value);
        Apply(Color.FromRgb(channel == 0 ? level : color.R, channel == 1 ? level : color.G, channel == 2 ? level : color.B), true);
    }

    /// <summary>updateText is false when the colour came from the hex box, so typing is not overwritten.</summary>
    private void Apply(Color value, bool updateText)
    {
        color = Color.FromRgb(value.R, value.G, value.B);
        updating = true;
        sliders[0].Value = color.R;
        sliders[1].Value = color.G;
        sliders[2].Value = color.B;
        if (updateText) hexBox.Text = GetSelectedColor();
        updating = false;
        preview.Background = new SolidColorBrush(color);
    }

    private static bool TryParse(string text, out Color value)
    {
        try
        {
            value = (Color)ColorConverter.ConvertFromString(text)!;
            return true;
        }
        catch (Exception)
        {
            value = default;
            return false;
        }
    }
}
