/*
 * Builds a tabbed editor window that recreates the current page through Build whenever a tab is
 * clicked, ShowPage runs or a change alters the layout. Edits go straight into the controller's
 * PenSettings or into the window's own fields. The studio sends the working text and instructions
 * to the local AI client and can place the text on the primary screen's ink layer. The voice page
 * starts a SpeechRecorder, matches the heard text against keyword rules and otherwise lets the AI
 * pick one of the emojis. Control references are cleared on each rebuild, so the state setters
 * update a control only while its page is shown, and closing cancels pending AI calls and disposes
 * the recorder and client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IxsaZo;
using static App.Resources.StringTable;
using static AddOns.UiFactory;

namespace AddOns;

/// <summary>
/// The one window behind OverlayController.OpenTextEditor: AI studio, Emoji, Voice & reactions and
/// Settings. A page is rebuilt from the settings each time it is shown, so the texts that must
/// survive a rebuild (working text, instructions, the states) are kept in fields.
/// </summary>
public sealed class TextEditorWindow : Window
{
    private readonly OverlayController controller;
    /// <summary>
    /// Row of tab buttons, refilled by every Build; it is docked at the top of the root panel.
    /// </summary>
    private readonly WrapPanel pages = new() { Margin = new Thickness(20, 14, 20, 0) };
    /// <summary>
    /// Holds the current page; as the last child of the DockPanel it fills the space below the tabs
    /// and scrolls when the page is taller.
    /// </summary>
    private readonly ScrollViewer body = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>Owned by the window for the AI studio and AI-driven reactions; disposed on close.</summary>
    private readonly LocalServerClient ai = new();
    /// <summary>
    /// Cancelled by the Closed handler; its token goes to every CompleteAsync call so that a
    /// pending request is abandoned when the window closes.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Created on the first StartListening and kept across page rebuilds, so Stop on a rebuilt page
    /// still reaches the running recorder.
    /// </summary>
    private SpeechRecorder? recorder;
    /// <summary>
    /// Build compares this with the emoji, voice and settings tab names; any other value, including
    /// this starting one, shows the studio.
    /// </summary>
    private string page = GetString166();
    private string workingText = GetString33(), instructions = GetString740(), aiState = GetString33();
    private string voiceState = GetString33(), heardText = GetString33();
    /// <summary>
    /// These point at controls of the current page only; Build sets them to null before building,
    /// so code that finishes later skips controls that are no longer shown.
    /// </summary>
    private TextBox? workingBox;
    private Button? askButton;
    private TextBlock? aiStateBlock, voiceStateBlock, heardBlock;
    /// <summary>
    /// busy keeps a second ask from overlapping one that runs; reacting skips heard text while an
    /// AI-chosen reaction is pending, so requests cannot pile up behind a slow model.
    /// </summary>
    private bool busy, reacting, closed;

    public TextEditorWindow(OverlayController controller)
    {
        this.controller = controller;
        Width = 720;
        Height = 760;
        MinWidth = 480;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = WindowBackgroundBrush;
        Foreground = Brushes.White;
        Icon = controller.GetOverlayIcon();
        // The overlays are topmost over every screen, so the editor must be too to stay clickable.
        Topmost = true;
        DockPanel root = new();
        DockPanel.SetDock(pages, Dock.Top);
        root.Children.Add(pages);
        root.Children.Add(body);
        Content = root;
        // closed is set before the cancel so that awaits resuming after cancellation see it and
        // return without logging or touching the UI.
        Closed += (_, _) => { closed = true; closing.Cancel(); recorder?.Dispose(); ai.Dispose(); };
    }

    /// <summary>
    /// The page is rebuilt before it is shown. A minimized window is restored here, which matters
    /// because ReadScreen minimizes it.
    /// </summary>
    public void ShowPage(string page)
    {
        this.page = page;
        Build();
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Replaces the working text first, so the rebuilt studio box starts with it.
    /// </summary>
    public void SetWorkingText(string text)
    {
        workingText = text;
        ShowPage(GetString166());
    }

    /// <summary>
    /// Rebuilds the title, the tab row and the page body from the current fields and settings; each
    /// tab click sets page and calls this again.
    /// </summary>
    private void Build()
    {
        Title = GetString11() + GetString148() + page;
        pages.Children.Clear();
        foreach (string name in new[] { GetString166(), GetString74(), GetString168(), GetString44() })
        {
            Button button = CreateButton(name, () => { page = name; Build(); });
            // Only the tab whose name equals the current page is highlighted.
            if (name == page) button.Background = AccentBrush;
            pages.Children.Add(button);
        }
        // Cleared before the new page is built, so only the builder of the page being shown sets
        // the references it needs again.
        workingBox = null; askButton = null; aiStateBlock = voiceStateBlock = heardBlock = null;
        StackPanel panel = page == GetString74() ? BuildEmoji() : page == GetString168() ? BuildVoice() : page == GetString44() ? BuildSettings() : BuildStudio();
        panel.Margin = new Thickness(20);
        body.Content = panel;
    }

    private static TextBlock Caption(string text) => CreateTextBlock(text, 12, TooltipBorderBrush);

    private StackPanel BuildStudio()
    {
        // Edits are copied into workingText on every change, so the text survives a rebuild and
        // AskAsync and PutOnScreen read the latest value.
        TextBox working = workingBox = CreateTextBox(workingText, 8);
        working.TextChanged += (_, _) => workingText = working.Text;
        TextBox ask = CreateTextBox(instructions, 3);
        ask.TextChanged += (_, _) => instructions = ask.Text;
        string? missing = LocalServerClient.CheckPrerequisites();
        // The task is discarded; AskAsync catches its own exceptions and reports them through the
        // AI state.
        askButton = CreateButton(GetString745(), () => _ = AskAsync());
        // A page rebuilt while an ask is running gets a disabled button, which AskAsync's finally
        // enables again.
        askButton.IsEnabled = missing == null && !busy;
        aiStateBlock = Caption(aiState);
        StackPanel panel = new();
        panel.Children.Add(CreateSection(GetString741(), working, CreateWrapPanel(CreateButton(GetString742(), ReadScreen), CreateButton(GetString743(), PutOnScreen))));
        List<UIElement> items = new() { Caption(GetString744()), ask, askButton, aiStateBlock };
        // When the local AI prerequisites are missing, the offer texts are appended below the
        // disabled ask button.
        if (missing != null) items.AddRange(new UIElement[] { CreateTextBlock(AddOnMessages.LocalAiOffer), Caption(AddOnMessages.LocalAiNote) });
        panel.Children.Add(CreateSection(GetString751(), items.ToArray()));
        return panel;
    }

    private void ReadScreen()
    {
        // The controller restores this window once the read ends, with the text through
        // SetWorkingText when there is any.
        WindowState = WindowState.Minimized;
        controller.ChangeTool(Tool.Ocr);
        controller.ReportStatus(GetString746());
    }

    /// <summary>
    /// The text is stored as well as shown, so a later rebuild of the studio displays the last
    /// state.
    /// </summary>
    private void SetAiState(string text)
    {
        aiState = text;
        if (aiStateBlock != null) aiStateBlock.Text = text;
    }

    /// <summary>
    /// Replaces the working text with the AI's reply to the instructions, reporting progress and
    /// errors through SetAiState.
    /// </summary>
    private async Task AskAsync()
    {
        // A second click while a reply is pending does nothing, in addition to the disabled
        // button.
        if (busy) return;
        if (string.IsNullOrWhiteSpace(workingText)) { SetAiState(GetString749()); return; }
        busy = true;
        if (askButton != null) askButton.IsEnabled = false;
        SetAiState(GetString747());
        try
        {
            string reply = await ai.CompleteAsync(instructions, workingText, closing.Token);
            // After the window has closed, the reply is dropped; the finally block still clears
            // busy.
            if (closed) return;
            workingText = reply;
            // Setting the box text raises TextChanged, which writes the same reply back into
            // workingText.
            if (workingBox != null) workingBox.Text = reply;
            SetAiState(GetString33());
        }
        catch (Exception ex)
        {
            // A failure after closing, such as the cancellation of the token, is neither logged
            // nor shown.
            if (closed) return;
            AppStorage.LogError(ex);
            SetAiState(GetString748() + ex.Message);
        }
        finally
        {
            busy = false;
            if (askButton != null) askButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Adds the working text as a text item at (80,80) on the primary screen, measured as
    /// TextOverlayWindow.CloseTextInput does, with its 550 DIP wrap width.
    /// </summary>
    private void PutOnScreen()
    {
        // Without a primary canvas or ink layer nothing happens and no status is reported.
        InkCanvas? layer = controller.PrimaryCanvas?.GetInkLayer();
        if (layer == null) return;
        if (string.IsNullOrWhiteSpace(workingText)) { controller.ReportStatus(GetString749()); return; }
        PenSettings s = controller.GetSettings();
        double maxW = 550;
        // The text is measured with the pen's text size and colour, wrapped at maxW. For example,
        // a measured width of 300 gives W = 302; a measured width of 10 gives the 60 minimum; the
        // result is capped at 550.
        FormattedText ft = new(workingText, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(GetString66()), s.TextSize, ShapeRenderer.CreateBrush(s.Color), 1.0) { MaxTextWidth = maxW };
        layer.AddItem(new DrawItem
        {
            Kind = GetString67(), Text = workingText, X = 80, Y = 80,
            W = Math.Min(maxW, Math.Max(60, ft.WidthIncludingTrailingWhitespace + 2)),
            H = Math.Max(s.TextSize, ft.Height), Size = s.TextSize, Color = s.Color,
        });
        controller.ReportStatus(GetString750());
    }

    /// <summary>
    /// Library paths whose files no longer exist are skipped here but stay in the settings list.
    /// </summary>
    private StackPanel BuildEmoji()
    {
        PenSettings s = controller.GetSettings();
        WrapPanel emojis = new(), images = new();
        foreach (string emoji in s.Emojis) emojis.Children.Add(EmojiButton(emoji, () => ChooseStamp(emoji)));
        foreach (string path in s.Library.Where(File.Exists))
        {
            Button button = CreateButton(Path.GetFileName(path), () => ChooseStamp(path));
            button.Content = new Image { Source = ShapeRenderer.LoadBitmap(path), Width = 40, Height = 40 };
            if (path == controller.GetStamp()) button.Background = AccentBrush;
            images.Children.Add(button);
        }
        images.Children.Add(CreateButton(GetString753(), AddImage));
        // A mode change is saved without a rebuild, since nothing on this page depends on it.
        ComboBox mode = CreateComboBox(new[] { GetString76(), GetString676(), GetString677() }, s.EmojiMode, v => { s.EmojiMode = v; controller.MarkSettingsDirty(); });
        StackPanel panel = new();
        panel.Children.Add(CreateSection(GetString74(), emojis, Caption(GetString754()), mode));
        panel.Children.Add(CreateSection(GetString752(), images));
        return panel;
    }

    /// <summary>
    /// Shared by the emoji page and the voice page's manual buttons; the stamp highlight is applied
    /// only on the emoji page.
    /// </summary>
    private Button EmojiButton(string emoji, Action action)
    {
        Button button = CreateButton(emoji, action);
        button.FontFamily = new FontFamily(GetString546());
        button.FontSize = 28;
        button.Padding = new Thickness(6, 0, 6, 0);
        if (page == GetString74() && emoji == controller.GetStamp()) button.Background = AccentBrush;
        return button;
    }

    /// <summary>
    /// The stamp is set before the tool changes, and the page is rebuilt so the highlight moves to
    /// the chosen button. The badge is shown only in the second mode of the emoji page's list.
    /// </summary>
    private void ChooseStamp(string value)
    {
        controller.SetStamp(value);
        controller.ChangeTool(Tool.Emoji);
        if (controller.GetSettings().EmojiMode == GetString676()) controller.GetHaloWindow().ShowBadge(value);
        Build();
    }

    /// <summary>
    /// Returns the path given by AppStorage.ImportFile for the chosen file, or null when the dialog
    /// is cancelled or closed.
    /// </summary>
    private string? PickImage()
    {
        Microsoft.Win32.OpenFileDialog dialog = new() { Filter = GetString755() };
        return dialog.ShowDialog(this) == true ? AppStorage.ImportFile(dialog.FileName) : null;
    }

    private void AddImage()
    {
        // Nothing is added when no image was picked; otherwise the page is rebuilt so the new
        // image button appears.
        if (PickImage() is not string path) return;
        controller.GetSettings().Library.Add(path);
        controller.MarkSettingsDirty();
        Build();
    }

    private StackPanel BuildVoice()
    {
        PenSettings s = controller.GetSettings();
        string? missing = SpeechRecorder.GetSetupError();
        List<string> devices;
        // Enumerating devices can fail on a machine without audio; the list is then empty.
        try { devices = SpeechRecorder.GetInputDeviceNames(); }
        catch (Exception ex) { AppStorage.LogError(ex); devices = new(); }
        // Declared first so that the callback can read the combo's SelectedIndex; the callback
        // ignores the value it is passed and stores the index.
        ComboBox microphone = null!;
        // An index outside the device list, or an empty list, gives null from ElementAtOrDefault
        // and so an empty selection.
        microphone = CreateComboBox(devices, devices.ElementAtOrDefault(s.Microphone) ?? GetString33(), _ => { s.Microphone = microphone.SelectedIndex; controller.MarkSettingsDirty(); });
        TextBox language = CreateTextBox(s.SpeechLanguage);
        // The language is trimmed and saved on every keystroke.
        language.TextChanged += (_, _) => { s.SpeechLanguage = language.Text.Trim(); controller.MarkSettingsDirty(); };
        Button start = CreateButton(GetString758(), StartListening);
        // Stop is always enabled and does nothing before a recorder exists.
        start.IsEnabled = missing == null;
        voiceStateBlock = Caption(voiceState);
        heardBlock = CreateTextBlock(heardText);
        List<UIElement> listening = new() { Caption(GetString756()), microphone, Caption(GetString757()), language,
            CreateWrapPanel(start, CreateButton(GetString759(), () => recorder?.Stop())), voiceStateBlock, Caption(GetString760()), heardBlock };
        if (missing != null) listening.AddRange(new UIElement[] { CreateTextBlock(AddOnMessages.OfflineVoiceOffer), Caption(AddOnMessages.OfflineVoiceNote) });

        StackPanel rules = new();
        rules.Children.Add(Caption(GetString762()));
        foreach (ReactionRule rule in s.Rules)
        {
            // Each row edits its ReactionRule in place; adding or removing a rule rebuilds the
            // page so the rows match the list again.
            TextBox keywords = CreateTextBox(rule.Keywords);
            keywords.Width = 400;
            keywords.TextChanged += (_, _) => { rule.Keywords = keywords.Text; controller.MarkSettingsDirty(); };
            TextBox reaction = CreateTextBox(rule.Reaction);
            reaction.Width = 90;
            reaction.FontFamily = new FontFamily(GetString546());
            reaction.TextChanged += (_, _) => { rule.Reaction = reaction.Text.Trim(); controller.MarkSettingsDirty(); };
            rules.Children.Add(CreateWrapPanel(keywords, reaction, CreateButton(GetString763(), () => { s.Rules.Remove(rule); controller.MarkSettingsDirty(); Build(); })));
        }
        rules.Children.Add(CreateButton(GetString764(), () => { s.Rules.Add(new ReactionRule()); controller.MarkSettingsDirty(); Build(); }));

        WrapPanel manual = new();
        // These buttons only show a badge; unlike ChooseStamp they leave the stamp and tool
        // unchanged.
        foreach (string emoji in s.Emojis) manual.Children.Add(EmojiButton(emoji, () => controller.GetHaloWindow().ShowBadge(emoji)));
        StackPanel panel = new();
        panel.Children.Add(CreateSection(GetString168(), listening.ToArray()));
        panel.Children.Add(CreateSection(GetString761(), rules));
        panel.Children.Add(CreateSection(GetString765(), manual));
        return panel;
    }

    private void SetVoiceState(string text)
    {
        voiceState = text;
        if (voiceStateBlock != null) voiceStateBlock.Text = text;
    }

    /// <summary>
    /// The microphone index and language are read from the settings at each start.
    /// </summary>
    private void StartListening()
    {
        // The recorder reports from its own threads, so both callbacks go through the Dispatcher.
        recorder ??= new SpeechRecorder(state => Dispatcher.InvokeAsync(() => SetVoiceState(state)), text => Dispatcher.InvokeAsync(() => OnHeardAsync(text)));
        // A failing Start is logged and its message shown as the voice state instead of being
        // thrown to the button.
        try { recorder.Start(controller.GetSettings().Microphone, controller.GetSettings().SpeechLanguage); }
        catch (Exception ex) { AppStorage.LogError(ex); SetVoiceState(ex.Message); }
    }

    /// <summary>
    /// The first rule with a keyword in the text shows its reaction; with no match and the Local AI
    /// add-on present, the AI picks one of the Emojis, and only such a reply is shown.
    /// </summary>
    private async Task OnHeardAsync(string text)
    {
        // Heard text that arrives after closing is ignored.
        if (closed) return;
        heardText = text;
        if (heardBlock != null) heardBlock.Text = text;
        PenSettings s = controller.GetSettings();
        // Rules with an empty reaction never match. Keywords are trimmed and empty ones dropped,
        // and each is a case-insensitive substring test, so a keyword "cat" matches the heard word
        // "Concatenate". The first matching rule in list order wins.
        ReactionRule? rule = s.Rules.FirstOrDefault(r => r.Reaction.Length > 0 && r.Keywords.Split(GetString766(), StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Any(k => text.Contains(k, StringComparison.OrdinalIgnoreCase)));
        if (rule != null) { controller.GetHaloWindow().ShowBadge(rule.Reaction); return; }
        // The AI is skipped while an earlier AI reaction is pending, when there are no emojis to
        // choose from, or when the local AI prerequisites are missing.
        if (reacting || s.Emojis.Count == 0 || LocalServerClient.CheckPrerequisites() != null) return;
        reacting = true;
        try
        {
            // The prompt is GetString767 followed by the emojis joined with GetString28, and the
            // heard text is sent as the input.
            string reply = await ai.CompleteAsync(GetString767() + string.Join(GetString28(), s.Emojis), text, closing.Token);
            // A reply that is not itself one of the emojis, for example one with extra words,
            // shows nothing.
            if (!closed && s.Emojis.Contains(reply)) controller.GetHaloWindow().ShowBadge(reply);
        }
        catch (Exception ex)
        {
            if (closed) return;
            AppStorage.LogError(ex);
            // AI errors are reported on the voice page, since this runs from the recorder and not
            // from a button.
            SetVoiceState(GetString748() + ex.Message);
        }
        finally { reacting = false; }
    }

    /// <summary>
    /// Every control writes through Change; the halo flag decides whether the halo is redrawn as
    /// well.
    /// </summary>
    private StackPanel BuildSettings()
    {
        PenSettings s = controller.GetSettings();
        // Every change refreshes the toolbar and marks the settings dirty; halo ones also redraw
        // the halo.
        void Change(Action change, bool halo)
        {
            controller.ChangeSettings(change);
            if (halo) controller.GetHaloWindow().RequestRedraw();
        }
        CheckBox Check(string text, bool value, Action<bool> set, bool halo = false) => CreateCheckBox(text, value, v => Change(() => set(v), halo));
        FrameworkElement Slide(string text, double min, double max, double value, Action<double> set, bool halo = false) => CreateSlider(text, min, max, value, v => Change(() => set(v), halo));

        WrapPanel styles = new();
        foreach (string kind in HaloRenderer.HaloKinds)
        {
            // A style click rebuilds the page so the highlight moves; each button previews its
            // style through HaloElement.
            Button button = CreateButton(kind, () => { Change(() => s.HaloStyle = kind, true); Build(); });
            button.Content = new HaloElement(s, kind);
            if (kind == s.HaloStyle) button.Background = AccentBrush;
            styles.Children.Add(button);
        }
        ComboBox effect = CreateComboBox(new[] { GetString127(), GetString282(), GetString283(), GetString284(), GetString285(), GetString286() }, s.ClickEffect, v => Change(() => s.ClickEffect = v, true));
        // The colour buttons show the current value and use the controller's own setters instead
        // of Change, then rebuild to show the new value.
        Button haloColor = CreateButton(GetString515() + GetString27() + s.HaloColor, () => ShowColorDialog(this, s.HaloColor, c => { controller.SetHaloColor(c); controller.GetHaloWindow().RequestRedraw(); Build(); }));
        Button penColor = CreateButton(GetString514() + GetString27() + s.Color, () => ShowColorDialog(this, s.Color, c => { controller.SetPenColor(c); Build(); }));
        Button cursorImage = CreateButton(GetString794(), () => { if (PickImage() is string path) { Change(() => s.CursorImage = path, true); Build(); } });
        // Clearing stores an empty path rather than removing the setting.
        Button clearImage = CreateButton(GetString56(), () => { Change(() => s.CursorImage = GetString33(), true); Build(); });

        TextBox folder = CreateTextBox(s.ScreenshotFolder);
        // Saved trimmed on every keystroke; the folder dialog sets this box's text and so saves
        // through the same handler.
        folder.TextChanged += (_, _) => Change(() => s.ScreenshotFolder = folder.Text.Trim(), false);
        Button chooseFolder = CreateButton(GetString796(), () =>
        {
            Microsoft.Win32.OpenFolderDialog dialog = new();
            if (dialog.ShowDialog(this) == true) folder.Text = dialog.FolderName;
        });
        // The first entry is GetString50, followed by the device name of each screen in AllScreens
        // order.
        ComboBox monitor = CreateComboBox(new[] { GetString50() }.Concat(System.Windows.Forms.Screen.AllScreens.Select(x => x.DeviceName)), s.BoardMonitor, v => Change(() => s.BoardMonitor = v, false));

        StackPanel hotkeys = new();
        foreach (string name in s.Hotkeys.Keys.ToList())
        {
            // Each label shows the hotkey's name and its currently stored gesture.
            TextBlock label = CreateTextBlock(name + GetString27() + s.Hotkeys[name]);
            label.Width = 420;
            hotkeys.Children.Add(CreateWrapPanel(label, CreateButton(GetString798(), () => ChangeHotkey(name))));
        }

        StackPanel panel = new();
        panel.Children.Add(CreateSection(GetString768(),
            Check(GetString773(), s.Halo, v => s.Halo = v, true), Caption(GetString791()), styles,
            Slide(GetString785(), 1, 30, s.HaloThickness, v => s.HaloThickness = v, true),
            Slide(GetString786(), 0.1, 1, s.HaloOpacity, v => s.HaloOpacity = v, true), haloColor,
            Caption(GetString792()), effect,
            Check(GetString774(), s.SystemMenuCursor, v => s.SystemMenuCursor = v, true),
            Check(GetString775(), s.BrandCursor, v => s.BrandCursor = v, true),
            Caption(GetString793() + GetString27() + Path.GetFileName(s.CursorImage)), CreateWrapPanel(cursorImage, clearImage),
            Slide(GetString787(), 16, 128, s.CursorSize, v => s.CursorSize = v, true),
            Slide(GetString788(), -64, 64, s.CursorOffsetX, v => s.CursorOffsetX = v, true),
            Slide(GetString789(), -64, 64, s.CursorOffsetY, v => s.CursorOffsetY = v, true)));
        panel.Children.Add(CreateSection(GetString769(), penColor,
            Check(GetString779(), s.PerToolSize, v => s.PerToolSize = v),
            Check(GetString780(), s.WheelSize, v => s.WheelSize = v),
            Check(GetString781(), s.Pressure, v => s.Pressure = v),
            Check(GetString782(), s.MultiTouch, v => s.MultiTouch = v),
            Slide(GetString784(), 1, 30, s.FadeSeconds, v => s.FadeSeconds = v)));
        panel.Children.Add(CreateSection(GetString770(),
            Check(GetString777(), s.ScreenshotWholeDesktop, v => s.ScreenshotWholeDesktop = v),
            Check(GetString778(), s.AskScreenshotLocation, v => s.AskScreenshotLocation = v),
            Caption(GetString795()), folder, chooseFolder, Caption(GetString797()), monitor));
        panel.Children.Add(CreateSection(GetString771(),
            Check(GetString776(), s.RememberSession, v => s.RememberSession = v),
            Check(GetString57(), s.GhostMode, v => s.GhostMode = v),
            Check(GetString783(), s.Notifications, v => s.Notifications = v),
            Slide(GetString790(), 28, 80, s.MinimizedLogoSize, v => s.MinimizedLogoSize = v)));
        panel.Children.Add(CreateSection(GetString772(), hotkeys));
        return panel;
    }

    /// <summary>
    /// Asks for a new gesture, checks it, stores it, registers the hotkeys again and rebuilds the
    /// page to show it; a cancelled dialog changes nothing.
    /// </summary>
    private void ChangeHotkey(string name)
    {
        PenSettings s = controller.GetSettings();
        if (ShowInputDialog(this, name, s.Hotkeys[name]) is not string gesture) return;
        gesture = gesture.Trim();
        // Checked the way the hotkeys are registered, so a typo is refused (the button shows the
        // message) instead of stored.
        try { new KeyGestureConverter().ConvertFromInvariantString(gesture); }
        catch { throw new InvalidOperationException(name + GetString149()); }
        // The gesture is stored only after it parses, and the hotkeys are registered again right
        // after so the new gesture takes effect.
        controller.ChangeSettings(() => s.Hotkeys[name] = gesture);
        controller.RegisterHotkeys();
        Build();
    }
}
