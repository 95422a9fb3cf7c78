namespace PeldaRel.Services
{
    /// <summary>
    /// Reply model for a device reset; Message is shown to the user as it arrives.
    /// </summary>
    public class ResetDevicesResponse
    {
        public string Message { get; set; } = "";
    }
}
