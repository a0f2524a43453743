/*
 * Provides two disposable helpers around Win32 notifications. WinEventHooks subscribes
 * out-of-context to foreground, menu, and object show, hide and reorder events from other
 * processes, and collapses them into one flag that a poller reads and clears with ConsumeSignal.
 * GlobalHotkeys registers system-wide hotkeys on a window's HWND from gesture strings, and turns
 * WM_HOTKEY messages into calls of fire with the configured action name.
 */
using System.Windows;
using System.Windows.Input;
using static App.Resources.StringTable;

namespace AddOns;

internal sealed class WinEventHooks : IDisposable
{
    private readonly NativeMethods.WinEventDelegate callback;
    private readonly List<nint> hooks = [];
    /// <summary>
    /// Starts at 1 so the first ConsumeSignal returns true before any event arrives.
    /// </summary>
    private int pending = 1;
    internal WinEventHooks()
    {
        callback = Callback;
        (uint, uint)[] ranges = [(0x0003, 0x0007), (0x8002, 0x8004)];
        foreach ((uint min, uint max) in ranges)
        {
            // Flag 2 skips events from this process; out-of-context callbacks arrive through the
            // message loop of the thread that set the hook.
            nint hook = NativeMethods.SetWinEventHook(min, max, 0, callback, 0, 0, 0x0002);
            if (hook != 0) hooks.Add(hook);
        }
    }
    /// <summary>
    /// An atomic read-and-clear: any number of events between two calls yield one true, and no
    /// event is lost between reading and clearing.
    /// </summary>
    internal bool ConsumeSignal() => Interlocked.Exchange(ref pending, 0) != 0;
    private void Callback(nint hook, uint eventType, nint window, int objectId, int childId, uint threadId, uint time)
    {
        Interlocked.Exchange(ref pending, 1);
    }
    public void Dispose()
    {
        foreach (nint hook in hooks) NativeMethods.UnhookWinEvent(hook);
        hooks.Clear();
        GC.KeepAlive(callback);
    }
}

internal sealed class GlobalHotkeys : IDisposable
{
    private readonly System.Windows.Interop.HwndSource source;
    private readonly Dictionary<int, string> active = new();
    private readonly Action<string> fire;
    public GlobalHotkeys(Window window, Action<string> fire)
    {
        this.fire = fire;
        // FromHwnd needs the window's handle to exist already.
        source = System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(window).Handle);
        source.AddHook(Hook);
    }
    public List<string> RegisterHotkeys(Dictionary<string, string> configured)
    {
        foreach (int id in active.Keys) NativeMethods.UnregisterHotKey(source.Handle, id);
        active.Clear();
        List<string> failed = new();
        // Ids start at 200 because 199 is the Escape hotkey; the loop above drops that one too, so
        // SetEscapeHotkey must be called again after re-registering.
        int nextID = 200;
        foreach (var action in configured)
        {
            try
            {
                // For example "Ctrl+Shift+K" gives modifiers 0x4000|2|4 = 0x4006; 0x4000 is
                // MOD_NOREPEAT, so holding the keys does not repeat the message. Parse errors fall
                // to the catch.
                KeyGesture gesture = (KeyGesture)new KeyGestureConverter().ConvertFromInvariantString(action.Value);
                uint modifiers = 0x4000;
                if (gesture.Modifiers.HasFlag(ModifierKeys.Alt)) modifiers |= 1;
                if (gesture.Modifiers.HasFlag(ModifierKeys.Control)) modifiers |= 2;
                if (gesture.Modifiers.HasFlag(ModifierKeys.Shift)) modifiers |= 4;
                if (gesture.Modifiers.HasFlag(ModifierKeys.Windows)) modifiers |= 8;
                // The id is taken even when registration fails, so ids can have gaps.
                int id = nextID++;
                if (NativeMethods.RegisterHotKey(source.Handle, id, modifiers, (uint)KeyInterop.VirtualKeyFromKey(gesture.Key))) active[id] = action.Key; else failed.Add(action.Key + GetString148() + action.Value);
            }
            catch { failed.Add(action.Key + GetString149()); }
        }
        return failed;
    }

    public void SetEscapeHotkey(bool register)
    {
        NativeMethods.UnregisterHotKey(source.Handle, 199);
        active.Remove(199);
        // While registered, Escape with no modifiers is taken system-wide.
        if (register && NativeMethods.RegisterHotKey(source.Handle, 199, 0x4000, 0x1b)) active[199] = GetString59();
    }
    private nint Hook(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        // 0x0312 is WM_HOTKEY, whose wParam carries the id; unknown ids stay unhandled.
        if (message == 0x0312 && active.TryGetValue(wParam.ToInt32(), out string? action)) { fire(action); handled = true; }
        return 0;
    }
    public void Dispose()
    {
        foreach (int id in active.Keys) NativeMethods.UnregisterHotKey(source.Handle, id);
        source.RemoveHook(Hook);
    }
}
