/*
 * Holds the signed-in user's profile as read from JSON. The JsonPropertyName attributes map the
 * snake_case keys, and the other properties are matched by their own names. Every string member
 * starts as empty text, so a missing key leaves "" rather than null. Links and DnsFilter have no
 * default and stay null when the JSON lacks them.
 */
using System.Text.Json.Serialization;

namespace PeldaRel.Services
{
    /// <summary>
    /// The signed-in user's profile: account, subscription, limits, links and the DNS filter.
    /// </summary>
    public class UserProfile
    {
        public string Username { get; set; } = "";
        public string Email { get; set; } = "";
        [JsonPropertyName("web_uid")]
        public string WebUid { get; set; } = "";
        public string Status { get; set; } = "";
        public double Balance { get; set; }
        [JsonPropertyName("daily_cost")]
        public double DailyCost { get; set; }
        [JsonPropertyName("device_limit")]
        public int DeviceLimit { get; set; }
        [JsonPropertyName("active_devices_count")]
        public int ActiveDevicesCount { get; set; }
        [JsonPropertyName("referral_code")]
        public string ReferralCode { get; set; } = "";
        [JsonPropertyName("referral_count")]
        public int ReferralCount { get; set; }
        [JsonPropertyName("is_admin")]
        public bool IsAdmin { get; set; }
        [JsonPropertyName("vless_sub_url")]
        public string VlessSubUrl { get; set; } = "";
        [JsonPropertyName("panel_sub_url")]
        public string PanelSubUrl { get; set; } = "";
        public ProfileLinks Links { get; set; }
        [JsonPropertyName("dns_filter")]
        public DnsFilterPolicy DnsFilter { get; set; }
    }
}
