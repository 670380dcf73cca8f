/*
 * Saves the game window's current frame as a BMP file under screenshots/ in the mod's folder.
 * Request calls the replaceable Grab delegate, which by default copies the main window's client
 * area through GDI. Bitmap then wraps those pixels in BMP headers, and the bytes are written to
 * disk. Whatever happens, LastResult and the log get a saved or failed line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace AccessKit.Core;

/// <summary>F6: saves the game's frame as a 32-bit BMP in screenshots/. Grab is the seam to the
/// screen.</summary>
public static class ScreenCapture
{
    private const uint SRCCOPY = 0x00CC0020;

    /// <summary>The main window's client area through GDI, 32-bit BGRA, top row first.</summary>
    public static Func<(int Width, int Height, byte[] Bgra)> Grab = GrabWindow;

    /// <summary>"Screenshot saved, 20261213-134501-qte.bmp" or "Screenshot failed, reason"; ""
    /// before the first capture.</summary>
    public static string LastResult { get; private set; } = "";

    /// <summary>Grabs the frame at once and saves it as screenshots/yyyyMMdd-HHmmss[-tag].bmp.</summary>
    public static void Request(string? tag)
    {
        try
        {
            // Grab throws when there is no game window or GetDIBits fails; the catch below turns
            // that into a "Screenshot failed" result.
            var (width, height, bgra) = Grab();
            string folder = Path.Combine(AppContext.BaseDirectory, "screenshots");
            Directory.CreateDirectory(folder);
            // With tag "qte" the name is "20261213-134501-qte.bmp"; a null or empty tag adds no
            // suffix. Two requests with the same tag in the same second produce the same name, and
            // the later write replaces the earlier file.
            string file = DateTime.Now.ToString("yyyyMMdd-HHmmss") + (string.IsNullOrEmpty(tag) ? "" : "-" + tag) + ".bmp";
            File.WriteAllBytes(Path.Combine(folder, file), Bitmap(width, height, bgra));
            LastResult = "Screenshot saved, " + file;
        }
        catch (Exception ex)
        {
            LastResult = "Screenshot failed, " + ex.Message;
        }
        // Reached on both paths, so every request leaves exactly one log line.
        Logger.Info("Screenshot", LastResult);
    }

    /// <summary>A BMP file: 14-byte file header, 40-byte info header with a negative height
    /// (top-down rows), then the pixels.</summary>
    private static byte[] Bitmap(int width, int height, byte[] bgra)
    {
        using var stream = new MemoryStream(54 + bgra.Length);
        using var w = new BinaryWriter(stream);
        w.Write((byte)'B');
        w.Write((byte)'M');
        // The file size is the 54 header bytes plus the pixels; a 320 by 180 frame has 230400
        // pixel bytes, so the file is 230454 bytes.
        w.Write(54 + bgra.Length);
        w.Write(0);
        // Pixel data starts after the 14-byte file header and the 40-byte info header.
        w.Write(54);
        w.Write(40);
        w.Write(width);
        // Negative height marks rows as top-down, matching Grab's top-row-first order.
        w.Write(-height);
        w.Write((short)1);
        w.Write((short)32);
        // Compression 0 is uncompressed RGB, and 32-bit rows need no padding.
        w.Write(0);
        w.Write(bgra.Length);
        // 2835 pixels per metre is about 72 DPI.
        w.Write(2835);
        w.Write(2835);
        w.Write(0);
        w.Write(0);
        w.Write(bgra);
        w.Flush();
        return stream.ToArray();
    }

    private static (int Width, int Height, byte[] Bgra) GrabWindow()
    {
        nint window = Process.GetCurrentProcess().MainWindowHandle;
        if (window == 0) throw new InvalidOperationException("no game window");
        GetClientRect(window, out Rect rect);
        int width = rect.Right - rect.Left;
        int height = rect.Bottom - rect.Top;
        nint screen = GetDC(window);
        nint memory = CreateCompatibleDC(screen);
        nint bitmap = CreateCompatibleBitmap(screen, width, height);
        nint old = SelectObject(memory, bitmap);
        try
        {
            BitBlt(memory, 0, 0, width, height, screen, 0, 0, SRCCOPY);
            // The negative height asks GetDIBits for top-down rows. At 32 bits per pixel the
            // buffer is exactly width times height times 4 bytes.
            var info = new BitmapInfoHeader { Size = 40, Width = width, Height = -height, Planes = 1, BitCount = 32 };
            var pixels = new byte[width * height * 4];
            if (GetDIBits(memory, bitmap, 0, (uint)height, pixels, ref info, 0) == 0)
                throw new InvalidOperationException("GetDIBits failed");
            return (width, height, pixels);
        }
        finally
        {
            // The old object is selected back before the bitmap is deleted, and the DC from GetDC
            // is released to its window.
            SelectObject(memory, old);
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(window, screen);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [DllImport("user32.dll")] private static extern bool GetClientRect(nint window, out Rect rect);
    [DllImport("user32.dll")] private static extern nint GetDC(nint window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint window, nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleBitmap(nint dc, int width, int height);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(nint dest, int x, int y, int width, int height, nint src, int srcX, int srcY, uint rop);
    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, byte[] bits, ref BitmapInfoHeader info, uint usage);
}
