/*
 * Turns a VLESS server entry that uses XHTTP over verified TLS into an Xray-format JSON
 * configuration with one local SOCKS inbound and one VLESS outbound. Build first checks the server
 * fields and the query string of its raw URI, and throws InvalidOperationException for anything
 * outside the accepted set. It then copies only whitelisted scalar values from the "extra" query
 * parameter into the XHTTP settings, next to the validated path, mode and host.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace PeldaRel.Services;

public static class CdnXrayConfig
{
    /// <summary>
    /// Property names allowed inside the "extra" JSON; any other name rejects the whole
    /// configuration. Matching is ordinal, so "XPaddingBytes" would be refused.
    /// </summary>
    private static readonly HashSet<string> ExtraKeys = new(StringComparer.Ordinal)
    {
        "xPaddingBytes", "xPaddingObfsMode", "xPaddingKey", "xPaddingHeader",
        "xPaddingPlacement", "xPaddingMethod", "sessionPlacement", "sessionKey",
        "seqPlacement", "seqKey", "uplinkHTTPMethod", "uplinkDataPlacement",
        "uplinkChunkSize", "noSSEHeader", "noGRPCHeader", "scMaxBufferedPosts",
        "scMaxEachPostBytes", "scMinPostsIntervalMs", "scStreamUpServerSecs",
        "serverMaxHeaderBytes",
    };

    public const int SocksPort = 29814;

    /// <summary>
    /// connectAddress is only the dialled address; the TLS server name and the XHTTP host come from
    /// Sni or Host, so the two may differ.
    /// </summary>
    public static string Build(VpnServer server, string connectAddress)
    {
        // Requires xhttp and tls (case-insensitive), certificate checking on, a GUID-parseable
        // Uuid and a port from 1 to 65535; for example, port 0 or Insecure=true throws.
        if (!server.Transport.Equals("xhttp", StringComparison.OrdinalIgnoreCase)
            || !server.Security.Equals("tls", StringComparison.OrdinalIgnoreCase)
            || server.Insecure
            || !Guid.TryParse(server.Uuid, out _)
            || server.Port is < 1 or > 65535)
        {
            throw new InvalidOperationException("CDN требует VLESS/XHTTP с проверкой TLS.");
        }

        // new Uri throws UriFormatException for a relative or malformed RawUri, and that exception
        // reaches the caller unchanged.
        var query = System.Web.HttpUtility.ParseQueryString(new Uri(server.RawUri).Query);
        // A missing encryption value defaults to "none"; any other value must match the whole
        // pattern (\A to \z): a fixed prefix followed by exactly 43 or 1579 URL-safe characters.
        var encryption = query["encryption"] ?? "none";
        if (encryption != "none" && !System.Text.RegularExpressions.Regex.IsMatch(encryption,
            "\\Amlkem768x25519plus\\.native\\.0rtt\\.(?:[A-Za-z0-9_-]{43}|[A-Za-z0-9_-]{1579})\\z"))
        {
            throw new InvalidOperationException("Неподдерживаемое шифрование CDN.");
        }
        // A missing mode means packet-up, and packet-up is the only mode accepted.
        var mode = query["mode"] ?? "packet-up";
        if (mode != "packet-up")
        {
            throw new InvalidOperationException("Неподдерживаемый режим CDN.");
        }
        // The path must start with "/" and contain no CR or LF before it is placed into the XHTTP
        // settings.
        if (!server.Path.StartsWith("/", StringComparison.Ordinal)
            || server.Path.Contains('\n') || server.Path.Contains('\r'))
        {
            throw new InvalidOperationException("Некорректный путь CDN.");
        }

        var extra = new Dictionary<string, object?>();
        var raw = query["extra"];
        if (!string.IsNullOrEmpty(raw))
        {
            // The length cap is checked before parsing. Invalid JSON throws JsonException, and a
            // non-object root throws from EnumerateObject.
            if (raw.Length > 16384)
            {
                throw new InvalidOperationException("Слишком большие параметры CDN.");
            }
            using var document = JsonDocument.Parse(raw);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Each property must be whitelisted and hold a string, number or boolean; objects,
                // arrays and null throw. Clone keeps the value usable after the document is
                // disposed.
                if (!ExtraKeys.Contains(property.Name)
                    || property.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array or JsonValueKind.Null)
                {
                    throw new InvalidOperationException("Неподдерживаемый параметр CDN.");
                }
                extra[property.Name] = property.Value.Clone();
            }
        }
        // path, mode and host are not in ExtraKeys, so these three always come from the validated
        // server fields.
        extra["path"] = server.Path;
        extra["mode"] = mode;
        // Empty or whitespace SNI falls back to Host, and the same name is used for TLS
        // verification with allowInsecure fixed to false.
        var host = string.IsNullOrWhiteSpace(server.Sni) ? server.Host : server.Sni;
        extra["host"] = host;

        var config = new
        {
            log = new { loglevel = "warning", access = "none" },
            inbounds = new[]
            {
                new
                {
                    listen = "127.0.0.1",
                    port = SocksPort,
                    protocol = "socks",
                    settings = new { auth = "noauth", udp = false },
                },
            },
            outbounds = new[]
            {
                new
                {
                    protocol = "vless",
                    settings = new
                    {
                        vnext = new[]
                        {
                            new
                            {
                                address = connectAddress,
                                port = server.Port,
                                users = new[] { new { id = server.Uuid, encryption } },
                            },
                        },
                    },
                    streamSettings = new
                    {
                        network = "xhttp",
                        security = "tls",
                        tlsSettings = new
                        {
                            serverName = host,
                            allowInsecure = false,
                            alpn = new[] { "h2", "http/1.1" },
                        },
                        xhttpSettings = extra,
                    },
                },
            },
        };
        // Default serializer options write the anonymous property names exactly as declared, and
        // cloned JsonElement values as their raw JSON.
        return JsonSerializer.Serialize(config);
    }
}
