using System.Text.Json.Serialization;

namespace PeldaRel.Services
{
    /// <summary>
    /// One support ticket as the list shows it; the same names are used for the local cache.
    /// </summary>
    public class Ticket
    {
        public int Id { get; set; }
        public string Status { get; set; } = "";
        [JsonPropertyName("created_at")]
        public string CreatedAt { get; set; } = "";
        [JsonPropertyName("last_message")]
        public string LastMessage { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Reason { get; set; } = "";
        public string Device { get; set; } = "";
    }
}
