/*
 * Reply to ticket creation: the id read from ticket_id, plus a status string.
 */
using System.Text.Json.Serialization;

namespace PeldaRel.Services
{
    public class TicketCreateResponse
    {
        [JsonPropertyName("ticket_id")]
        public int TicketId { get; set; }

        public string Status { get; set; } = "";
    }
}
