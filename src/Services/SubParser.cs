/*
 * Turns subscription input into VpnServer records. FetchServersAsync either parses a single direct
 * link or downloads a subscription body, Base64-decodes it when possible, and hands each line to
 * ParseUri. ParseUri splits the link by hand and fills in the fields for its protocol. TrustTunnel
 * payloads are read as tag/length records through ReadVarInt, and AmneziaWG payloads are inflated
 * by DecodeAmneziaWgJson and searched through GetActiveAmneziaElement. A link that cannot be
 * parsed yields null, while a downloaded subscription with no usable lines throws.
 */
using System;

namespace PeldaRel.Services
{
    /// <summary>
    /// Mutable record filled by ParseUri; each branch sets only the fields of its own protocol, so
    /// the others keep these defaults, e.g. Transport stays "tcp" on Hysteria 2 entries.
    /// </summary>
    public class VpnServer
    {
        public string Host { get; set; } = "";
        public string Protocol { get; set; } = "Vless";
        private string _name = "Unknown Server";
        public string Name
        {
            // Reading returns LocationNames.Display applied to the stored name and Host, which is
            // not necessarily the text that was set.
            get => LocationNames.Display(_name, Host);
            set => _name = value;
        }
        /// <summary>
        /// Identity without the port: a JSON array of the lowercased host, protocol and transport,
        /// the path as is, and the UUID only for OLCRTC. JSON encoding keeps the fields apart even
        /// when they contain separators; host "HOST", Vless, tcp and an empty path give
        /// ["host","vless","tcp","",""].
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string LocationKey =>
            System.Text.Json.JsonSerializer.Serialize(new[] { Host.ToLowerInvariant(), Protocol.ToLowerInvariant(), Transport.ToLowerInvariant(), Path, Protocol.Equals("OLCRTC", StringComparison.OrdinalIgnoreCase) ? Uuid : "" });
        /// <summary>
        /// Adds the port, so two entries that differ only in port share a LocationKey but not a
        /// ConnectionKey, e.g. ...,"",""]:443.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string ConnectionKey => LocationKey + ":" + Port;

        /// <summary>
        /// ParseUri sets 443 when no port is given and 0 when the port text is not a number.
        /// </summary>
        public int Port { get; set; }
        public string RawUri { get; set; } = "";

        // VLESS specifics
        public string Sni { get; set; } = "";
        public string Uuid { get; set; } = "";
        public string Encryption { get; set; } = "none";
        public string Transport { get; set; } = "tcp";
        public string Path { get; set; } = "";
        public string Flow { get; set; } = "";
        public string Security { get; set; } = ""; // e.g. "reality" or "tls"
        public string PublicKey { get; set; } = "";
        public string ShortId { get; set; } = "";
        public string Fingerprint { get; set; } = "chrome";

        // Hysteria 2 & NaiveProxy specifics
        public string Password { get; set; } = "";
        public bool Insecure { get; set; } = false;
        public string Obfs { get; set; } = "none";
        public string ObfsPassword { get; set; } = "";

        // TrustTunnel specifics
        public string UpstreamProtocol { get; set; } = "http3";
        /// <summary>
        /// Holds PEM text built by ConvertDerToPem, or stays empty.
        /// </summary>
        public string Certificate { get; set; } = "";
    }

    public static class SubParser
    {
        /// <summary>
        /// A single client is shared by every fetch.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Downloads subscription and decodes base64 into an array of VpnServer.
        /// </summary>
        public static async Task<List<VpnServer>> FetchServersAsync(string subUrl)
        {
            var servers = new List<VpnServer>();
            // Empty input gives an empty list, whereas a downloaded subscription with no usable
            // lines throws.
            if (string.IsNullOrEmpty(subUrl)) return servers;

            // If it's a direct node link, parse it directly!
            if (subUrl.StartsWith("olcrtc://", StringComparison.OrdinalIgnoreCase) ||
                subUrl.StartsWith("vless://", StringComparison.OrdinalIgnoreCase) ||
                subUrl.StartsWith("hysteria2://", StringComparison.OrdinalIgnoreCase) ||
                subUrl.StartsWith("hy2://", StringComparison.OrdinalIgnoreCase) ||
                subUrl.StartsWith("naive+https://", StringComparison.OrdinalIgnoreCase) ||
                subUrl.StartsWith("naive+http://", StringComparison.OrdinalIgnoreCase) ||
                subUrl.StartsWith("socks5://", StringComparison.OrdinalIgnoreCase) ||
                subUrl.StartsWith("tt://", StringComparison.OrdinalIgnoreCase) ||
                subUrl.StartsWith("vpn://", StringComparison.OrdinalIgnoreCase) ||
                subUrl.StartsWith("awg://", StringComparison.OrdinalIgnoreCase) ||
                subUrl.StartsWith("amneziawg://", StringComparison.OrdinalIgnoreCase))
            {
                // A single node link skips the download, and if it cannot be parsed the result is
                // an empty list, not an exception. The prefix test runs before trimming, so
                // leading whitespace sends the text down the download path.
                var directServer = ParseUri(subUrl.Trim());
                if (directServer != null) servers.Add(directServer);
                return servers;
            }

            try
            {
                string downloadUrl = subUrl;
                // Text without an http(s) scheme is treated as a path on a fixed base host, and a
                // slash is added only when missing, so "abc" and "/abc" both end in "/abc".
                if (!downloadUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !downloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    downloadUrl = "https://subscriptions.example" + (downloadUrl.StartsWith("/") ? "" : "/") + downloadUrl;
                }
                // App.Hwid is appended URL-encoded unless the URL already has an hwid= parameter,
                // joined with & when a query exists, so "/sub?x=1" becomes "/sub?x=1&hwid=...".
                if (!downloadUrl.Contains("hwid="))
                {
                    downloadUrl += (downloadUrl.Contains("?") ? "&" : "?") + "hwid=" + System.Web.HttpUtility.UrlEncode(App.Hwid);
                }

                var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
                // TryAddWithoutValidation stores these values without header-format checks;
                // x-ver-os carries only the major OS version number.
                request.Headers.TryAddWithoutValidation("User-Agent", "sing-box/1.8.0");
                request.Headers.TryAddWithoutValidation("x-hwid", App.Hwid);
                request.Headers.TryAddWithoutValidation("x-device-os", "Windows");
                request.Headers.TryAddWithoutValidation("x-ver-os", Environment.OSVersion.Version.Major.ToString());
                request.Headers.TryAddWithoutValidation("x-device-model", "PC");
                request.Headers.TryAddWithoutValidation("x-app-version", "1.1.2");
                request.Headers.Accept.ParseAdd("application/json, text/plain, */*");

                var response = await _httpClient.SendAsync(request);
                // A non-success status throws HttpRequestException to the caller, as does a failed
                // send.
                response.EnsureSuccessStatusCode();

                string content = await response.Content.ReadAsStringAsync();
                content = content.Trim();
                // A blank body throws before any decoding is tried.
                if (string.IsNullOrEmpty(content)) throw new InvalidDataException("Empty subscription");

                // Handle Base64 decoding if needed
                string decoded = content;
                try
                {
                    // Base64 strings from web servers sometimes have newlines or URL-safe characters
                    var cleaned = content.Replace("\r", "").Replace("\n", "").Trim();
                    // The URL-safe alphabet is mapped back to the standard one before decoding.
                    cleaned = cleaned.Replace('-', '+').Replace('_', '/');
                    // Padding restores a multiple of 4: a length of 10 gets "==". A length of 4k+1
                    // gets "===", which FromBase64String rejects, so that body is used as plain
                    // text.
                    int padding = cleaned.Length % 4;
                    if (padding > 0) cleaned += new string('=', 4 - padding);

                    byte[] decodedBytes = Convert.FromBase64String(cleaned);
                    decoded = System.Text.Encoding.UTF8.GetString(decodedBytes);
                }
                catch
                {
                    // Not base64, just plain links
                    decoded = content;
                }

                // Any newline style splits entries; blank lines are dropped, and lines that
                // ParseUri rejects are skipped without an error.
                var lines = decoded.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    var server = ParseUri(line.Trim());
                    if (server != null) servers.Add(server);
                }
            }
            catch (Exception)
            {
                throw;
            }

            if (servers.Count == 0)
                throw new InvalidDataException("Subscription contains no supported locations");
            return servers;
        }

        private static string ExtractDomainFromBytes(byte[] bytes)
        {
            for (int i = 0; i < bytes.Length - 4; i++)
            {
                if ((bytes[i] == (byte)'.' && bytes[i + 1] == (byte)'s' && bytes[i + 2] == (byte)'u') ||
                    (bytes[i] == (byte)'.' && bytes[i + 1] == (byte)'c' && bytes[i + 2] == (byte)'o' && bytes[i + 3] == (byte)'m') ||
                    (bytes[i] == (byte)'.' && bytes[i + 1] == (byte)'n' && bytes[i + 2] == (byte)'e' && bytes[i + 3] == (byte)'t') ||
                    (bytes[i] == (byte)'.' && bytes[i + 1] == (byte)'o' && bytes[i + 2] == (byte)'r' && bytes[i + 3] == (byte)'g'))
                {
                    int start = i;
                    while (start > 0 && (char.IsLetterOrDigit((char)bytes[start - 1]) || bytes[start - 1] == (byte)'-' || bytes[start - 1] == (byte)'.' || bytes[start - 1] == (byte)':'))
                    {
                        start--;
                    }
                    int extEnd = i + 3;
                    if (bytes[i + 1] == 'c' || bytes[i + 1] == 'n' || bytes[i + 1] == 'o') extEnd = i + 4;
                    
                    int end = extEnd;
                    if (end < bytes.Length && bytes[end] == (byte)':')
                    {
                        end++;
                        while (end < bytes.Length && char.IsDigit((char)bytes[end])) end++;
                        extEnd = end;
                    }
                    if (extEnd - start > 4)
                    {
                        string extracted = System.Text.Encoding.ASCII.GetString(bytes, start, extEnd - start);
                        return extracted.Trim('.');
                    }
                }
            }
            return "TrustTunnel Server";
        }

        /// <summary>
        /// Decodes an AmneziaWG payload: URL-safe Base64 is padded and decoded, the first 4 bytes
        /// are dropped, the next 2 are skipped, and the rest is inflated as raw deflate and read as
        /// UTF-8. Any failure gives an empty string, which ParseUri treats as unparseable.
        /// </summary>
        public static string DecodeAmneziaWgJson(string payload)
        {
            try
            {
                payload = payload.Replace('-', '+').Replace('_', '/');
                while (payload.Length % 4 != 0) payload += "=";
                byte[] data = Convert.FromBase64String(payload);

                // Six bytes or fewer leave no compressed data after the 4 dropped and 2 skipped
                // bytes; 10 decoded bytes, for example, leave 4 to inflate.
                if (data.Length <= 6) return "";
                byte[] inner = new byte[data.Length - 4];
                Array.Copy(data, 4, inner, 0, inner.Length);

                int skip = 2;
                string result = "";
                using (var ms = new System.IO.MemoryStream(inner, skip, inner.Length - skip))
                using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress))
                using (var outMs = new System.IO.MemoryStream())
                {
                    var buf = new byte[1024];
                    // A read error stops inflation but keeps the bytes produced so far.
                    try {
                        int len;
                        while ((len = ds.Read(buf, 0, buf.Length)) > 0) outMs.Write(buf, 0, len);
                    } catch (Exception) {}
                    result = System.Text.Encoding.UTF8.GetString(outMs.ToArray());
                }

                if (string.IsNullOrEmpty(result)) return "";
                if (!result.Trim().EndsWith("}")) result += "\\\"}\"}}]}";
                return result;
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Picks the element that settings are read from: the root by default, or the JSON parsed
        /// from containers[0].awg.last_config when that is a non-empty string of valid JSON. In
        /// that case the parsed document is returned and must outlive activeElement, because the
        /// element belongs to it; the caller disposes it with a using block, which accepts null.
        /// Only the first container is examined, and a last_config that is not a string throws
        /// outside the local try.
        /// </summary>
        public static System.Text.Json.JsonDocument? GetActiveAmneziaElement(System.Text.Json.JsonDocument doc, out System.Text.Json.JsonElement activeElement)
        {
            activeElement = doc.RootElement;
            if (doc.RootElement.TryGetProperty("containers", out var containers) &&
                containers.ValueKind == System.Text.Json.JsonValueKind.Array &&
                containers.GetArrayLength() > 0)
            {
                var firstContainer = containers[0];
                if (firstContainer.TryGetProperty("awg", out var awg) &&
                    awg.TryGetProperty("last_config", out var lastConfig))
                {
                    var configJsonStr = lastConfig.GetString();
                    if (!string.IsNullOrEmpty(configJsonStr))
                    {
                        try
                        {
                            var parsedConfig = System.Text.Json.JsonDocument.Parse(configJsonStr);
                            activeElement = parsedConfig.RootElement;
                            return parsedConfig;
                        }
                        catch { }
                    }
                }
            }
            return null;
        }

        public static VpnServer? ParseUri(string uriStr)
        {
            if (string.IsNullOrEmpty(uriStr)) return null;

            try
            {
                if (uriStr.StartsWith("olcrtc://", StringComparison.OrdinalIgnoreCase))
                    return OlcRtcConfig.Parse(uriStr);
                var server = new VpnServer { RawUri = uriStr };
                
                // Explicit scheme parsing to avoid System.Uri collisions with custom schemes
                string scheme = "";
                string restOfUri = uriStr;
                int schemeIdx = uriStr.IndexOf("://");
                if (schemeIdx != -1)
                {
                    scheme = uriStr.Substring(0, schemeIdx);
                    restOfUri = uriStr.Substring(schemeIdx + 3);
                }
                else
                {
                    return null;
                }

                string name = "";
                // The fragment is cut first, so a '?' or '@' inside the name never reaches the
                // query or address split; the query is likewise cut before the '@' search.
                int hashIdx = restOfUri.IndexOf('#');
                if (hashIdx != -1)
                {
                    name = restOfUri.Substring(hashIdx + 1);
                    restOfUri = restOfUri.Substring(0, hashIdx);
                }

                string query = "";
                int queryIdx = restOfUri.IndexOf('?');
                if (queryIdx != -1)
                {
                    query = restOfUri.Substring(queryIdx + 1);
                    restOfUri = restOfUri.Substring(0, queryIdx);
                }

                string userInfo = "";
                string serverAddr = restOfUri;
                int atIdx = restOfUri.IndexOf('@');
                if (atIdx != -1)
                {
                    userInfo = restOfUri.Substring(0, atIdx);
                    serverAddr = restOfUri.Substring(atIdx + 1);
                }

                string host = serverAddr;
                int port = 443;
                // LastIndexOf keeps colons in the host, so "[::1]:443" yields the host "[::1]"; a
                // non-numeric port leaves 0, because TryParse sets its output even on failure.
                int colonIdx = serverAddr.LastIndexOf(':');
                if (colonIdx != -1)
                {
                    host = serverAddr.Substring(0, colonIdx);
                    int.TryParse(serverAddr.Substring(colonIdx + 1), out port);
                }

                server.Host = host;
                server.Port = port;

                if (!string.IsNullOrEmpty(name))
                {
                    server.Name = System.Web.HttpUtility.UrlDecode(name);
                }
                else
                {
                    server.Name = $"{host}:{port}";
                }

                // ParseQueryString decodes values and returns null for absent keys, which is why
                // each lookup has a ?? default.
                var queryParams = System.Web.HttpUtility.ParseQueryString(query);

                if (scheme.Equals("vless", StringComparison.OrdinalIgnoreCase))
                {
                    server.Uuid = System.Web.HttpUtility.UrlDecode(userInfo);
                    server.Encryption = queryParams["encryption"] ?? "none";
                    server.Sni = queryParams["sni"] ?? "";
                    // Only the exact strings "1" and "true" enable Insecure; any other spelling
                    // leaves it false.
                    server.Insecure = queryParams["insecure"] == "1" || queryParams["allowInsecure"] == "true";
                    server.Flow = queryParams["flow"] ?? "";
                    server.Security = queryParams["security"] ?? "";
                    // Each field takes its short link key first and a longer alias second.
                    server.PublicKey = queryParams["pbk"] ?? queryParams["public_key"] ?? "";
                    server.ShortId = queryParams["sid"] ?? queryParams["short_id"] ?? "";
                    server.Fingerprint = queryParams["fp"] ?? "chrome";
                    var transport = queryParams["type"] ?? queryParams["transport"] ?? "tcp";
                    server.Transport = transport;
                    // serviceName is the fallback when no path is given.
                    server.Path = queryParams["path"] ?? queryParams["serviceName"] ?? "";
                    if (transport.Equals("xhttp", StringComparison.OrdinalIgnoreCase))
                    {
                        // XHTTP/CDN is an xhttp+TLS transport, not XRAY/VLESS Reality. Keep its
                        // connection key, raw link, and display protocol independent.
                        server.Protocol = "CDN";
                        server.Path = queryParams["xhttp-path"] ?? queryParams["path"] ?? "/";
                    }
                    else server.Protocol = "Vless";
                    return server;
                }

                if (scheme.Equals("hysteria2", StringComparison.OrdinalIgnoreCase) ||
                    scheme.Equals("hy2", StringComparison.OrdinalIgnoreCase) ||
                    scheme.Equals("hysteria", StringComparison.OrdinalIgnoreCase))
                {
                    // This protocol name is not in ServerLatency.SupportsTcp, so its TCP probe
                    // reports -2.
                    server.Protocol = "Hysteria 2";
                    server.Password = System.Web.HttpUtility.UrlDecode(userInfo);
                    // The password comes from the user info, or from the auth key and then the
                    // password key of the query when the user info is empty.
                    if (string.IsNullOrEmpty(server.Password))
                    {
                        server.Password = queryParams["auth"] ?? queryParams["password"] ?? "";
                    }
                    server.Sni = queryParams["sni"] ?? "";
                    server.Insecure = queryParams["insecure"] == "1" || queryParams["allowInsecure"] == "true";
                    server.Obfs = queryParams["obfs"] ?? "none";
                    server.ObfsPassword = queryParams["obfs-password"] ?? "";
                    return server;
                }

                if (scheme.Equals("naive+https", StringComparison.OrdinalIgnoreCase) ||
                    scheme.Equals("naive+http", StringComparison.OrdinalIgnoreCase) ||
                    scheme.Equals("socks5", StringComparison.OrdinalIgnoreCase))
                {
                    // naive+http, naive+https and socks5 links all become NaiveProxy. The user
                    // info splits at its first ':' into Uuid (the user) and Password, and without
                    // a ':' the whole part is the Uuid.
                    server.Protocol = "NaiveProxy";
                    int colonIdxNaive = userInfo.IndexOf(':');
                    if (colonIdxNaive != -1)
                    {
                        server.Uuid = System.Web.HttpUtility.UrlDecode(userInfo.Substring(0, colonIdxNaive));
                        server.Password = System.Web.HttpUtility.UrlDecode(userInfo.Substring(colonIdxNaive + 1));
                    }
                    else
                    {
                        server.Uuid = System.Web.HttpUtility.UrlDecode(userInfo);
                    }

                    if (!string.IsNullOrEmpty(name))
                    {
                        server.Name = System.Web.HttpUtility.UrlDecode(name);
                    }
                    else
                    {
                        // This replaces the host:port default name set above.
                        server.Name = "Naive-" + server.Host;
                    }
                    return server;
                }

                if (scheme.Equals("tt", StringComparison.OrdinalIgnoreCase))
                {
                    server.Protocol = "TrustTunnel";
                    // The payload is the query when there is one, otherwise everything between the
                    // scheme and '#', user info included.
                    string payload = query;
                    if (string.IsNullOrEmpty(payload) && restOfUri.Contains("?"))
                    {
                        int qIdx = restOfUri.IndexOf('?');
                        payload = restOfUri.Substring(qIdx + 1);
                    }
                    if (string.IsNullOrEmpty(payload)) payload = restOfUri;

                    payload = payload.Replace('-', '+').Replace('_', '/');
                    while (payload.Length % 4 != 0) payload += "=";
                    // A decoding failure is swallowed, which leaves Host and Port from the generic
                    // split above and the other fields at their defaults.
                    try
                    {
                        byte[] data = Convert.FromBase64String(payload);
                        // After 3 skipped bytes the data is a series of records, each a ReadVarInt
                        // tag, a ReadVarInt length and that many value bytes; a truncated record
                        // ends the loop.
                        int pos = 3; // Skip the header bytes
                        string hostname = "";
                        string address = "";
                        string username = "";
                        string password = "";
                        string sni = "";
                        string upstreamProto = "http3";
                        string certificate = "";

                        while (pos < data.Length)
                        {
                            int tag = ReadVarInt(data, ref pos);
                            if (pos >= data.Length) break;
                            int len = ReadVarInt(data, ref pos);
                            if (pos + len > data.Length) break;

                            // For tags 1, 2, 3, 5 and 6 the first occurrence wins; a later tag 8
                            // replaces an earlier certificate, and unknown tags are skipped by
                            // their length.
                            if (tag == 1 && string.IsNullOrEmpty(hostname))
                                hostname = System.Text.Encoding.UTF8.GetString(data, pos, len);
                            else if (tag == 2 && string.IsNullOrEmpty(address))
                                address = System.Text.Encoding.UTF8.GetString(data, pos, len);
                            else if (tag == 3 && string.IsNullOrEmpty(sni))
                                sni = System.Text.Encoding.UTF8.GetString(data, pos, len);
                            else if (tag == 5 && string.IsNullOrEmpty(username))
                                username = System.Text.Encoding.UTF8.GetString(data, pos, len);
                            else if (tag == 6 && string.IsNullOrEmpty(password))
                                password = System.Text.Encoding.UTF8.GetString(data, pos, len);
                            else if (tag == 8)
                            {
                                byte[] certBytes = new byte[len];
                                Array.Copy(data, pos, certBytes, 0, len);
                                certificate = ConvertDerToPem(certBytes);
                            }
                            else if (tag == 9 && len > 0)
                            {
                                // Only the first value byte counts: 2 means http3, and any other
                                // value means http2.
                                upstreamProto = data[pos] == 2 ? "http3" : "http2";
                            }

                            pos += len;
                        }

                        // A missing hostname falls back to a placeholder, and the port stays 8443
                        // unless the address text ends in ':' and a number, so "x:9443" gives
                        // 9443.
                        server.Host = !string.IsNullOrEmpty(hostname) ? hostname : "TrustTunnel Server";
                        server.Port = 8443;
                        if (!string.IsNullOrEmpty(address))
                        {
                            int colonAddrIdx = address.LastIndexOf(':');
                            if (colonAddrIdx != -1 && int.TryParse(address.Substring(colonAddrIdx + 1), out int parsedPort))
                            {
                                server.Port = parsedPort;
                            }
                        }
                        server.Uuid = username;
                        server.Password = password;
                        server.Sni = sni;
                        server.UpstreamProtocol = upstreamProto;
                        server.Certificate = certificate;
                    }
                    catch (Exception) {}

                    if (!string.IsNullOrEmpty(name))
                    {
                        server.Name = System.Web.HttpUtility.UrlDecode(name);
                    }
                    else
                    {
                        // The prefix is added to the host, which may be the placeholder.
                        server.Name = "TT-" + server.Host;
                    }

                    return server;
                }

                if (scheme.Equals("vpn", StringComparison.OrdinalIgnoreCase) ||
                    scheme.Equals("awg", StringComparison.OrdinalIgnoreCase) ||
                    scheme.Equals("amneziawg", StringComparison.OrdinalIgnoreCase))
                {
                    server.Protocol = "AmneziaWG";
                    
                    // The payload is chosen the same way as in the TrustTunnel branch.
                    string payloadAwg = query;
                    if (string.IsNullOrEmpty(payloadAwg) && restOfUri.Contains("?"))
                    {
                        int qIdxAwg = restOfUri.IndexOf('?');
                        payloadAwg = restOfUri.Substring(qIdxAwg + 1);
                    }
                    if (string.IsNullOrEmpty(payloadAwg)) payloadAwg = restOfUri;

                    string configJson = DecodeAmneziaWgJson(payloadAwg);
                    // Unlike TrustTunnel, a payload that does not decode rejects the whole link
                    // with null.
                    if (string.IsNullOrEmpty(configJson))
                        return null;

                    string actualHost = "AWG Server";
                    // 51820 is kept when the JSON gives no port.
                    int actualPort = 51820;

                    // JSON parse errors escape to the outer catch and give null.
                    using (var doc = System.Text.Json.JsonDocument.Parse(configJson))
                    using (var activeDoc = GetActiveAmneziaElement(doc, out var awgElement))
                    {
                        // Each key is looked up in the active element first and then in the root.
                        // A server_address "h:p" sets both host and port and skips the separate
                        // host, hostName and port keys.
                        if (awgElement.TryGetProperty("server_address", out var serverAddrProp) || doc.RootElement.TryGetProperty("server_address", out serverAddrProp))
                        {
                            var parts = (serverAddrProp.GetString() ?? "").Split(':');
                            actualHost = parts[0];
                            // A non-numeric port part sets the port to 0.
                            if (parts.Length > 1) int.TryParse(parts[1], out actualPort);
                        }
                        else
                        {
                            if (awgElement.TryGetProperty("host", out var hostProp) || doc.RootElement.TryGetProperty("host", out hostProp))
                            {
                                actualHost = hostProp.GetString() ?? actualHost;
                            }
                            // hostName overrides host when both are present.
                            if (awgElement.TryGetProperty("hostName", out var hostNameProp) || doc.RootElement.TryGetProperty("hostName", out hostNameProp))
                            {
                                actualHost = hostNameProp.GetString() ?? actualHost;
                            }
                            if (awgElement.TryGetProperty("port", out var portProp) || doc.RootElement.TryGetProperty("port", out portProp))
                            {
                                if (portProp.ValueKind == System.Text.Json.JsonValueKind.Number) actualPort = portProp.GetInt32();
                                else int.TryParse(portProp.GetString() ?? "", out actualPort);
                            }
                        }
                    }
                    
                    // When no usable host was found, the text after the last '@' in the decoded
                    // name is used, so "Home%40srv" gives "srv".
                    if (string.IsNullOrEmpty(actualHost) || actualHost == "AWG Server")
                    {
                        if (!string.IsNullOrEmpty(name))
                        {
                            var decoded = System.Web.HttpUtility.UrlDecode(name);
                            int atIdxAwg = decoded.LastIndexOf('@');
                            if (atIdxAwg != -1)
                            {
                                string extracted = decoded.Substring(atIdxAwg + 1).Trim();
                                if (!string.IsNullOrEmpty(extracted))
                                {
                                    actualHost = extracted;
                                }
                            }
                        }
                    }

                    server.Host = actualHost;
                    server.Port = actualPort;
                    if (!string.IsNullOrEmpty(name))
                    {
                        server.Name = System.Web.HttpUtility.UrlDecode(name);
                    }
                    else
                    {
                        // Unnamed links are named with the prefix plus the resolved host.
                        server.Name = "AWG-" + actualHost;
                    }
                    
                    return server;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Reads a big-endian integer whose first byte's top two bits give its total length of 1,
        /// 2, 4 or 8 bytes, with the low 6 bits as the most significant part. For 0x41 0x02 the
        /// prefix is 0x40, so the value is (1 &lt;&lt; 8) | 2 = 258. Truncated input returns 0
        /// after advancing past at most the first byte.
        /// </summary>
        private static int ReadVarInt(byte[] data, ref int pos)
        {
            if (pos >= data.Length) return 0;
            byte first = data[pos++];
            byte prefix = (byte)(first & 0xC0);
            if (prefix == 0x00)
            {
                return first & 0x3F;
            }
            else if (prefix == 0x40)
            {
                if (pos >= data.Length) return 0;
                return ((first & 0x3F) << 8) | data[pos++];
            }
            else if (prefix == 0x80)
            {
                if (pos + 3 > data.Length) return 0;
                int val = ((first & 0x3F) << 24) | (data[pos] << 16) | (data[pos + 1] << 8) | data[pos + 2];
                pos += 3;
                return val;
            }
            else
            {
                if (pos + 7 > data.Length) return 0;
                long val = ((long)(first & 0x3F) << 56) | ((long)data[pos] << 48) | ((long)data[pos + 1] << 40) | ((long)data[pos + 2] << 32) |
                           ((long)data[pos + 3] << 24) | ((long)data[pos + 4] << 16) | ((long)data[pos + 5] << 8) | data[pos + 6];
                pos += 7;
                return (int)val;
            }
        }

        /// <summary>
        /// Wraps DER bytes as PEM: the Base64 text is split into 64-character lines between BEGIN
        /// and END CERTIFICATE markers, each ended by Environment.NewLine through AppendLine. A
        /// 100-byte input gives 136 characters in lines of 64, 64 and 8, and empty input gives an
        /// empty string.
        /// </summary>
        private static string ConvertDerToPem(byte[] derBytes)
        {
            if (derBytes == null || derBytes.Length == 0) return "";
            try
            {
                string base64 = Convert.ToBase64String(derBytes);
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("-----BEGIN CERTIFICATE-----");
                for (int i = 0; i < base64.Length; i += 64)
                {
                    int len = Math.Min(64, base64.Length - i);
                    sb.AppendLine(base64.Substring(i, len));
                }
                sb.AppendLine("-----END CERTIFICATE-----");
                return sb.ToString();
            }
            catch
            {
                return "";
            }
        }
    }
}
