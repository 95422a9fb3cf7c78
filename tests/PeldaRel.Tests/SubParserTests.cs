using System.IO.Compression;
using System.Net;
using System.Text;
using PeldaRel.Services;
using Xunit;

namespace PeldaRel.Tests
{
    public class SubParserTests
    {
        [Fact]
        public void VlessLinkKeepsRealityFieldsAndXhttpBecomesCdn()
        {
            var vless = SubParser.ParseUri("vless://11111111-2222-3333-4444-555555555555@127.0.0.1:8443?security=reality&sni=cdn.example&pbk=PUBKEY&sid=ab12&flow=xtls-rprx-vision&type=grpc&serviceName=svc#Node%20One");
            Assert.Equal("Vless", vless.Protocol);
            Assert.Equal(("127.0.0.1", 8443), (vless.Host, vless.Port));
            Assert.Equal("11111111-2222-3333-4444-555555555555", vless.Uuid);
            Assert.Equal(("reality", "PUBKEY", "ab12", "xtls-rprx-vision"), (vless.Security, vless.PublicKey, vless.ShortId, vless.Flow));
            Assert.Equal(("grpc", "svc", "Node One"), (vless.Transport, vless.Path, vless.Name));

            var cdn = SubParser.ParseUri("vless://id@127.0.0.1:443?security=tls&type=xhttp&xhttp-path=%2Fxh&path=%2Fother");
            Assert.Equal("CDN", cdn.Protocol);
            Assert.Equal("/xh", cdn.Path);
            Assert.Equal("/", SubParser.ParseUri("vless://id@127.0.0.1:443?type=xhttp").Path);
        }

        [Fact]
        public void Hysteria2TakesPasswordFromUserInfoOrQuery()
        {
            var hy = SubParser.ParseUri("hysteria2://secret@127.0.0.1:4443?sni=hy.example&insecure=1&obfs=salamander&obfs-password=op#hy");
            Assert.Equal("Hysteria 2", hy.Protocol);
            Assert.Equal(("secret", "hy.example", true), (hy.Password, hy.Sni, hy.Insecure));
            Assert.Equal(("salamander", "op"), (hy.Obfs, hy.ObfsPassword));

            Assert.Equal("fromquery", SubParser.ParseUri("hy2://@127.0.0.1:4443?auth=fromquery").Password);
        }

        [Fact]
        public void NaiveAndSocks5LinksSplitUserAndPassword()
        {
            var naive = SubParser.ParseUri("naive+https://user:p%40ss@127.0.0.1:9443");
            Assert.Equal("NaiveProxy", naive.Protocol);
            Assert.Equal(("user", "p@ss", "Naive-127.0.0.1"), (naive.Uuid, naive.Password, naive.Name));

            var socks = SubParser.ParseUri("socks5://onlyuser@127.0.0.1:1080#Socks");
            Assert.Equal("NaiveProxy", socks.Protocol);
            Assert.Equal(("onlyuser", "", 1080, "Socks"), (socks.Uuid, socks.Password, socks.Port, socks.Name));
        }

        [Fact]
        public void TrustTunnelPayloadFieldsAreRead()
        {
            var cert = new byte[] { 0x30, 0x82, 0x01, 0x0A, 0x02, 0x01 };
            var payload = new List<byte> { 0, 0, 0 };
            void Field(int tag, byte[] value) { payload.Add((byte)tag); payload.Add((byte)value.Length); payload.AddRange(value); }
            Field(1, Encoding.UTF8.GetBytes("tt.example"));
            Field(2, Encoding.UTF8.GetBytes("127.0.0.1:9443"));
            Field(3, Encoding.UTF8.GetBytes("sni.example"));
            Field(5, Encoding.UTF8.GetBytes("ttuser"));
            Field(6, Encoding.UTF8.GetBytes("ttpass"));
            Field(8, cert);
            Field(9, new byte[] { 1 });
            var link = "tt://?" + Convert.ToBase64String(payload.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');

            var tt = SubParser.ParseUri(link);
            Assert.Equal("TrustTunnel", tt.Protocol);
            Assert.Equal(("tt.example", 9443, "sni.example"), (tt.Host, tt.Port, tt.Sni));
            Assert.Equal(("ttuser", "ttpass", "http2"), (tt.Uuid, tt.Password, tt.UpstreamProtocol));
            Assert.Contains(Convert.ToBase64String(cert), tt.Certificate);
            Assert.StartsWith("-----BEGIN CERTIFICATE-----", tt.Certificate);
        }

        [Theory]
        [InlineData("vpn://")]
        [InlineData("awg://")]
        [InlineData("amneziawg://")]
        public void AmneziaWgPayloadGivesTheActiveConfigsAddress(string scheme)
        {
            var inner = "{\"server_address\":\"127.0.0.1:51999\",\"H1\":\"1\"}";
            var json = "{\"containers\":[{\"awg\":{\"last_config\":" + System.Text.Json.JsonSerializer.Serialize(inner) + "}}],\"hostName\":\"ignored\"}";
            var link = scheme + Compressed(json) + "#AWG%20Node";

            var awg = SubParser.ParseUri(link);
            Assert.Equal("AmneziaWG", awg.Protocol);
            Assert.Equal(("127.0.0.1", 51999, "AWG Node"), (awg.Host, awg.Port, awg.Name));
            Assert.Null(SubParser.ParseUri(scheme + "AAAA"));
        }

        [Fact]
        public void OlcRtcLinkNeedsTheExactForm()
        {
            var key = new string('a', 64);
            var olc = SubParser.ParseUri($"olcrtc://wbstream?vp8channel@room_1#{key}$Room%201");
            Assert.Equal("OlcRtc", olc.Protocol);
            Assert.Equal(("room_1", key, OlcRtcConfig.SocksPort, "Room 1"), (olc.Host, olc.Uuid, olc.Port, olc.Name));
            Assert.Null(SubParser.ParseUri($"olcrtc://wbstream?vp8channel@room_1#{key[1..]}"));
        }

        [Fact]
        public async Task FetchReadsBase64AndPlainListsAndRefusesAnEmptyOne()
        {
            var lines = "vless://id@127.0.0.1:443?security=tls#A\nnot a link\nhysteria2://pw@127.0.0.1:4443#B\n";
            using var server = new SubscriptionServer(new Dictionary<string, string>
            {
                ["/b64"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(lines)),
                ["/plain"] = lines,
                ["/empty"] = "",
                ["/none"] = "nothing here"
            });

            var fromBase64 = await SubParser.FetchServersAsync(server.Url("/b64"));
            Assert.Equal(new[] { "Vless", "Hysteria 2" }, fromBase64.Select(s => s.Protocol));
            Assert.Contains("hwid=", server.LastQuery);

            var fromPlain = await SubParser.FetchServersAsync(server.Url("/plain"));
            Assert.Equal(fromBase64.Select(s => s.ConnectionKey), fromPlain.Select(s => s.ConnectionKey));

            await Assert.ThrowsAsync<InvalidDataException>(() => SubParser.FetchServersAsync(server.Url("/empty")));
            await Assert.ThrowsAsync<InvalidDataException>(() => SubParser.FetchServersAsync(server.Url("/none")));
        }

        private static string Compressed(string json)
        {
            // Length prefix, then a zlib stream: the layout DecodeAmneziaWgJson unpacks.
            var body = Encoding.UTF8.GetBytes(json);
            using var ms = new MemoryStream();
            ms.Write(new byte[] { 0, 0, (byte)(body.Length >> 8), (byte)body.Length });
            using (var z = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true)) z.Write(body);
            return Convert.ToBase64String(ms.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private sealed class SubscriptionServer : IDisposable
        {
            private readonly HttpListener _listener = new();
            private readonly int _port;
            public string LastQuery { get; private set; } = "";

            public SubscriptionServer(Dictionary<string, string> bodies)
            {
                var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                _port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
                _listener.Start();
                _ = Task.Run(async () =>
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext ctx;
                        try { ctx = await _listener.GetContextAsync(); } catch { return; }
                        LastQuery = ctx.Request.Url.Query;
                        var bytes = Encoding.UTF8.GetBytes(bodies.GetValueOrDefault(ctx.Request.Url.AbsolutePath, ""));
                        ctx.Response.StatusCode = bodies.ContainsKey(ctx.Request.Url.AbsolutePath) ? 200 : 404;
                        await ctx.Response.OutputStream.WriteAsync(bytes);
                        ctx.Response.Close();
                    }
                });
            }

            public string Url(string path) => $"http://127.0.0.1:{_port}{path}";

            public void Dispose() => _listener.Close();
        }
    }
}
