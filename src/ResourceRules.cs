// Skeleton: filled by issue "Build, start and the main window".
using System;
using System.Collections.Generic;
namespace PcMaintenance
{
    internal sealed class ResourceSample
    {
        internal DateTime Time;
        internal double CpuPercent = double.NaN, RamPercent = double.NaN, DiskBusyPercent = double.NaN;
    }

    internal sealed class ProcessSample
    {
        internal int Id;
        internal string Name;
        internal double CpuPercent = double.NaN;
        internal long WorkingSetBytes;
    }

    internal static class ResourceRules
    {
        internal static string FormatBytes(long bytes) { throw new NotImplementedException("Build, start and the main window"); }
        internal static double ProcessPercent(TimeSpan previous, TimeSpan current, double wallSeconds, int cores) { throw new NotImplementedException("Build, start and the main window"); }
        internal static List<ProcessSample> TopProcesses(IEnumerable<ProcessSample> all, int count) { throw new NotImplementedException("Build, start and the main window"); }
        internal static List<HealthFinding> Recommend(IReadOnlyList<ResourceSample> history, IReadOnlyList<ProcessSample> top) { throw new NotImplementedException("Build, start and the main window"); }
    }
}
