namespace PeldaRel.Services
{
    /// <summary>
    /// An application the split tunnelling list offers; ProcessName is the executable's file name.
    /// </summary>
    public class AppInfo
    {
        public string Name { get; set; } = "";
        public string ProcessName { get; set; } = "";
        public string Category { get; set; } = "";
        public bool IsRunning { get; set; }
        public byte[] IconPixels { get; set; }
        public int IconWidth { get; set; }
        public int IconHeight { get; set; }
    }
}
