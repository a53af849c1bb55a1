/*
 * Pure rules of the live monitor, with no I/O: the raw records of one machine reading and one
 * process reading, a process's share of the machine's CPU between two readings, the order of the
 * top-process list and the advice rows. Advice follows HealthAdvisor's thresholds, and a warning
 * needs five consecutive high readings ending with the newest one, so a single spike never warns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PcMaintenance
{
    /// <summary>One machine reading; NaN means not measured.</summary>
    internal sealed class ResourceSample
    {
        internal DateTime Time;
        internal double CpuPercent = double.NaN;
        internal double RamPercent = double.NaN;
        internal double DiskBusyPercent = double.NaN;
    }

    /// <summary>One process reading; CpuPercent is NaN on the first sighting.</summary>
    internal sealed class ProcessSample
    {
        internal int Id;
        internal string Name;
        internal double CpuPercent = double.NaN;
        internal long WorkingSetBytes;
    }

    internal static class ResourceRules
    {
        /// <summary>How many high readings in a row it takes before a row says Attention.</summary>
        internal const int ConsecutiveHighReadings = 5;

        internal static string FormatBytes(long bytes) { return AutoCheckRules.FormatBytes(bytes); }

        /// <summary>
        /// The processor time used since the previous reading as a share of all cores over the wall
        /// interval, 0-100. NaN without an interval, and when the total went down because the PID
        /// now belongs to another process.
        /// </summary>
        internal static double ProcessPercent(TimeSpan previous, TimeSpan current, double wallSeconds, int cores)
        {
            if (double.IsNaN(wallSeconds) || wallSeconds <= 0 || cores < 1 || current < previous) return double.NaN;
            double percent = (current - previous).TotalSeconds / (wallSeconds * cores) * 100.0;
            // Timer granularity can push a busy process slightly past 100.
            return Math.Min(100.0, percent);
        }

        /// <summary>Highest CPU first with unmeasured ones last, then by memory; at most count entries.</summary>
        internal static List<ProcessSample> TopProcesses(IEnumerable<ProcessSample> all, int count)
        {
            if (all == null || count <= 0) return new List<ProcessSample>();
            return all.Where(p => p != null)
                .OrderBy(p => double.IsNaN(p.CpuPercent) ? 1 : 0)
                .ThenByDescending(p => double.IsNaN(p.CpuPercent) ? 0 : p.CpuPercent)
                .ThenByDescending(p => p.WorkingSetBytes)
                .Take(count).ToList();
        }

        /// <summary>Three rows, CPU, Memory and Disk, always in that order.</summary>
        internal static List<HealthFinding> Recommend(IReadOnlyList<ResourceSample> history, IReadOnlyList<ProcessSample> top)
        {
            history = history ?? new List<ResourceSample>();
            top = top ?? new List<ProcessSample>();
            ProcessSample cpuLeader = top.Where(p => !double.IsNaN(p.CpuPercent)).OrderByDescending(p => p.CpuPercent).FirstOrDefault();
            ProcessSample memoryLeader = top.OrderByDescending(p => p.WorkingSetBytes).FirstOrDefault();
            return new List<HealthFinding> {
                Row("CPU", history.Select(s => s.CpuPercent).ToList(), HealthAdvisor.CpuAttentionPercent,
                    cpuLeader == null ? null : "Top CPU user: " + cpuLeader.Name + " (" + Num(cpuLeader.CpuPercent) + "%).",
                    "Check whether the top CPU user is expected to be busy before closing anything."),
                Row("Memory", history.Select(s => s.RamPercent).ToList(), HealthAdvisor.RamAttentionPercent,
                    memoryLeader == null ? null : "Largest memory user: " + memoryLeader.Name + " (" + FormatBytes(memoryLeader.WorkingSetBytes) + ").",
                    "Review memory-heavy applications; closing one needs your confirmation."),
                new HealthFinding { Area = "Disk", Level = "Unknown", Evidence = "Disk busy time is not measured by this monitor.", Advice = "No conclusion drawn." }
            };
        }

        private static HealthFinding Row(string area, List<double> values, double limit, string leader, string attentionAdvice)
        {
            if (values.Count(v => !double.IsNaN(v)) < ConsecutiveHighReadings)
                return new HealthFinding { Area = area, Level = "Unknown", Evidence = "Collecting readings (" + ConsecutiveHighReadings + " needed).", Advice = "No conclusion drawn." };
            // NaN is not high, so a missing reading breaks the run.
            int run = 0;
            for (int i = values.Count - 1; i >= 0 && values[i] >= limit; i--) run++;
            bool attention = run >= ConsecutiveHighReadings;
            double latest = values[values.Count - 1];
            string evidence = area + (double.IsNaN(latest) ? " not measured" : " " + Num(latest) + "%") + " in the latest reading; " + run + " high in a row (level " + Num(limit) + "%)."
                + (leader == null ? "" : " " + leader);
            return new HealthFinding { Area = area, Level = attention ? "Attention" : "OK", Evidence = evidence, Advice = attention ? attentionAdvice : "No action needed." };
        }

        private static string Num(double value) { return value.ToString("0.0", CultureInfo.InvariantCulture); }
    }
}
