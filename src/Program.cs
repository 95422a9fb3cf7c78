using System;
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
            var host = UnoPlatformHostBuilder.Create()
                .App(() => new App())
                .UseX11()
                .UseWin32()
                .Build();

            host.Run();
        }
    }
}
