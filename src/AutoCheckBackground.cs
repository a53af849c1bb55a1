/*
 * The two runs a scheduled task starts: "--auto-check" runs the saved Auto check and stores its
 * findings for the Auto check window, and "--auto-heal" makes one pass of the Dashboard's RAM and
 * disk watchdog rules from settings.ini. Both run unattended before any window code, so they show
 * nothing, record what they did in History, catch every failure so that no error dialog appears,
 * and return the exit code Task Scheduler shows as the last result (0 when all went well).
 */
using System;
using System.IO;
using System.Threading;

namespace PcMaintenance
{
    internal static class AutoCheckBackground
    {
        private const string ScheduledCheck = "Auto check (scheduled)";
        // The Dashboard's disk watchdog cleans when the system drive has less than this free.
        private const double DiskFloorGiB = 25.0;

        /// <summary>The record of a check that stopped with an error; Summary words it.</summary>
        internal static AutoCheckFindings Failed(Exception ex)
        {
            return new AutoCheckFindings { Status = AutoCheckStatus.Failed, ScannedUtc = DateTime.UtcNow, Error = ex == null ? "" : ex.Message ?? "" };
        }

        internal static int RunScheduledCheck()
        {
            try
            {
                AutoCheckSettings settings = AutoCheckStore.LoadSettings();
                if (!settings.Enabled)
                {
                    // A task left behind after the check was turned off.
                    History.RecordCurrentUser(ScheduledCheck, History.Info, "automatic checks are off; nothing was checked");
                    return 0;
                }
                AutoCheckFindings result = AutoCheckRunner.Run(settings, null, CancellationToken.None);
                AutoCheckStore.SaveFindings(result);
                History.RecordCurrentUser(ScheduledCheck, History.Ok, AutoCheckRules.Summary(result));
                return 0;
            }
            catch (Exception ex)
            {
                History.RecordCurrentUser(ScheduledCheck, History.Failed, ex.Message);
                try { AutoCheckStore.SaveFindings(Failed(ex)); } catch (Exception saveEx) when (DiskAnalyzer.IsAccessFailure(saveEx)) { }
                return 1;
            }
        }

        internal static int RunAutoHeal()
        {
            return RunAutoHeal(Readings.MemoryPercent);
        }

        /// <summary>
        /// One pass of the watchdog: a RAM boost when memory use is at or above the threshold, then
        /// a deep clean when the system drive has less than 25 GB free. memoryPercent is read only
        /// when the RAM rule is on.
        /// </summary>
        internal static int RunAutoHeal(Func<double> memoryPercent)
        {
            int exitCode = 0;
            AppSettings settings;
            try
            {
                settings = SettingsStore.Load(SettingsStore.DefaultPath());
            }
            catch (Exception ex)
            {
                History.RecordCurrentUser("Auto-Heal", History.Failed, ex.Message);
                return 1;
            }
            if (settings.AutoHealRamEnabled)
            {
                try
                {
                    // NaN readings never trigger.
                    double ramPercent = memoryPercent();
                    if (!double.IsNaN(ramPercent) && ramPercent >= settings.AutoHealRamThresholdPercent)
                    {
                        RamBoostResult result = OptimizationEngine.BoostRam(false);
                        History.RecordCurrentUser("Auto-Heal RAM Watchdog", History.Ok, result.Note);
                    }
                }
                catch (Exception ex)
                {
                    History.RecordCurrentUser("Auto-Heal RAM Watchdog", History.Failed, ex.Message);
                    exitCode = 1;
                }
            }
            if (settings.AutoHealDiskEnabled)
            {
                double freeGiB = SystemDriveFreeGiB();
                if (freeGiB >= 0 && freeGiB < DiskFloorGiB)
                {
                    try
                    {
                        DeepCleanResult cleanResult = OptimizationEngine.ExecuteDeepClean(false, null);
                        History.RecordCurrentUser("Auto-Heal Disk Watchdog", History.Ok, string.Format("Auto-Heal Disk (<25 GB free): freed {0} ({1} files).",
                            AutoCheckRules.FormatBytes(cleanResult.TotalBytesFreed), cleanResult.TotalFilesRemoved));
                    }
                    catch (Exception ex)
                    {
                        History.RecordCurrentUser("Auto-Heal Disk Watchdog", History.Failed, ex.Message);
                        exitCode = 1;
                    }
                }
            }
            return exitCode;
        }

        /// <summary>Free space on the system drive in GiB; -1 when the drive cannot be read.</summary>
        private static double SystemDriveFreeGiB()
        {
            try
            {
                DriveInfo systemDrive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
                return systemDrive.IsReady ? systemDrive.AvailableFreeSpace / 1073741824.0 : -1;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
