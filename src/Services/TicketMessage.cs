using System.Text.Json.Serialization;

namespace PeldaRel.Services
{
    /// <summary>
    /// One message of a ticket's chat; IsAdmin marks the support side.
    /// </summary>
    public class TicketMessage
    {
        public string Text { get; set; } = "";
        [JsonPropertyName("is_admin")]
        public bool IsAdmin { get; set; }
        [JsonPropertyName("created_at")]
        public string CreatedAt { get; set; } = "";
    }
}
