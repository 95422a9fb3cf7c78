using System;
using System.Diagnostics;
using PeldaRel.Services;
using Uno.UI.Hosting;

namespace PeldaRel
{
    /// <summary>
    /// Process entry point: hosts App on X11 (Linux) or Win32 (Windows) through the Uno Platform.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // One running copy: a second launch brings the first one's window forward and ends.
            if (OperatingSystem.IsWindows())
            {
                using var current = Process.GetCurrentProcess();
                foreach (var other in Process.GetProcessesByName(current.ProcessName))
                {
                    if (other.Id != current.Id && MainWindowActivation.TryActivate(other.Id)) return;
                }
            }

            var host = UnoPlatformHostBuilder.Create()
                .App(() => new App())
                .UseX11()
                .UseWin32()
                .Build();

            host.Run();
        }
    }
}
