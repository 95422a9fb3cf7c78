using System.Text.Json.Serialization;

namespace PeldaRel.Services
{
    /// <summary>
    /// Answer of the update check; HasUpdate is worked out by the client, not sent.
    /// </summary>
    public class UpdateCheckResult
    {
        [JsonIgnore]
        public bool HasUpdate { get; set; }
        [JsonPropertyName("latest_version")]
        public string LatestVersion { get; set; } = "";
        public bool Mandatory { get; set; }
        public string Changelog { get; set; } = "";
        [JsonPropertyName("download_url")]
        public string DownloadUrl { get; set; } = "";
    }
}
