using System;

namespace PeldaRel.Services
{
    // Placeholder until the TrustTunnel connection lands.
    public static class TrustTunnelCertificates
    {
        public static string EndpointTrust(string certificate, string extra) => throw new NotImplementedException();
    }
}
