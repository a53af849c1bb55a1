// Skeleton: filled by issue "Optimization engine and boosters".
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace PcMaintenance
{
    internal static class BoosterChecks
    {
        const string Issue = "Optimization engine and boosters";
        internal static BoosterSnapshot Analyze() { throw new NotImplementedException(Issue); }
        internal static string FlushDns() { throw new NotImplementedException(Issue); }
        internal static Task<BoosterSnapshot> Internet() { throw new NotImplementedException(Issue); }
        internal static List<RamApp> OpenApps() { throw new NotImplementedException(Issue); }
        internal static double ParseReading(string text) { throw new NotImplementedException(Issue); }
        internal static BoosterSnapshot Performance() { throw new NotImplementedException(Issue); }
        internal static bool RequestClose(RamApp app) { throw new NotImplementedException(Issue); }
        internal static int? StartupEntryCount() { throw new NotImplementedException(Issue); }
    }
}
