using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PeldaRel.Services
{
    /// <summary>
    /// Direct links of the profile, one list per protocol; a missing list stays null.
    /// </summary>
    public class ProfileLinks
    {
        [JsonPropertyName("olcrtc")]
        public List<string> OlcRtcLinks { get; set; }
        [JsonPropertyName("naive")]
        public List<string> NaiveLinks { get; set; }
        [JsonPropertyName("tt")]
        public List<string> TtLinks { get; set; }
        [JsonPropertyName("awg")]
        public List<string> AwgLinks { get; set; }
    }
}
