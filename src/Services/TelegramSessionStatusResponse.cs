/*
 * Reply to a Telegram session status check: status, access token and token type, each bound to its
 * snake_case JSON name.
 */
using System.Text.Json.Serialization;

namespace PeldaRel.Services
{
    public class TelegramSessionStatusResponse
    {
        [JsonPropertyName("status")]
        public string Status { get; set; } = "";

        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = "";

        [JsonPropertyName("token_type")]
        public string TokenType { get; set; } = "";
    }
}
