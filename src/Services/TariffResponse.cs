using System.Text.Json.Serialization;

namespace PeldaRel.Services
{
    /// <summary>
    /// Reply model for a tariff change; the new cost arrives as "daily_cost".
    /// </summary>
    public class TariffResponse
    {
        [JsonPropertyName("daily_cost")]
        public double DailyCost { get; set; }
    }
}
