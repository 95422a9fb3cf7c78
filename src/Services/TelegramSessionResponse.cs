/*
 * Reply that opens a Telegram login session, bound to the JSON fields token and bot_username.
 */
using System.Text.Json.Serialization;

namespace PeldaRel.Services
{
    public class TelegramSessionResponse
    {
        [JsonPropertyName("token")]
        public string Token { get; set; } = "";

        [JsonPropertyName("bot_username")]
        public string BotUsername { get; set; } = "";
    }
}
