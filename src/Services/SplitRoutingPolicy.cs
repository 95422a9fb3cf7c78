/*
 * Builds routing rule objects that send selected applications, matched by executable path, either
 * through the proxy or directly, followed by a catch-all rule for traffic from the tun-in inbound.
 */
namespace PeldaRel.Services;


public static class SplitRoutingPolicy
{
    public static List<object> Rules(bool enabled, string mode, IEnumerable<string> applications)
    {
        var names = applications.Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Each name is regex-escaped and anchored after the start or a path separator, so
        // chrome.exe matches C:\Apps\chrome.exe but not notchrome.exe.
        var patterns = names.Select(name => "(?i)(?:^|[\\\\/])" +
            string.Concat(name.Select(c => "\\.+*?()|[]{}^$".Contains(c) ? "\\" + c : c.ToString())) + "$")
            .ToArray();
        var rules = new List<object>();
        if (enabled && mode == "ProxySelected")
        {
            if (names.Length > 0) rules.Add(new { process_path_regex = patterns, outbound = "proxy" });
            rules.Add(new { inbound = new[] { "tun-in" }, outbound = "direct-out" });
        }
        else
        {
            if (enabled && mode == "BypassSelected" && names.Length > 0)
                rules.Add(new { process_path_regex = patterns, outbound = "direct-out" });
            rules.Add(new { inbound = new[] { "tun-in" }, outbound = "proxy" });
        }
        return rules;
    }
}
