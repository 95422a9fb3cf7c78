/*
 * Builds the split-tunnelling app list from the live process table and caches it in a static
 * field. ScanAsync either returns the cached list or runs Scan on the thread pool and stores its
 * result. Scan walks every process, resolves its executable through ExecutablePath, keeps the
 * first process per file name, and asks ExtractIconBytes for a premultiplied icon. The Win32
 * imports and the three sequential structs at the end mirror the native layouts that the icon
 * extraction passes to shell32, user32 and gdi32.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace PeldaRel.Services
{
    /// <summary>
    /// Lists the running applications for split tunnelling, one entry per executable file name.
    /// </summary>
    public static class AppScanner
    {
        /// <summary>
        /// Null until the first scan finishes; shared by every caller, so a refresh replaces the
        /// list the other callers get next.
        /// </summary>
        private static List<AppInfo> _lastScan;

        /// <summary>
        /// Runs on the thread pool; the previous result is returned unless refresh is true.
        /// </summary>
        public static async Task<List<AppInfo>> ScanAsync(bool refresh)
        {
            // The field is read once into a local, so the null check and the return see the same
            // list.
            var cached = _lastScan;
            if (!refresh && cached != null) return cached;
            // Enumerating processes and reading icons is blocking work, hence Task.Run; the caller
            // only awaits the result.
            var apps = await Task.Run(Scan);
            _lastScan = apps;
            return apps;
        }

        private static List<AppInfo> Scan()
        {
            // Split rules match the executable's file name, so processes of one file share an entry.
            var apps = new Dictionary<string, AppInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var process in Process.GetProcesses())
            {
                // Each Process holds a native handle, disposed here whether the entry is kept or
                // skipped.
                using (process)
                {
                    var path = ExecutablePath(process);
                    // A path that no longer exists, such as the file of a process deleted or
                    // renamed after it started, is skipped.
                    if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                    var fileName = Path.GetFileName(path);
                    // The key match ignores case, so chrome.exe and Chrome.exe from two folders
                    // give one entry; the first process seen wins, and later ones cost no version
                    // or icon read.
                    if (apps.ContainsKey(fileName)) continue;

                    string description = null;
                    // Version info may be missing or unreadable; the failure leaves description
                    // null, and the name falls back to the process name.
                    try { description = FileVersionInfo.GetVersionInfo(path).FileDescription; } catch { }
                    var pixels = ExtractIconBytes(path, out int width, out int height);
                    apps[fileName] = new AppInfo
                    {
                        Name = string.IsNullOrWhiteSpace(description) ? process.ProcessName : description.Trim(),
                        ProcessName = fileName,
                        Category = "Running",
                        IsRunning = true,
                        IconPixels = pixels,
                        IconWidth = width,
                        IconHeight = height
                    };
                }
            }
            // Sorted by the shown name in the user's culture, ignoring case, rather than by file
            // name.
            return apps.Values.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Null for processes whose file cannot be read: kernel threads, other users' processes.
        /// </summary>
        private static string ExecutablePath(Process process)
        {
            try
            {
                // On Linux the exe link under /proc points at the binary and LinkTarget gives its
                // path; reading another user's link throws, which lands in the catch.
                if (OperatingSystem.IsLinux())
                    return new FileInfo($"/proc/{process.Id}/exe").LinkTarget;
                // On Windows, MainModule throws for processes this user cannot open; those end as
                // null too.
                return process.MainModule?.FileName;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The executable's first large icon as 32-bit BGRA pixels, premultiplied, top row first
        /// (the layout of WriteableBitmap). Only Windows gives one; elsewhere, and on any failure,
        /// null with 0 sizes.
        /// </summary>
        public static byte[] ExtractIconBytes(string path, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(path)) return null;
            var icons = new IntPtr[1];
            try
            {
                // Asks for one large icon at index 0 and no small one; a count of 0 or a zero
                // handle means the file has no icon.
                if (ExtractIconEx(path, 0, icons, null, 1) == 0 || icons[0] == IntPtr.Zero) return null;
                // GetIconInfo hands back mask and colour bitmaps that the caller must delete,
                // which the inner finally does.
                if (!GetIconInfo(icons[0], out var info)) return null;
                var dc = CreateCompatibleDC(IntPtr.Zero);
                try
                {
                    // A monochrome icon has no colour bitmap; it yields null rather than being
                    // converted from the mask.
                    if (info.hbmColor == IntPtr.Zero || GetObject(info.hbmColor, Marshal.SizeOf<BitmapData>(), out var bitmap) == 0) return null;
                    // 40 is the size of BITMAPINFOHEADER; the negative height asks for top-down
                    // rows, and 32 bits per pixel gives 4 bytes per pixel with no row padding.
                    var header = new BitmapInfo { biSize = 40, biWidth = bitmap.bmWidth, biHeight = -bitmap.bmHeight, biPlanes = 1, biBitCount = 32 };
                    // For a 32 x 32 icon this is 32 * 32 * 4 = 4096 bytes.
                    var pixels = new byte[bitmap.bmWidth * bitmap.bmHeight * 4];
                    if (GetDIBits(dc, info.hbmColor, 0, (uint)bitmap.bmHeight, pixels, ref header, 0) == 0) return null;

                    // Icons without an alpha channel leave it 0 everywhere: those are opaque.
                    bool hasAlpha = false;
                    // Scans the alpha byte at offset 3 of each pixel and stops at the first
                    // non-zero one.
                    for (int i = 3; i < pixels.Length && !hasAlpha; i += 4) hasAlpha = pixels[i] != 0;
                    for (int i = 0; i < pixels.Length; i += 4)
                    {
                        if (!hasAlpha) { pixels[i + 3] = 255; continue; }
                        // Premultiplies each colour by alpha with integer division: blue 200 at
                        // alpha 128 becomes 200 * 128 / 255 = 100.
                        for (int c = 0; c < 3; c++) pixels[i + c] = (byte)(pixels[i + c] * pixels[i + 3] / 255);
                    }
                    width = bitmap.bmWidth;
                    height = bitmap.bmHeight;
                    return pixels;
                }
                finally
                {
                    // Runs on every exit path, including the early returns inside the try.
                    DeleteDC(dc);
                    if (info.hbmColor != IntPtr.Zero) DeleteObject(info.hbmColor);
                    if (info.hbmMask != IntPtr.Zero) DeleteObject(info.hbmMask);
                }
            }
            catch
            {
                // The sizes are only set just before a successful return, so a null result always
                // comes with 0 sizes.
                width = 0;
                height = 0;
                return null;
            }
            finally
            {
                // The icon handle from ExtractIconEx is destroyed last, after the bitmaps taken
                // from it.
                if (icons[0] != IntPtr.Zero) DestroyIcon(icons[0]);
            }
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint ExtractIconEx(string file, int index, IntPtr[] large, IntPtr[] small, uint count);
        [DllImport("user32.dll")]
        private static extern bool GetIconInfo(IntPtr icon, out IconInfo info);
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr icon);
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll", EntryPoint = "GetObjectW")]
        private static extern int GetObject(IntPtr obj, int size, out BitmapData bitmap);
        [DllImport("gdi32.dll")]
        private static extern int GetDIBits(IntPtr dc, IntPtr bitmap, uint start, uint lines, byte[] bits, ref BitmapInfo info, uint usage);

        [StructLayout(LayoutKind.Sequential)]
        private struct IconInfo
        {
            /// <summary>
            /// Field order matches the native ICONINFO; hbmColor is zero for monochrome icons.
            /// </summary>
            public bool fIcon;
            public int xHotspot;
            public int yHotspot;
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BitmapData
        {
            /// <summary>
            /// Matches the native BITMAP layout; only the width and height are read here.
            /// </summary>
            public int bmType, bmWidth, bmHeight, bmWidthBytes;
            public ushort bmPlanes, bmBitsPixel;
            public IntPtr bmBits;
        }

        // BITMAPINFOHEADER with room for the colour masks GetDIBits may write after it.
        [StructLayout(LayoutKind.Sequential)]
        private struct BitmapInfo
        {
            public uint biSize;
            public int biWidth, biHeight;
            public ushort biPlanes, biBitCount;
            public uint biCompression, biSizeImage;
            public int biXPelsPerMeter, biYPelsPerMeter;
            public uint biClrUsed, biClrImportant;
            public uint mask0, mask1, mask2, mask3;
        }
    }
}
