using System;
using System.Net.Http;

namespace PeldaRel.Services
{
    /// <summary>
    /// Names the tunnel probe and the words its VPN_PROBE events may carry as result; Valid accepts
    /// only those, so nothing else reaches a diagnostics report.
    /// </summary>
    public static class TunnelProbeFailure
    {
        public const string Probe = "TUNNEL_HTTPS";
        public const string Ok = "OK";
        private static readonly string[] Results = { Ok, "HTTP", "TIMEOUT", "DNS", "CONNECT", "TLS", "PROXY", "OTHER" };

        /// <summary>
        /// The caller's own cancellation never reaches here, so a cancellation is the probe's timeout.
        /// </summary>
        public static string Result(Exception error) => error switch
        {
            OperationCanceledException => "TIMEOUT",
            HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } => "DNS",
            HttpRequestException { HttpRequestError: HttpRequestError.ProxyTunnelError } => "PROXY",
            HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } => "TLS",
            HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError } => "CONNECT",
            _ => "OTHER"
        };

        public static bool Valid(string probe, string result) => probe == Probe && Array.IndexOf(Results, result) >= 0;
    }
}
