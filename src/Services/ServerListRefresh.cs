/*
 * Begin issues a new generation number; Apply commits a copy of the candidate list only while that
 * generation is the latest and the non-empty owner matches, and it returns false for stale calls.
 */
namespace PeldaRel.Services;

public sealed class ServerListRefresh
{
    int _generation;
    public int Begin() => ++_generation;
    public bool IsCurrent(int generation, string owner, string currentOwner)
        => generation == _generation && !string.IsNullOrEmpty(owner) && owner == currentOwner;
    public bool Apply(int generation, string owner, string currentOwner,
        List<Services.VpnServer> candidate, Action<List<Services.VpnServer>> commit)
    {
        if (!IsCurrent(generation, owner, currentOwner)) return false;
        if (candidate.Count == 0) throw new InvalidDataException("Empty server list");
        commit(new(candidate));
        return true;
    }
}
