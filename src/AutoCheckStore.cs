// Skeleton: filled by issue "Auto check and schedules".
using System;
using System.Collections.Generic;
using System.Threading;
namespace PcMaintenance
{
    internal static class AutoCheckStore
    {
        const string Issue = "Auto check and schedules";
        internal static AutoCheckSettings LoadSettings() { throw new NotImplementedException(Issue); }
        internal static void SaveSettings(AutoCheckSettings settings) { throw new NotImplementedException(Issue); }
        internal static AutoCheckFindings LoadFindings() { throw new NotImplementedException(Issue); }
        internal static void SaveFindings(AutoCheckFindings findings) { throw new NotImplementedException(Issue); }
    }

    internal static class AutoCheckRunner
    {
        const string Issue = "Auto check and schedules";
        internal static bool IsScannable(string path) { throw new NotImplementedException(Issue); }
        internal static AutoCheckFindings Run(AutoCheckSettings settings, IProgress<string> progress, CancellationToken token) { throw new NotImplementedException(Issue); }
        internal static List<DuplicateFile> Verify(AutoCheckFindings findings, CancellationToken token) { throw new NotImplementedException(Issue); }
    }

    internal static class AutoCheckScheduler
    {
        const string Issue = "Auto check and schedules";
        internal sealed class Outcome { internal bool Ok; internal string Output; }
        internal static Outcome Apply(AutoCheckSettings settings, string exePath) { throw new NotImplementedException(Issue); }
        internal static Outcome ApplyAutoHeal(bool enabled, string interval, string exePath) { throw new NotImplementedException(Issue); }
    }

    internal static class AutoCheckBackground
    {
        const string Issue = "Auto check and schedules";
        internal static AutoCheckFindings Failed(Exception ex) { throw new NotImplementedException(Issue); }
        internal static int RunScheduledCheck() { throw new NotImplementedException(Issue); }
        internal static int RunAutoHeal() { throw new NotImplementedException(Issue); }
    }
}
