/*
 * Plain mutable result records with internal fields and no behaviour; the code that runs a memory
 * trim, deep clean, ping check or performance pass fills them, and readers take the values as
 * stored. No field is computed from another, so before and after pairs, totals and per-category
 * rows stay consistent only if the code that fills them keeps them so.
 */
using System.Collections.Generic;

namespace PcMaintenance {
    // One running process, with a flag for whether it is protected.
    internal sealed class RamProcessInfo {
        internal int Pid;
        internal string Name;
        internal string Category;
        internal long WorkingSetBytes;
        internal string Title;
        /// <summary>
        /// Only a stored flag; nothing in these records acts on it.
        /// </summary>
        internal bool IsProtected;
    }

    // Measured outcome of an Optimize RAM pass.
    internal sealed class RamBoostResult {
        internal double BeforePercent;
        internal double AfterPercent;
        internal double BeforeUsedGiB;
        internal double AfterUsedGiB;
        internal double BeforeAvailableGiB;
        internal double AfterAvailableGiB;
        internal long FreedBytes;
        internal int ProcessesTrimmed;
        internal bool StandbyPurged;
        internal string Note;
    }

    // Measured outcome of one Deep Clean category.
    internal sealed class DeepCleanCategoryResult {
        internal string Category;
        internal string Path;
        internal int FilesFound;
        internal int FilesRemoved;
        internal long BytesFound;
        internal long BytesFreed;
        internal int SkippedLocked;
    }

    // Aggregated outcome of a Deep Clean pass.
    internal sealed class DeepCleanResult {
        /// <summary>
        /// The list is created with each result and the field is readonly, so the reference is
        /// never null and never replaced, though rows can still be added.
        /// </summary>
        internal readonly List<DeepCleanCategoryResult> Categories = new List<DeepCleanCategoryResult>();
        /// <summary>
        /// These totals are separate fields, not sums over Categories, so they must be updated
        /// alongside the rows.
        /// </summary>
        internal int TotalFilesRemoved;
        internal long TotalBytesFreed;
        internal int TotalSkipped;
        internal bool RecycleBinEmptied;
    }

    // Measured ICMP reachability summary for one host.
    internal sealed class PingHostResult {
        internal string Host;
        internal int Sent;
        internal int Received;
        /// <summary>
        /// Stored as given; nothing here derives it from Sent and Received.
        /// </summary>
        internal double LossPercent;
        internal long AvgMs;
        internal long MinMs;
        internal long MaxMs;
        internal string Status;
    }

    // Measured outcome of a Performance Boost pass.
    internal sealed class PerfBoostResult {
        internal string PreviousPowerPlan;
        internal string ActivePowerPlan;
        internal int CachesCleared;
        internal long CacheBytesFreed;
        internal bool DnsFlushed;
        internal int PrioritiesTuned;
        internal string Summary;
    }
}
