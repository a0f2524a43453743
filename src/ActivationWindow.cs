/*
 * Shows a license activation window over a LicenseClient: the user either enters a key to
 * activate, or asks the client to refresh an existing activation. The status text mirrors the
 * client's StatusMessage. A successful check raises Activated and closes the window. Closing it
 * any other way runs the quit action, which defaults to shutting down the application.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using static App.Resources.StringTable;
using static AddOns.UiFactory;

namespace AddOns;

public sealed class ActivationWindow : Window
{
    private readonly LicenseClient pathy;
    private readonly TextBlock instructions;
    private readonly TextBox keyBox;
    private readonly Button remove;
    private readonly Button quit;
    private bool learned;
    private bool closed;
    public new event Action? Activated;

    /// <summary>
    /// Inside this constructor the parameter quit is the Action, while this.quit is the second
    /// button; the lambdas given to the last button and to Closed capture the Action, not the
    /// button.
    /// </summary>
    public ActivationWindow(LicenseClient pathy, Action? quit = null)
    {
        quit ??= () => Application.Current.Shutdown();
        this.pathy = pathy;
        Title = GetString137();
        Width = 520;
        Height = 620;
        MinWidth = 440;
        MinHeight = 550;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = WindowBackgroundBrush;
        Foreground = System.Windows.Media.Brushes.White;
        Icon = new BitmapImage(new Uri(GetString36()));

        StackPanel panel = new() { Margin = new Thickness(30) };
        panel.Children.Add(new Image { Source = Icon, Height = 80, Width = 130, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 16) });
        TextBlock heading = CreateTextBlock(GetString138(), 27, null);
        heading.FontWeight = FontWeights.Bold;
        panel.Children.Add(heading);
        panel.Children.Add(CreateTextBlock(GetString139(), 17, null));
        instructions = CreateTextBlock(pathy.StatusMessage, 14, TooltipBorderBrush);
        instructions.MinHeight = 64;
        // A polite live setting lets screen readers announce status changes without interrupting
        // the user.
        AutomationProperties.SetLiveSetting(instructions, AutomationLiveSetting.Polite);
        panel.Children.Add(instructions);
        panel.Children.Add(CreateTextBlock(GetString140(), 12, TooltipBorderBrush));
        keyBox = CreateTextBox(GetString33(), 1);
        keyBox.MaxLength = 128;
        AutomationProperties.SetName(keyBox, GetString140());
        panel.Children.Add(keyBox);
        // The button stored as remove activates the typed key through CheckKey(true); the button
        // stored as quit only asks the client to refresh.
        remove = CreateButton(GetString141(), () => CheckKey(true), null);
        remove.Background = AccentBrush;
        remove.Margin = new Thickness(3, 12, 3, 8);
        panel.Children.Add(remove);
        this.quit = CreateButton(GetString142(), () => CheckKey(false), null);
        panel.Children.Add(this.quit);
        panel.Children.Add(CreateWrapPanel(new[]
        {
            CreateButton(GetString143(), () => Open(GetString596()), null),
            CreateButton(GetString144(), () => Open(GetString597()), null)
        }));
        panel.Children.Add(CreateTextBlock(GetString145(), 12, TooltipBorderBrush));
        panel.Children.Add(CreateButton(GetString146(), quit, null));

        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Fires for every close, including the Close call after a successful check, which is why
        // learned must be set before that call.
        Closed += (_, _) => { closed = true; if (!learned) quit(); };
        // When the client already holds a key, a refresh check runs at once on load without any
        // user input.
        Loaded += async (_, _) => { if (pathy.HasActivationKey) await CheckKey(false); };
    }

    public void RefreshStatus() => instructions.Text = pathy.StatusMessage;

    async Task CheckKey(bool wrongIsErase)
    {
        // Only the typed-key path needs text; a refresh proceeds even with an empty box.
        if (wrongIsErase && string.IsNullOrWhiteSpace(keyBox.Text))
        {
            instructions.Text = GetString598();
            return;
        }

        // Both buttons stay disabled during the await, so a second check cannot start while one is
        // running.
        remove.IsEnabled = quit.IsEnabled = false;
        instructions.Text = GetString599();
        bool ok = wrongIsErase ? await pathy.ActivateAsync(keyBox.Text) : await pathy.RefreshAsync();
        // The window may have closed while the client call was awaited; then nothing is updated
        // and no event fires.
        if (closed) return;
        remove.IsEnabled = quit.IsEnabled = true;
        RefreshStatus();
        if (!ok) return;
        keyBox.Clear();
        // Set before Close so the Closed handler does not run the quit action.
        learned = true;
        Activated?.Invoke();
        Close();
    }

    /// <summary>
    /// UseShellExecute is needed on .NET Core for a URL to open in the default handler.
    /// </summary>
    static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
