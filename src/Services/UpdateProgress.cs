namespace PeldaRel.Services
{
    /// <summary>
    /// One progress report of an update download.
    /// </summary>
    public class UpdateProgress
    {
        public double ProgressPercentage { get; set; }
        public double SpeedBytesPerSecond { get; set; }
    }
}
