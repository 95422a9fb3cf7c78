using System.Text.Json.Serialization;

namespace PeldaRel.Services
{
    /// <summary>
    /// Reply model for a top-up; the payment page arrives as "pay_url".
    /// </summary>
    public class PaymentResponse
    {
        [JsonPropertyName("pay_url")]
        public string PayUrl { get; set; } = "";
    }
}
