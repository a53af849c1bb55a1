/*
 * Live readings for the main window, the monitors and the boosters. Readings is stateless apart
 * from the cached system line, so any thread may call it; CpuMeter and DiskCounters keep their
 * Windows performance counters per instance, created on the first Sample rather than in the
 * constructor, which runs on the UI thread. A reading that cannot be taken is NaN or "Unknown",
 * never an exception and never a made-up zero. TempPreview lists old files in the user's Temp
 * folder without deleting anything.
 */
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace PcMaintenance
{
    internal static class Readings
    {
        private const double BytesPerGiB = 1073741824.0;

        /// <summary>
        /// The operating system, processor and memory size change only with a restart, so the line
        /// is built once.
        /// </summary>
        private static readonly Lazy<string> summary = new Lazy<string>(BuildSummary, LazyThreadSafetyMode.ExecutionAndPublication);

        internal static string FormatBytes(long bytes) { return AutoCheckRules.FormatBytes(bytes); }

        internal static bool IsFileAccessFailure(Exception ex) { return DiskAnalyzer.IsAccessFailure(ex); }

        /// <summary>Physical memory in use as (total - available) / total, 0-100; NaN when unreadable.</summary>
        internal static double MemoryPercent()
        {
            ulong total, available;
            if (!TryMemory(out total, out available)) return double.NaN;
            return (total - available) * 100.0 / total;
        }

        internal static double AvailableGiB()
        {
            ulong total, available;
            return TryMemory(out total, out available) ? available / BytesPerGiB : double.NaN;
        }

        /// <summary>Short card text, for example "10.1 of 15.9 GB (63.5%)".</summary>
        internal static string Memory()
        {
            ulong total, available;
            if (!TryMemory(out total, out available)) return "Unknown";
            return string.Format(CultureInfo.InvariantCulture, "{0:0.0} of {1:0.0} GB ({2:0.0}%)",
                (total - available) / BytesPerGiB, total / BytesPerGiB, (total - available) * 100.0 / total);
        }

        /// <summary>A sentence fragment without a final period, since callers append their own text.</summary>
        internal static string MemoryDetails()
        {
            ulong total, available;
            if (!TryMemory(out total, out available)) return "RAM use could not be read";
            return string.Format(CultureInfo.InvariantCulture, "RAM {0:0.0}% in use: {1:0.0} GB of {2:0.0} GB, {3:0.0} GB available",
                (total - available) * 100.0 / total, (total - available) / BytesPerGiB, total / BytesPerGiB, available / BytesPerGiB);
        }

        /// <summary>One line naming Windows and the processor, e.g. "Windows 11 Pro 64-bit · Intel Core i7 · 8 logical processors · 16.0 GB RAM".</summary>
        internal static string SystemSummary() { return summary.Value; }

        /// <summary>
        /// One row per ready drive in the main window's columns: drive, type, free space, capacity,
        /// free share and a used bar; a drive that fails is left out.
        /// </summary>
        internal static List<string[]> Drives()
        {
            List<string[]> rows = new List<string[]>();
            DriveInfo[] drives;
            try { drives = DriveInfo.GetDrives(); }
            catch (Exception ex) when (IsFileAccessFailure(ex)) { return rows; }
            foreach (DriveInfo drive in drives)
            {
                try
                {
                    if (!drive.IsReady) continue;
                    long total = drive.TotalSize, free = drive.AvailableFreeSpace;
                    double freePercent = total > 0 ? free * 100.0 / total : 0;
                    double usedPercent = total > 0 ? 100 - freePercent : 0;
                    int filled = (int)Math.Round(usedPercent / 10);
                    rows.Add(new[] {
                        drive.Name,
                        drive.DriveType + " (" + drive.DriveFormat + ")",
                        FormatBytes(free),
                        FormatBytes(total),
                        freePercent.ToString("0.0", CultureInfo.InvariantCulture) + "%",
                        new string('#', filled) + new string('-', 10 - filled) + " " + usedPercent.ToString("0", CultureInfo.InvariantCulture) + "%" });
                }
                catch (Exception ex) when (IsFileAccessFailure(ex)) { }
            }
            return rows;
        }

        private static bool TryMemory(out ulong total, out ulong available)
        {
            total = available = 0;
            try
            {
                ComputerInfo info = new ComputerInfo();
                total = info.TotalPhysicalMemory;
                available = info.AvailablePhysicalMemory;
                return total > 0 && available <= total;
            }
            catch (Exception) { return false; }
        }

        private static string BuildSummary()
        {
            List<string> parts = new List<string>();
            try
            {
                string product = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", null) as string;
                parts.Add((string.IsNullOrWhiteSpace(product) ? Environment.OSVersion.VersionString : product.Trim())
                    + (Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit"));
                string processor = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string;
                if (!string.IsNullOrWhiteSpace(processor)) parts.Add(processor.Trim());
            }
            catch (Exception) { }
            parts.Add(Environment.ProcessorCount + " logical processors");
            ulong total, available;
            if (TryMemory(out total, out available)) parts.Add((total / BytesPerGiB).ToString("0.0", CultureInfo.InvariantCulture) + " GB RAM");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Whole-machine CPU use from the Processor counter, averaged between two Sample calls. The
    /// counter's first value has no earlier reading to compare with, so it is reported as "Measuring".
    /// </summary>
    internal sealed class CpuMeter
    {
        private PerformanceCounter counter;

        /// <summary>NaN before the first real reading and whenever the counter cannot be read.</summary>
        internal double Last { get; private set; } = double.NaN;

        internal string Sample()
        {
            try
            {
                if (counter == null)
                {
                    counter = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
                    counter.NextValue();
                    Last = double.NaN;
                    return "Measuring";
                }
                Last = Math.Max(0, Math.Min(100, counter.NextValue()));
                return Last.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            }
            catch (Exception)
            {
                // A missing category, corrupt counters or denied access all end the same way; the
                // next Sample opens the counter again.
                if (counter != null) counter.Dispose();
                counter = null;
                Last = double.NaN;
                return "Unknown";
            }
        }
    }

    /// <summary>
    /// Response time and queue length of physical disk 0 from the PhysicalDisk counters. Sample
    /// always returns three texts: response, queue and a line saying where they came from.
    /// </summary>
    internal sealed class DiskCounters : IDisposable
    {
        private PerformanceCounter response, queue;
        private string source;
        private string problem;
        private bool sampled, disposed;

        internal string[] Sample()
        {
            if (disposed) return new[] { "Unknown", "Unknown", "Disk counters closed" };
            if (problem == null && response == null) Open();
            if (problem != null) return new[] { "Unknown", "Unknown", "Disk counters unavailable: " + problem };
            try
            {
                float seconds = response.NextValue(), length = queue.NextValue();
                // Averaged counters have nothing to average on their first reading.
                if (!sampled) { sampled = true; return new[] { "Measuring", "Measuring", source }; }
                return new[] {
                    (seconds * 1000).ToString("0.0", CultureInfo.InvariantCulture) + " ms",
                    length.ToString("0.00", CultureInfo.InvariantCulture),
                    source };
            }
            catch (Exception ex)
            {
                return new[] { "Unknown", "Unknown", "Disk counters unavailable: " + ex.Message };
            }
        }

        /// <summary>
        /// Checks the category first, because a counter in a missing category can be created
        /// without an error and then read as zero.
        /// </summary>
        private void Open()
        {
            try
            {
                if (!PerformanceCounterCategory.Exists("PhysicalDisk")) { problem = "Windows has no PhysicalDisk performance counters here"; return; }
                string[] names = new PerformanceCounterCategory("PhysicalDisk").GetInstanceNames();
                string instance = names.FirstOrDefault(n => n.StartsWith("0 ", StringComparison.Ordinal)) ?? "_Total";
                response = new PerformanceCounter("PhysicalDisk", "Avg. Disk sec/Transfer", instance, true);
                queue = new PerformanceCounter("PhysicalDisk", "Avg. Disk Queue Length", instance, true);
                source = "Disk " + instance + " from Windows performance counters";
            }
            catch (Exception ex) { problem = ex.Message; }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (response != null) response.Dispose();
            if (queue != null) queue.Dispose();
        }
    }

    /// <summary>Read-only preview of files in the current user's Temp folder last changed at least seven days ago.</summary>
    internal static class TempPreview
    {
        private const int MinimumAgeDays = 7;

        internal sealed class Result
        {
            internal List<CleanupCandidate> Files = new List<CleanupCandidate>();
            internal int Skipped;
            internal string Error;
            internal string Root;
        }

        internal static Result Scan()
        {
            Result result = new Result { Root = Path.GetTempPath() };
            // The scanner would only count a missing root as skipped, so it is reported here.
            if (!Directory.Exists(result.Root)) { result.Error = "The Temp folder " + result.Root + " does not exist."; return result; }
            CleanupScan scan = CleanupScanner.Scan(result.Root, CancellationToken.None, int.MaxValue);
            DateTime now = DateTime.Now;
            result.Files = scan.Candidates.Where(c => !c.IsReparsePoint && SafeCleanupRules.IsOldEnough(c.Modified, now, MinimumAgeDays)).ToList();
            result.Skipped = scan.Skipped;
            return result;
        }
    }
}
