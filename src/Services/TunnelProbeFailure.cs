using System;

namespace PeldaRel.Services
{
    // Placeholder until the VPN engine lands.
    public static class TunnelProbeFailure
    {
        public static bool Valid(string probe, string result) => throw new NotImplementedException();
    }
}
