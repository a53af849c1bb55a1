/*
 * Plain records of Safe cleanup: one file found by CleanupScanner, and the checked plan that
 * SafeCleanupRules.Plan builds from the ticked candidates before anything is moved.
 */
using System;
using System.Collections.Generic;

namespace PcMaintenance
{
    internal sealed class CleanupCandidate
    {
        internal string Path;
        internal long Bytes;
        internal DateTime Modified;
        internal bool IsReparsePoint;
    }

    internal sealed class CleanupPlan
    {
        internal bool Allowed;
        internal string Reason;
        internal List<string> Approved = new List<string>();
        internal List<string> Skipped = new List<string>();
        internal long ApprovedBytes;
    }
}
