/*
 * Server reply to a promo code: status, message, amount, and the balance read from new_balance.
 */
using System.Text.Json.Serialization;

namespace PeldaRel.Services
{
    public class PromoResponse
    {
        public string Status { get; set; } = "";
        public string Message { get; set; } = "";
        public double Amount { get; set; }
        [JsonPropertyName("new_balance")]
        public double NewBalance { get; set; }
    }
}
