/*
 * Wraps user32 calls for overlay-style WPF windows: making them click-through tool windows,
 * pinning them topmost, testing whether windows of other processes lie above them in z-order,
 * keeping them inside the monitor work area, and sending a synthesized Win+period chord. Each
 * helper takes a WPF Window and gets its HWND through WindowInteropHelper. That handle stays zero
 * until the window's source exists, so these calls only take effect after the window has been
 * shown or its handle created.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using static App.Resources.StringTable;

namespace AddOns;

internal static partial class NativeMethods
{
    [LibraryImport("user32.dll")] public static partial uint GetDpiForWindow(nint hWnd);
    [LibraryImport("user32.dll", SetLastError = true)] private static partial uint SendInput(uint count, NativeInput[] inputs, int size);
    [LibraryImport("user32.dll")] public static partial nint GetWindow(nint hWnd, uint command);
    [LibraryImport("user32.dll")] public static partial uint GetWindowThreadProcessId(nint hWnd, out uint processId);
    [LibraryImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] public static partial bool GetCursorPos(out NativePoint point);
    [LibraryImport("user32.dll")] public static partial short GetAsyncKeyState(int key);
    [LibraryImport("user32.dll")] public static partial nint GetWindowLongPtrW(nint hWnd, int index);
    [LibraryImport("user32.dll")] public static partial nint SetWindowLongPtrW(nint hWnd, int index, nint value);
    [LibraryImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] public static partial bool SetWindowPos(nint hWnd, nint after, int x, int y, int width, int height, uint flags);
    [LibraryImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] public static partial bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint key);
    [LibraryImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] public static partial bool UnregisterHotKey(nint hWnd, int id);
    [LibraryImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] public static partial bool GetWindowRect(nint hWnd, out NativeRect rect);
    [LibraryImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] public static partial bool IsWindowVisible(nint hWnd);
    [LibraryImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] public static partial bool IsWindowEnabled(nint hWnd);
    [LibraryImport("user32.dll")] public static partial nint WindowFromPoint(NativePoint point);
    [LibraryImport("user32.dll")] public static partial nint GetForegroundWindow();
    /// <summary>
    /// The native side keeps only a function pointer to proc, so the caller must hold a reference
    /// to the delegate for as long as the hook is installed.
    /// </summary>
    [DllImport("user32.dll")] internal static extern nint SetWinEventHook(uint min, uint max, nint module, WinEventDelegate proc, uint processId, uint threadId, uint flags);
    [LibraryImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] internal static partial bool UnhookWinEvent(nint hook);

    [StructLayout(LayoutKind.Sequential)] public struct NativePoint { public int X; public int Y; }
    [StructLayout(LayoutKind.Sequential)] public struct NativeRect { public int Left, Top, Right, Bottom; }
    internal delegate void WinEventDelegate(nint hook, uint eventType, nint window, int objectId, int childId, uint threadId, uint time);
    [StructLayout(LayoutKind.Sequential)] private struct KeyboardInput { public ushort KeyCode, ScanCode; public uint Flags, Time; public nuint ExtraInfo; }
    [StructLayout(LayoutKind.Sequential)] private struct MouseInput { public int DeltaX, DeltaY; public uint MouseData, Flags, Time; public nuint ExtraInfo; }
    /// <summary>
    /// Both members start at offset 0, so the union takes the size of the larger MouseInput;
    /// SendInput rejects calls whose size argument does not match the native INPUT size.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)] private struct InputUnion { [FieldOffset(0)] public KeyboardInput Keyboard; [FieldOffset(0)] public MouseInput Mouse; }
    private struct NativeInput { public uint Type; public InputUnion Union; }

    public static bool SendWinPeriod()
    {
        // Presses left Windows (0x5B) and period (0xBE), then releases them in reverse order so
        // the system sees a held chord.
        NativeInput[] inputs = [Key(0x5b), Key(0xbe), Key(0xbe, true), Key(0x5b, true)];
        // SendInput returns how many events it inserted, so anything short of all four counts as
        // failure.
        return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeInput>()) == inputs.Length;
    }
    public static nint GetWindowHandle(Window window) => new WindowInteropHelper(window).Handle;

    /// <summary>
    /// Always adds style bit 0x80 to the extended style at index -20. When clickThrough is true, it also
    /// sets 0x20 and 0x08000000, and otherwise clears them.
    /// </summary>
    public static void SetClickThrough(Window window, bool clickThrough)
    {
        nint handle = new WindowInteropHelper(window).Handle;
        // A zero handle means the window has no HWND yet, and the style is then left unchanged.
        if (handle == 0) return;
        long style = GetWindowLongPtrW(handle, -20).ToInt64() | 0x80;
        // In Win32 terms, 0x80 is WS_EX_TOOLWINDOW, 0x20 is WS_EX_TRANSPARENT, which passes mouse
        // input through to windows below, and 0x08000000 is WS_EX_NOACTIVATE.
        style = clickThrough ? (style | 0x20 | 0x08000000) : style & ~(0x20 | 0x08000000);
        SetWindowLongPtrW(handle, -20, new IntPtr(style));
        // Changed frame styles take effect only after SWP_FRAMECHANGED; 0x37 combines it with
        // no-size, no-move, no-z-order and no-activate, so the zero coordinates are ignored.
        SetWindowPos(handle, 0, 0, 0, 0, 0, 0x37);
    }

    public static void SetTopmostBounds(Window window, Rectangle bounds)
    {
        // Insert-after -1 is HWND_TOPMOST; flags 0x50 are no-activate plus show-window, and bounds
        // are taken as physical screen pixels.
        SetWindowPos(new WindowInteropHelper(window).Handle, -1, bounds.X, bounds.Y, bounds.Width, bounds.Height, 0x50);
    }

    public static void BringToTopmost(Window window)
    {
        // 0x213 keeps size and position and skips activation and owner z-order, so only the
        // topmost placement changes.
        if (window.IsVisible) SetWindowPos(GetWindowHandle(window), -1, 0, 0, 0, 0, 0x213);
    }

    public static void ReassertTopmostWindows()
    {
        foreach (HwndSource source in PresentationSource.CurrentSources.OfType<HwndSource>())
        {
            // Matches windows by the runtime type name of their root visual against a resource
            // string, so renaming that class changes which windows are re-pinned.
            if (source.RootVisual?.GetType().Name == GetString147() && IsWindowVisible(source.Handle)) SetWindowPos(source.Handle, -1, 0, 0, 0, 0, 0x213);
        }
    }

    /// <summary>
    /// Walks the windows above this one in z-order, since command 3 moves to the previous window.
    /// It reports any visible window whose rectangle intersects this window's rectangle. Unless
    /// includeOwnProcess is true, windows of this process are ignored.
    /// </summary>
    public static bool IsOverlapped(Window window, bool includeOwnProcess = false)
    {
        NativeRect target; GetWindowRect(GetWindowHandle(window), out target);
        for (nint current = GetWindow(GetWindowHandle(window), 3); current != 0; current = GetWindow(current, 3))
        {
            if (!IsWindowVisible(current)) continue;
            GetWindowThreadProcessId(current, out uint process);
            if (!includeOwnProcess && (long)process == Environment.ProcessId) continue;
            // Strict comparisons mean edges that only touch do not count: a window whose Right
            // equals this window's Left is not an overlap.
            if (GetWindowRect(current, out NativeRect rect) && rect.Right > target.Left && rect.Left < target.Right && rect.Bottom > target.Top && rect.Top < target.Bottom) return true;
        }
        return false;
    }

    public static bool IsPointCoveredByOtherProcess(Window window, NativePoint point)
    {
        for (nint current = GetWindow(GetWindowHandle(window), 3); current != 0; current = GetWindow(current, 3))
        {
            if (!IsWindowVisible(current)) continue;
            GetWindowThreadProcessId(current, out uint process);
            // The hit test is half-open, so a point exactly on Right or Bottom lies outside;
            // windows of this process never count here.
            if ((long)process != Environment.ProcessId && GetWindowRect(current, out NativeRect rect) && point.X >= rect.Left && point.X < rect.Right && point.Y >= rect.Top && point.Y < rect.Bottom) return true;
        }
        return false;
    }

    public static void ClampToWorkArea(Window window)
    {
        nint handle = GetWindowHandle(window);
        if (handle == 0) return;
        Rectangle area = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
        // GetDpiForWindow reports dots per inch with 96 as 100%, and the floor of 96 keeps the
        // scale at least 1; at 144 DPI the scale is 1.5.
        double scale = Math.Max(96, GetDpiForWindow(handle)) / 96.0;
        // MaxHeight is in device-independent units while the work area is in pixels: a 1080-pixel
        // area at scale 1.5 gives (1080-16)/1.5 ≈ 709.
        window.MaxHeight = Math.Max(100, (area.Height - 16) / scale);
        window.MaxWidth = Math.Max(80, (area.Width - 16) / scale);
        // Applies the new maximums before GetWindowRect reads the window's real size.
        window.UpdateLayout();
        GetWindowRect(handle, out NativeRect rect);
        int width = rect.Right - rect.Left;
        int height = rect.Bottom - rect.Top;
        // Keeps an 8-pixel margin; the Math.Max bound stops Math.Clamp from throwing when the
        // window is wider than the area. Example: area 0 to 1920 and width 600 let Left range from
        // 8 to 1312, so a Left of 1500 becomes 1312.
        int left = Math.Clamp(rect.Left, area.Left + 8, Math.Max(area.Left + 8, area.Right - width - 8));
        int top = Math.Clamp(rect.Top, area.Top + 8, Math.Max(area.Top + 8, area.Bottom - height - 8));
        // 0x15 moves only, keeping size and z-order and not activating.
        SetWindowPos(handle, 0, left, top, 0, 0, 0x15);
    }

    /// <summary>
    /// Type 1 marks a keyboard input and flag 2 a key release; the scan code stays 0, so the
    /// virtual key code is used.
    /// </summary>
    private static NativeInput Key(ushort key, bool up = false) => new()
    {
        Type = 1,
        Union = new InputUnion { Keyboard = new KeyboardInput { KeyCode = key, Flags = up ? 2u : 0u } }
    };
}
