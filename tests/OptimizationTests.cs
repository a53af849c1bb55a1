/*
 * The tuning jobs through OptimizationEngine and BoosterChecks as their windows call them, with the
 * Windows tools answered by the stand-ins in stubs/bin (first on PATH). Every test runs with the
 * ping host set to 127.0.0.1, the stand-ins' state, LocalApplicationData and the temp cleaning in
 * scratch folders of its own, so nothing leaves this machine or touches the user's files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PcMaintenance.Tests
{
    /// <summary>
    /// xUnit creates a fresh instance for every test, so the constructor and Dispose wrap each test
    /// with its own scratch folder and restore the saved environment afterwards.
    /// </summary>
    public sealed class OptimizationTests : IDisposable
    {
        /// <summary>
        /// Every variable a test may change is listed here so the constructor can save it and
        /// Dispose can restore it; PATH is included because two tests replace it.
        /// </summary>
        private static readonly string[] Variables = { OptimizationEngine.PingHostVariable, "PC_MAINTENANCE_STUB_STATE", "XDG_DATA_HOME", "PATH" };
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly string scratch = Scratch.NewFolder();
        private readonly string temp;

        public OptimizationTests()
        {
            // Values are saved before any override; an unset variable is saved as null, and
            // restoring null removes it again.
            foreach (string name in Variables) saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(OptimizationEngine.PingHostVariable, "127.0.0.1");
            Environment.SetEnvironmentVariable("PC_MAINTENANCE_STUB_STATE", Path.Combine(scratch, "stubs"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(scratch, "local"));
            temp = Directory.CreateDirectory(Path.Combine(scratch, "temp")).FullName;
            // Points the temp cleaning at the scratch temp folder, so Deep Clean and the
            // performance boost never touch the real temp path.
            OptimizationEngine.TempPathOverride = temp;
        }

        public void Dispose()
        {
            foreach (KeyValuePair<string, string> pair in saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            OptimizationEngine.TempPathOverride = null;
            // A failed delete is ignored only for IOException, so a leftover locked file doesn't
            // fail a test that has already passed.
            try { Directory.Delete(scratch, true); } catch (IOException) { }
        }

        /// <summary>
        /// Collects every reported value in order; the lock guards the list against reports
        /// arriving from more than one thread at once.
        /// </summary>
        private sealed class Reports<T> : IProgress<T>
        {
            internal readonly List<T> Items = new List<T>();
            public void Report(T value) { lock (Items) Items.Add(value); }
        }

        /// <summary>
        /// Creates parent folders, writes 4 bytes and backdates the write time by ageDays. The
        /// 4-byte size shows up as "(4 B)" in the boost summary.
        /// </summary>
        private static string Write(string path, int ageDays)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "junk");
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-ageDays));
            return path;
        }

        [Fact]
        public void MasterOptimize_ReportsFourCardsScoreAndHistory()
        {
            Reports<MasterOptimizeProgress> progress = new Reports<MasterOptimizeProgress>();
            MasterOptimizeResult result = MasterOptimizeRunner.Run(progress, CancellationToken.None);

            // Keyed reports must carry exactly one of each of the four cards; sorting makes the
            // check independent of arrival order.
            string[] cards = progress.Items.Where(p => p.CardKey != null).Select(p => p.CardKey).ToArray();
            Assert.Equal(new[] { "DISK", "NET", "RAM", "SCORE" }, cards.OrderBy(c => c).ToArray());
            MasterOptimizeProgress last = progress.Items.Last(p => p.CardKey == "SCORE");
            Assert.Equal(100, last.Percent);
            // For example, scores of 85 before and 100 after give the card value "85 -> 100/100".
            Assert.Equal(result.ScoreBefore + " -> " + result.ScoreAfter + "/100", last.CardValue);
            Assert.EndsWith("ms (DNS OK)", progress.Items.Single(p => p.CardKey == "NET").CardValue);
            Assert.Contains(result.Logs, l => l.Contains("Latency to 127.0.0.1:"));
            // The stubbed power plan starts as Balanced, so the log shows it being switched.
            Assert.Contains(result.Logs, l => l.Contains("Performance & Health: Power plan Balanced → High performance"));
            Assert.Equal("High performance", result.PowerPlan);
            Assert.Contains("1-Click Master Optimize", File.ReadAllText(History.CurrentUserPath()));
        }

        [Fact]
        public void MasterOptimize_WaitsForATaskThatRunsPastItsTimedWait()
        {
            // Get-PhysicalDisk, the last step of the performance task, answers after 7 s, as a
            // cold PowerShell can.
            string slow = Directory.CreateDirectory(Path.Combine(scratch, "slow")).FullName;
            // The script sleeps 7 s, strips its own folder (the first PATH entry) with ${PATH#*:},
            // and then runs the next powershell.exe on PATH with the same arguments.
            File.WriteAllText(Path.Combine(slow, "powershell.exe"), "#!/bin/sh\nsleep 7\nPATH=\"${PATH#*:}\" exec powershell.exe \"$@\"\n");
            // The script must be executable, and chmod must finish before PATH points at it.
            using (var chmod = System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(slow, "powershell.exe"))) chmod.WaitForExit();
            // A colon-separated PATH puts the slow script ahead of the original entries saved by
            // the constructor.
            Environment.SetEnvironmentVariable("PATH", slow + ":" + saved["PATH"]);
            Reports<MasterOptimizeProgress> progress = new Reports<MasterOptimizeProgress>();

            MasterOptimizeResult result = MasterOptimizeRunner.Run(progress, CancellationToken.None);

            Assert.NotNull(result.SmartStatus);
            // The runner logs the delay notice but still waits: the performance log is second to
            // last, and SCORE is the final progress report.
            Assert.Contains(result.Logs, l => l.Contains("Some tasks take longer than usual"));
            Assert.Contains("Performance & Health: ", result.Logs[result.Logs.Count - 2]);
            Assert.Equal("SCORE", progress.Items.Last().CardKey);
        }

        [Fact]
        public void DeepClean_RemovesOldJunkAndKeepsTheRest()
        {
            // With the constructor's XDG_DATA_HOME, this folder lies inside the scratch folder, so
            // the browser and crash-dump files below are scratch files.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Expected counts: Temp finds 3 files and removes the two 3-day-old ones. The browser
            // caches lose the Chrome cache entry and the Firefox cache2 entry, while the Cookies
            // file in the profile root is kept. The dump is removed despite being new, for 2 + 2 +
            // 1 = 5 removals.
            string oldTemp = Write(Path.Combine(temp, "old.tmp"), 3);
            string nested = Write(Path.Combine(temp, "setup", "old.log"), 3);
            string fresh = Write(Path.Combine(temp, "fresh.tmp"), 0);
            string profile = Path.Combine(local, "Google", "Chrome", "User Data", "Default");
            string cache = Write(Path.Combine(profile, "Cache", "Cache_Data", "f_000001"), 0);
            string cookies = Write(Path.Combine(profile, "Cookies"), 30);
            string firefox = Write(Path.Combine(local, "Mozilla", "Firefox", "Profiles", "x.default", "cache2", "entries", "A1"), 0);
            string dump = Write(Path.Combine(local, "CrashDumps", "app.exe.123.dmp"), 0);
            // Under Mono the Windows folder is "", so its categories must not fall back to
            // relative folders such as .\Temp.
            string cwd = Environment.CurrentDirectory;
            // This file would be .\Temp\keep.tmp if a category fell back to a relative path while
            // the current folder is the scratch folder.
            string relative = Write(Path.Combine(scratch, "Temp", "keep.tmp"), 30);
            Reports<string> progress = new Reports<string>();
            DeepCleanResult result;
            try
            {
                // The current folder is set to the scratch folder so that a relative fallback
                // would hit the file above; the finally block restores it.
                Environment.CurrentDirectory = scratch;
                // Called with false, and the result must report the recycle bin as not emptied.
                result = OptimizationEngine.ExecuteDeepClean(false, progress);
            }
            finally { Environment.CurrentDirectory = cwd; }

            // The six categories come in a fixed order, and the index-based checks below rely on
            // it.
            Assert.Equal(new[] { "Temp files", "Windows Temp", "Stale Prefetch", "Browser caches", "Crash dumps", "Windows Update downloads" },
                result.Categories.Select(c => c.Category).ToArray());
            DeepCleanCategoryResult temps = result.Categories[0];
            Assert.Equal(3, temps.FilesFound);
            Assert.Equal(2, temps.FilesRemoved);
            Assert.Equal(temp, temps.Path);
            Assert.Equal(2, result.Categories[3].FilesRemoved);
            // The browser category covers several folders, joined with "; " in its Path.
            Assert.Contains("; ", result.Categories[3].Path);
            Assert.Equal(1, result.Categories[4].FilesRemoved);
            Assert.Equal(5, result.TotalFilesRemoved);
            Assert.Equal(result.Categories.Sum(c => c.BytesFreed), result.TotalBytesFreed);
            Assert.False(result.RecycleBinEmptied);
            // Progress messages take the form "Cleaning <category>…" with a single ellipsis
            // character.
            Assert.Contains("Cleaning Browser caches…", progress.Items);
            foreach (string gone in new[] { oldTemp, nested, cache, firefox, dump }) Assert.False(File.Exists(gone), gone);
            foreach (string kept in new[] { fresh, cookies, relative }) Assert.True(File.Exists(kept), kept);
        }

        [Fact]
        public void RamBooster_ListsTopProcessesAndBoostReportsANote()
        {
            List<RamProcessInfo> top = OptimizationEngine.InspectTopRamProcesses(40);
            Assert.InRange(top.Count, 1, 40);
            // The list must be sorted by working set, largest first.
            Assert.Equal(top.OrderByDescending(p => p.WorkingSetBytes).Select(p => p.Pid), top.Select(p => p.Pid));
            Assert.All(top, p => Assert.False(string.IsNullOrEmpty(p.Category)));
            // BoosterWindow joins both lists with ToDictionary, which throws on a repeated id.
            BoosterChecks.OpenApps().ToDictionary(a => a.Id);

            // The note starts with the trim count and the freed amount, then names each step that
            // didn't happen.
            RamBoostResult boost = OptimizationEngine.BoostRam(true);
            Assert.StartsWith("Trimmed " + boost.ProcessesTrimmed + " processes, freed ", boost.Note);
            if (boost.ProcessesTrimmed == 0) Assert.Contains("working sets not trimmed", boost.Note);
            if (!boost.StandbyPurged) Assert.Contains("standby list not purged", boost.Note);
            Assert.True(boost.FreedBytes >= 0);
        }

        [Fact]
        public void PerformanceBooster_SwitchesPlanClearsCachesAndFlushesDns()
        {
            // One 4-byte old file makes the boost clear exactly one cache and report "(4 B)".
            Write(Path.Combine(temp, "old.tmp"), 3);
            PerfBoostResult first = OptimizationEngine.BoostPerformance();
            Assert.Equal("Balanced", first.PreviousPowerPlan);
            Assert.Equal("High performance", first.ActivePowerPlan);
            Assert.True(first.DnsFlushed);
            Assert.Equal(1, first.CachesCleared);
            Assert.StartsWith("Power plan Balanced → High performance; 1 caches cleared (4 B); DNS cache cleared;", first.Summary);
            // A second boost reports High performance as the previous plan, so the plan set by the
            // first boost persists between calls.
            Assert.Equal("High performance", OptimizationEngine.BoostPerformance().PreviousPowerPlan);
        }

        [Fact]
        public void Performance_RowsComeInTheOrderHealthWindowReads()
        {
            BoosterSnapshot snapshot = BoosterChecks.Performance();
            // The first four rows share the names and order the health window reads; each row has
            // three cells, and the fifth row holds the active power plan.
            Assert.Equal(new[] { "CPU", "Memory", "Disk response", "Disk queue" }, snapshot.Rows.Take(4).Select(r => r[0]).ToArray());
            Assert.All(snapshot.Rows, r => Assert.Equal(3, r.Length));
            // The CPU reading's text must parse to a percentage between 0 and 100.
            Assert.InRange(BoosterChecks.ParseReading(snapshot.Rows[0][1]), 0, 100);
            Assert.Equal("High performance", OptimizationEngine.BoostPerformance().ActivePowerPlan);
            Assert.Equal("High performance", BoosterChecks.Performance().Rows[4][1]);
            Assert.StartsWith("Checked ", snapshot.Summary);
        }

        [Fact]
        public void Analyze_ListsReadingsThenTopApps()
        {
            BoosterSnapshot snapshot = BoosterChecks.Analyze();
            // The five reading rows come first in fixed order, followed by one to five "Top app "
            // rows.
            Assert.Equal(new[] { "CPU", "RAM", "System drive free space", "Disk response", "Startup entries" }, snapshot.Rows.Take(5).Select(r => r[0]).ToArray());
            Assert.InRange(snapshot.Rows.Count(r => r[0].StartsWith("Top app ")), 1, 5);
            Assert.StartsWith("Analysis: ", snapshot.Summary);
        }

        [Fact]
        public async System.Threading.Tasks.Task InternetChecks_UseOnlyThePingHost()
        {
            // With the ping host variable set, only that host is pinged, and the stub answers all
            // 4 requests.
            List<PingHostResult> pings = OptimizationEngine.PingKeyTargets();
            PingHostResult ping = Assert.Single(pings);
            Assert.Equal("127.0.0.1", ping.Host);
            Assert.Equal(4, ping.Received);
            Assert.Equal(0, ping.LossPercent);
            Assert.StartsWith("Reply avg ", ping.Status);

            BoosterSnapshot snapshot = await BoosterChecks.Internet();
            Dictionary<string, string[]> rows = snapshot.Rows.ToDictionary(r => r[0]);
            // With the override, the gateway isn't pinged, and the DNS and HTTPS checks also
            // target the ping host.
            Assert.Equal("Not pinged", rows["Gateway ping"][1]);
            Assert.EndsWith(" ms", rows["Latency to 127.0.0.1"][1]);
            Assert.StartsWith("127.0.0.1 → 127.0.0.1", rows["DNS lookup"][2]);
            Assert.StartsWith("https://127.0.0.1/", rows["HTTPS"][2]);
            Assert.Equal("Receive Window Auto-Tuning Level: normal", OptimizationEngine.CheckTcpAutoTuning());
        }

        [Fact]
        public void DnsButtons_FlushAndSetServersThroughNetsh()
        {
            Assert.Equal("DNS cache cleared.", BoosterChecks.FlushDns());
            // Expected adapters are the active ones that have a gateway, named in the message in
            // the same order.
            List<string> adapters = OptimizationEngine.ActiveAdapters().Where(a => OptimizationEngine.Gateway(a) != null).Select(a => a.Name).ToList();
            string result = OptimizationEngine.SetDnsOnActiveAdapters("1.1.1.1", "1.0.0.1");
            if (adapters.Count == 0)
            {
                Assert.Equal("No active adapter found.", result);
                return;
            }
            Assert.Equal("DNS set to 1.1.1.1 / 1.0.0.1 on " + string.Join(", ", adapters) + ". DNS cache cleared.", result);
            // The servers are read back through netsh with a 10000 ms limit; both must be listed
            // as statically configured.
            string shown = OptimizationEngine.RunCommand("netsh.exe", "interface ipv4 show dnsservers name=\"" + adapters[0] + "\"", 10000);
            Assert.Matches(@"Statically Configured DNS Servers:\s+1\.1\.1\.1\s+1\.0\.0\.1", shown);
        }

        [Fact]
        public void SmartStatus_ReportsThisMachinesDisks()
        {
            string smart = OptimizationEngine.CheckDiskSmartStatus();
            Assert.DoesNotContain("unavailable", smart);
            // The pattern expects semicolon-separated "disk: status" pairs, with the first status
            // one of four words.
            Assert.Matches(@"^[^;]+: (Healthy|Warning|Unhealthy|Unknown)(; [^;]+: \w+)*$", smart);
        }

        [Fact]
        public void MissingTools_GiveFailureTextsWithoutTheSuccessWords()
        {
            // With PATH pointing only at the empty scratch folder, none of the tools can be found.
            Environment.SetEnvironmentVariable("PATH", scratch);
            Assert.StartsWith("DNS cache flush failed: ", BoosterChecks.FlushDns());
            // A second call must still report failure and must never contain the success word.
            Assert.DoesNotContain("cleared", BoosterChecks.FlushDns());
            string smart = OptimizationEngine.CheckDiskSmartStatus();
            Assert.StartsWith("SMART status unavailable: ", smart);
            Assert.DoesNotContain("Healthy", smart, StringComparison.OrdinalIgnoreCase);
            Assert.StartsWith("Unavailable: ", OptimizationEngine.CheckTcpAutoTuning());
            PerfBoostResult perf = OptimizationEngine.BoostPerformance();
            Assert.Null(perf.ActivePowerPlan);
            Assert.StartsWith("Power plan unknown (powercfg: ", perf.Summary);
            Assert.Contains("DNS cache not flushed", perf.Summary);
        }

        [Fact]
        public void RunCommand_ReadsBothStreamsAndHonoursItsTimeout()
        {
            // Standard output comes first and standard error second, joined with
            // Environment.NewLine.
            Assert.Equal("out" + Environment.NewLine + "err",
                OptimizationEngine.RunCommand("powershell.exe", "-NoProfile -Command \"echo out; echo err 1>&2\"", 10000));
            DateTime start = DateTime.UtcNow;
            // The command prints and then sleeps 20 s. With a 1000 ms limit, the call must return
            // within 5 s, keeping the partial output and adding a timeout note.
            string slow = OptimizationEngine.RunCommand("powershell.exe", "-NoProfile -Command \"echo started; exec sleep 20\"", 1000);
            Assert.True((DateTime.UtcNow - start).TotalSeconds < 5);
            Assert.Equal("started" + Environment.NewLine + "(timed out after 1 s)", slow);
            // A tool that doesn't exist yields non-empty text instead of an exception.
            Assert.NotEmpty(OptimizationEngine.RunCommand("no-such-tool.exe", "", 1000));
        }

        [Theory]
        [InlineData("12.3%", 12.3)]
        [InlineData("4.2 ms", 4.2)]
        [InlineData(" 0.02", 0.02)]
        [InlineData("-1 ms", -1.0)]
        [InlineData(null, double.NaN)]
        [InlineData("", double.NaN)]
        [InlineData("Unknown", double.NaN)]
        [InlineData("Measuring", double.NaN)]
        [InlineData("Disk 0 unavailable", double.NaN)]
        public void ParseReading_TakesTheLeadingNumber(string text, double expected)
        {
            // Only a leading number counts, including a leading space or minus sign; null, empty
            // or text-first input such as "Disk 0 unavailable" gives NaN.
            Assert.Equal(expected, BoosterChecks.ParseReading(text));
        }

        [Theory]
        [InlineData(50, 100, 30L, 100)]
        [InlineData(70, 100, 30L, 92)]
        [InlineData(82, 100, 30L, 80)]
        [InlineData(90, 100, 30L, 70)]
        [InlineData(50, 24.9, 30L, 88)]
        [InlineData(50, 9.9, 30L, 75)]
        [InlineData(50, 100, -1L, 85)]
        [InlineData(50, 100, 121L, 92)]
        [InlineData(85, 20, -1L, 53)]
        [InlineData(95, 5, -1L, 30)]
        [InlineData(double.NaN, double.NaN, 30L, 100)]
        public void ComputeHealthScore_SubtractsOnePenaltyPerBand(double ram, double freeGiB, long latency, int expected)
        {
            // Penalties add up, one per band: (85, 20, -1) gives 100 − 20 − 12 − 15 = 53. A
            // latency of -1 costs 15, and NaN readings cost nothing.
            Assert.Equal(expected, MasterOptimizeRunner.ComputeHealthScore(ram, freeGiB, latency));
        }

        [Fact]
        public void RequestClose_RefusesWithoutWindowOrAfterPidReuse()
        {
            using (System.Diagnostics.Process self = System.Diagnostics.Process.GetCurrentProcess())
            {
                // Without a window handle, closing is refused even for a live process with the
                // right start time.
                Assert.False(BoosterChecks.RequestClose(new RamApp { Id = self.Id, Started = self.StartTime, Window = IntPtr.Zero }));
                // A start time 5 s off marks the id as possibly reused by another process, so
                // closing is refused even with a window handle.
                Assert.False(BoosterChecks.RequestClose(new RamApp { Id = self.Id, Started = self.StartTime.AddSeconds(-5), Window = new IntPtr(1) }));
            }
        }
    }
}
