/*
 * Puts the two scheduled tasks in place or takes them away through schtasks.exe, with the argument
 * lists AutoCheckRules builds. Turning a task on creates it (replacing any old one); turning it off
 * asks whether it exists and deletes it only then, so an absent task is not an error. schtasks is
 * started by its bare name, runs hidden, and gets 30 seconds; its exit code decides Ok and what it
 * printed becomes Output. A missing schtasks raises Win32Exception and a bad program path raises
 * ArgumentException from AutoCheckRules, both for the caller.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace PcMaintenance
{
    internal static class AutoCheckScheduler
    {
        private const int TimeoutMilliseconds = 30000;

        internal sealed class Outcome
        {
            internal bool Ok;
            /// <summary>What schtasks printed, on one line; shown and logged when Ok is false.</summary>
            internal string Output;
        }

        /// <summary>The Auto check task, from the Auto check window's saved settings.</summary>
        internal static Outcome Apply(AutoCheckSettings settings, string exePath)
        {
            if (settings.Enabled) return Run(AutoCheckRules.CreateTaskArguments(settings, exePath));
            return RemoveIfPresent(AutoCheckRules.QueryTaskArguments(), AutoCheckRules.DeleteTaskArguments());
        }

        /// <summary>The auto-heal task; interval is AppSettings.AutoHealInterval.</summary>
        internal static Outcome ApplyAutoHeal(bool enabled, string interval, string exePath)
        {
            if (enabled) return Run(AutoCheckRules.CreateAutoHealTaskArguments(interval, exePath));
            return RemoveIfPresent(AutoCheckRules.QueryAutoHealTaskArguments(), AutoCheckRules.DeleteAutoHealTaskArguments());
        }

        private static Outcome RemoveIfPresent(string[] query, string[] delete)
        {
            // schtasks /Query exits non-zero when the task does not exist: nothing to remove.
            if (!Run(query).Ok) return new Outcome { Ok = true, Output = "" };
            return Run(delete);
        }

        private static Outcome Run(string[] arguments)
        {
            var start = new ProcessStartInfo("schtasks.exe", AutoCheckRules.CommandLine(arguments)) {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            var output = new StringBuilder();
            using (var process = new Process { StartInfo = start })
            {
                DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) lock (output) output.Append(e.Data).Append(' '); };
                process.OutputDataReceived += collect;
                process.ErrorDataReceived += collect;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (!process.WaitForExit(TimeoutMilliseconds))
                {
                    try { process.Kill(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
                    return new Outcome { Ok = false, Output = "schtasks did not respond" };
                }
                // The parameterless wait also waits for both streams to be read to the end.
                process.WaitForExit();
                string text;
                lock (output) text = output.ToString().Trim();
                return new Outcome {
                    Ok = process.ExitCode == 0,
                    Output = text.Length > 0 ? text : "schtasks exit code " + process.ExitCode
                };
            }
        }
    }
}
