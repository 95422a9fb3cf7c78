using System;
using System.Threading.Tasks;

namespace PeldaRel.Services
{
    // Placeholder until the updater lands.
    public static class AutomaticUpdates
    {
        public static Task<bool> StageAsync(App app, UpdateCheckResult result) => throw new NotImplementedException();
    }
}
