/*
 * Maps a request path to a diagnostic operation by substring checks taken in order, so the first
 * match wins.
 */
namespace PeldaRel.Services;
public static class DiagnosticApiOperation
{
    /// <summary>
    /// A path containing both "profile" and "lease" is classed as profile.
    /// </summary>
    public static DiagnosticOperation Classify(string path)=>path switch
    {
        var _ when path=="/api/user/me" || path.Contains("profile")=>DiagnosticOperation.profile,
        var _ when path.Contains("subscription") || path.Contains("locations")=>DiagnosticOperation.locations,
        var _ when path.Contains("lease") || path.Contains("device")=>DiagnosticOperation.lease,
        var _ when path.StartsWith("/api/auth/")=>DiagnosticOperation.auth,
        _=>DiagnosticOperation.other
    };
}
