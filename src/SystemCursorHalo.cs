/*
 * Draws a halo around the standard arrow and installs the result as the system-wide arrow cursor,
 * then puts the stock cursors back when the halo is turned off or the process ends. ApplyHalo
 * checks the settings and the live cursor state. It makes sure a watcher copy of this executable
 * is running, builds the composite cursor in CreateHighContrastCursor and hands it to
 * SetSystemCursor. ClearHalo and ReleaseOnProcessExit undo the change. The watcher exists so the
 * cursors can also be restored from outside this process.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using App.Resources;
using IxsaZo;

namespace AddOns;

internal sealed class SystemCursorHalo : IDisposable
{
    private const uint OCR_NORMAL = 32512;

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int Size;
        public int Flags;
        public nint Handle;
        public NativeMethods.NativePoint ScreenPosition;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        public int IsIcon;
        public uint X;
        public uint Y;
        public nint Mask;
        public nint Color;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    [DllImport("user32.dll")]
    private static extern nint LoadCursor(nint instance, nint identifier);

    [DllImport("user32.dll")]
    private static extern bool GetCursorInfo(ref CursorInfo info);

    [DllImport("user32.dll")]
    private static extern nint CopyIcon(nint icon);

    [DllImport("user32.dll")]
    private static extern bool GetIconInfo(nint icon, out IconInfo info);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll")]
    private static extern nint CreateIconIndirect(ref IconInfo icon);

    [DllImport("user32.dll")]
    private static extern bool SetSystemCursor(nint cursor, uint id);

    [DllImport("user32.dll")]
    private static extern bool SystemParametersInfo(uint action, uint parameter, nint data, uint winIni);

    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint deviceContext, ref BitmapInfoHeader info, uint colors, out nint bits,
        nint section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern nint CreateBitmap(int width, int height, uint planes, uint bits, nint data);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);

    private nint _arrow;
    private Process? _helper;
    private DateTime _retryAfter;
    /// <summary>
    /// Reset to this value on every clear so a new settings key never matches a cleared state.
    /// </summary>
    private string _cacheKey = StringTable.GetString33();
    /// <summary>
    /// True only after SetSystemCursor succeeded, and false again only after RestoreSystemCursors
    /// reported success.
    /// </summary>
    internal bool IsHaloApplied { get; private set; }

    internal static bool RestoreSystemCursors()
    {
        return SystemParametersInfo(87, 0, 0, 0);
    }

    /// <summary>
    /// Runs against another process's id. It acts only when that process runs this same executable,
    /// and it sets the event that EnsureHelper waits on because the name is built the same way. It
    /// then blocks until that process exits and restores the cursors. A process that is already
    /// gone throws ArgumentException, so the cursors are restored at once. Any other failure, such
    /// as a missing event, is ignored.
    /// </summary>
    internal static void ReleaseOnProcessExit(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            if (!string.Equals(process.MainModule?.FileName, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)) return;
            using var shutDown = EventWaitHandle.OpenExisting(StringTable.GetString444() + processId);
            shutDown.Set();
            process.WaitForExit();
            RestoreSystemCursors();
        }
        catch (ArgumentException)
        {
            RestoreSystemCursors();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reuses a helper that is still running. Otherwise it starts this executable again with an
    /// argument and this process's id, and it counts the start as a success only if the named event
    /// is signalled within 3000 ms and the helper is still alive.
    /// </summary>
    private bool EnsureHelper()
    {
        if (_helper is { HasExited: false }) return true;
        _helper?.Dispose();
        // The event is created before the child starts, so the child's signal cannot arrive before
        // anyone is listening.
        var ready = new EventWaitHandle(false, EventResetMode.AutoReset, StringTable.GetString444() + Environment.ProcessId);
        try
        {
            var start = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            start.ArgumentList.Add(StringTable.GetString6());
            start.ArgumentList.Add(Environment.ProcessId.ToString());
            _helper = Process.Start(start);
            return _helper is not null && ready.WaitOne(3000) && !_helper.HasExited;
        }
        finally { ready.Dispose(); }
    }

    /// <summary>
    /// Returns whether the halo is in place after the call. A failure blocks new attempts for one
    /// minute, and during that time the last state is returned without touching the cursor.
    /// </summary>
    internal bool ApplyHalo(PenSettings settings, double scale, bool cursorVisible)
    {
        if (!cursorVisible || !settings.Halo || !settings.SystemMenuCursor)
        {
            ClearHalo();
            return false;
        }
        if (DateTime.UtcNow < _retryAfter) return IsHaloApplied;
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        // Acts only when the call succeeds, the flags equal 1 and the current cursor is the stock
        // arrow. In any other case the halo is removed.
        if (!GetCursorInfo(ref info) || info.Flags != 1 || info.Handle != LoadCursor(nint.Zero, new nint(OCR_NORMAL)))
        {
            ClearHalo();
            return false;
        }
        // Every input that changes the drawing goes into the key, so unchanged settings skip
        // rebuilding. For example, with the same size, colour and scale on the next call, it
        // returns true straight away.
        var key = $"{settings.HaloStyle}|{settings.HaloColor}|{settings.HaloSize}|{settings.HaloThickness}|{settings.HaloOpacity}|{scale}";
        if (IsHaloApplied && _cacheKey == key) return true;
        try
        {
            if (!EnsureHelper())
            {
                _retryAfter = DateTime.UtcNow.AddMinutes(1);
                ClearHalo();
                return false;
            }
            // The arrow is copied once and kept until ClearHalo, so later rebuilds reuse that same
            // source image.
            if (_arrow == nint.Zero) _arrow = CopyIcon(info.Handle);
            var cursor = CreateHighContrastCursor(settings, scale, _arrow);
            if (cursor == nint.Zero) throw new InvalidOperationException(StringTable.GetString446());
            // On success the system owns the new cursor. On failure the handle is still ours, so
            // it is destroyed here.
            if (!SetSystemCursor(cursor, OCR_NORMAL))
            {
                DestroyIcon(cursor);
                throw new InvalidOperationException(StringTable.GetString447());
            }
            IsHaloApplied = true;
            _cacheKey = key;
            return true;
        }
        catch (Exception exception)
        {
            AppStorage.LogError(exception);
            ClearHalo();
            _retryAfter = DateTime.UtcNow.AddMinutes(1);
            return false;
        }
    }

    /// <summary>
    /// Returns zero when the source cannot be read or a bitmap cannot be allocated. GetIconInfo
    /// hands back bitmaps that must be deleted, which the outer finally does.
    /// </summary>
    private static nint CreateHighContrastCursor(PenSettings settings, double scale, nint source)
    {
        IconInfo original;
        if (!GetIconInfo(source, out original)) return nint.Zero;
        try
        {
            var image = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(source, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            // Example: HaloSize 40 at scale 1.5 gives radius 30. With a 32-pixel arrow, the margin
            // is max(76, 72) = 76, so the canvas is 76 pixels with its origin at 38.
            var radius = Math.Clamp(settings.HaloSize * scale / 2d, 10, 110);
            var visualMargin = Math.Max(radius * 2 + 16, Math.Max(image.PixelWidth, image.PixelHeight) * 2 + 8);
            var size = Math.Clamp((int)Math.Ceiling(visualMargin), 64, 256);
            var origin = size / 2;
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                HaloRenderer.DrawHalo(context, new System.Windows.Point(origin, origin), settings.HaloStyle,
                    settings.HaloColor, radius, settings.HaloThickness * scale, settings.HaloOpacity);
                // Shifting by the source hotspot puts the arrow's tip on the halo's centre, which
                // also becomes the new hotspot.
                context.DrawImage(image, new Rect(origin - original.X, origin - original.Y, image.PixelWidth, image.PixelHeight));
            }
            var rendered = new RenderTargetBitmap(size, size, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rendered.Render(visual);
            var pixels = new byte[size * size * 4];
            rendered.CopyPixels(pixels, size * 4, 0);
            // A negative height makes the DIB top-down, matching the row order that CopyPixels
            // wrote. Its 32 bits per pixel carry the premultiplied alpha.
            var header = new BitmapInfoHeader
            {
                Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
                Width = size,
                Height = -size,
                Planes = 1,
                BitCount = 32
            };
            var color = CreateDIBSection(nint.Zero, ref header, 0, out var bits, nint.Zero, 0);
            var mask = CreateBitmap(size, size, 1, 1, nint.Zero);
            try
            {
                if (color == nint.Zero || mask == nint.Zero) return nint.Zero;
                Marshal.Copy(pixels, 0, bits, pixels.Length);
                var icon = new IconInfo { IsIcon = 0, X = (uint)origin, Y = (uint)origin, Mask = mask, Color = color };
                return CreateIconIndirect(ref icon);
            }
            finally
            {
                // CreateIconIndirect keeps its own copies, so both bitmaps are deleted whether or
                // not the icon was created.
                if (color != nint.Zero) DeleteObject(color);
                if (mask != nint.Zero) DeleteObject(mask);
            }
        }
        finally
        {
            if (original.Mask != nint.Zero) DeleteObject(original.Mask);
            if (original.Color != nint.Zero) DeleteObject(original.Color);
        }
    }

    internal void ClearHalo()
    {
        if (IsHaloApplied)
        {
            // If the restore fails, the state is kept so a later call retries it.
            if (!RestoreSystemCursors()) return;
            IsHaloApplied = false;
            _cacheKey = StringTable.GetString33();
        }
        if (_arrow == nint.Zero) return;
        DestroyIcon(_arrow);
        _arrow = nint.Zero;
    }

    public void Dispose()
    {
        ClearHalo();
        _helper?.Dispose();
    }
}
