using System;

namespace PeldaRel.Services
{
    public static class TrustTunnelCertificates
    {
        /// <summary>
        /// The certificates the TrustTunnel client trusts for the endpoint, as PEM text with LF
        /// line ends: the link's certificate (SubParser stores it as PEM), then
        /// <paramref name="extra"/> PEM when given.
        /// </summary>
        public static string EndpointTrust(string certificate, string extra)
        {
            var pem = (certificate ?? "").Replace("\r", "").Trim();
            var more = (extra ?? "").Replace("\r", "").Trim();
            if (more.Length > 0) pem = pem.Length > 0 ? pem + "\n" + more : more;
            return pem.Length > 0 ? pem + "\n" : "";
        }
    }
}
