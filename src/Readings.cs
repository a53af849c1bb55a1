// Skeleton: filled by issue "Build, start and the main window".
using System;
using System.Collections.Generic;
namespace PcMaintenance
{
    internal static class Readings
    {
        internal static string FormatBytes(long bytes) { throw new NotImplementedException("Build, start and the main window"); }
        internal static double MemoryPercent() { throw new NotImplementedException("Build, start and the main window"); }
        internal static double AvailableGiB() { throw new NotImplementedException("Build, start and the main window"); }
        internal static string Memory() { throw new NotImplementedException("Build, start and the main window"); }
        internal static string MemoryDetails() { throw new NotImplementedException("Build, start and the main window"); }
        internal static string SystemSummary() { throw new NotImplementedException("Build, start and the main window"); }
        internal static List<string[]> Drives() { throw new NotImplementedException("Build, start and the main window"); }
        internal static bool IsFileAccessFailure(Exception ex) { throw new NotImplementedException("Build, start and the main window"); }
    }

    internal sealed class CpuMeter
    {
        internal double Last { get { throw new NotImplementedException("Build, start and the main window"); } }
        internal string Sample() { throw new NotImplementedException("Build, start and the main window"); }
    }

    internal sealed class DiskCounters : IDisposable
    {
        internal string[] Sample() { throw new NotImplementedException("Build, start and the main window"); }
        public void Dispose() { }
    }

    internal static class TempPreview
    {
        internal sealed class Result
        {
            internal readonly List<CleanupCandidate> Files = new List<CleanupCandidate>();
            internal int Skipped;
            internal string Error;
            internal string Root;
        }
        internal static Result Scan() { throw new NotImplementedException("Build, start and the main window"); }
    }
}
