/*
 * Plain data carriers for a one-click optimize run: a progress report the worker thread passes out
 * while running, and a result holding before and after figures and logs.
 */
using System.Collections.Generic;

namespace PcMaintenance
{
    /// <summary>Progress report from the worker thread.</summary>
    internal sealed class MasterOptimizeProgress
    {
        internal int Percent;
        internal string Message;
        internal string CardKey;
        internal string CardValue;
    }

    /// <summary>Everything one run produced.</summary>
    internal sealed class MasterOptimizeResult
    {
        internal double BeforeRamPercent;
        internal double AfterRamPercent;
        internal long RamFreedBytes;
        internal long DiskFreedBytes;
        internal int JunkFilesRemoved;
        internal long LatencyMs;
        internal bool DnsFlushed;
        internal string PowerPlan;
        internal string SmartStatus;
        internal int ScoreBefore;
        internal int ScoreAfter;
        internal double ElapsedSeconds;
        /// <summary>
        /// Readonly reference: lines are appended to this one list, which is never replaced.
        /// </summary>
        internal readonly List<string> Logs = new List<string>();
    }
}
