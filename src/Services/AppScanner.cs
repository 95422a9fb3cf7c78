using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PeldaRel.Services
{
    // Placeholder until the app scanner lands.
    public static class AppScanner
    {
        public static Task<List<AppInfo>> ScanAsync(bool refresh) => throw new NotImplementedException();
        public static byte[] ExtractIconBytes(string path, out int width, out int height) => throw new NotImplementedException();
    }
}
