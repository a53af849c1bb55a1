/*
 * Builds the app's windows, drives them as a user would, and checks what they display, then calls
 * the rule, palette, formatting and history helpers directly with fixed inputs. Each window test
 * creates its form inside Scratch.OnWindowThread and shows it. It reads private controls by name
 * through Field and pumps with Scratch.PumpUntil until background readings have filled them. Tests
 * that would touch shared state redirect it first, through environment variables or
 * History.PathOverride, and restore it in a finally block, so the redirect must happen before the
 * window is constructed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PcMaintenance.Tests
{
    public class MainWindowTests
    {
        /// <summary>
        /// Looks up a non-public instance field by exact name and casts its value to T. A misspelt
        /// name makes GetField return null, so the call fails with NullReferenceException instead
        /// of an assertion message. A wrong T fails with InvalidCastException.
        /// </summary>
        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        [Fact]
        public void DashboardRefreshFillsCardsAndDriveGridFromReadings()
        {
            string data = Scratch.NewFolder();
            // The old value is kept so the finally block can restore it even when an assertion
            // throws; restoring null removes the variable again.
            string oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try
            {
                // The dashboard is created, shown, read and disposed entirely inside this
                // delegate, so every control is touched within the same OnWindowThread call.
                Scratch.OnWindowThread(() =>
                {
                    using (Dashboard dashboard = new Dashboard())
                    {
                        dashboard.Show();
                        Label memory = Field<Label>(dashboard, "memory");
                        DataGridView drives = Field<DataGridView>(dashboard, "drives");
                        // Readings arrive after Show returns, so the test pumps until the grid has
                        // a row and the memory label has reached its " GB (" form; checking
                        // earlier would see the initial text. 20 is the limit handed to PumpUntil.
                        Scratch.PumpUntil(() => drives.Rows.Count > 0 && memory.Text.Contains(" GB ("), 20);
                        // A matching label is, for example, "7.9 of 15.6 GB (50.6%)", with exactly
                        // one decimal in each of the three numbers.
                        Assert.Matches(@"^\d+\.\d of \d+\.\d GB \(\d+\.\d%\)$", memory.Text);
                        // The first ready drive's DriveInfo.Name must appear verbatim in the first
                        // grid column, so the grid keeps drive names in that form.
                        Assert.Contains(DriveInfo.GetDrives().First(d => d.IsReady).Name, drives.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value));
                        Assert.Contains(" logical processors", Field<Label>(dashboard, "systemLine").Text);
                        // The test expects the disk counters to be missing here, so the status
                        // label must start with the fallback text rather than a reading.
                        Assert.StartsWith("Disk counters unavailable", Field<Label>(dashboard, "diskStatus").Text);
                    }
                });
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData); }
        }

        [Fact]
        public void SystemHealthListsItsRowsWhenTheSystemDriveCannotBeRead()
        {
            Scratch.OnWindowThread(() =>
            {
                using (HealthWindow window = new HealthWindow())
                {
                    window.Show();
                    Label status = Field<Label>(window, "status");
                    // Measuring ends when the status text stops starting with "Measuring"; the
                    // next assertion then requires a finished "Checked " summary.
                    Scratch.PumpUntil(() => !status.Text.StartsWith("Measuring"), 30);
                    DataGridView grid = Field<DataGridView>(window, "grid");
                    Assert.StartsWith("Checked ", status.Text);
                    // The seven area names must appear in exactly this order, because the two
                    // index-based checks below depend on it: row 4 is the free-space row and row 1
                    // is Memory.
                    Assert.Equal(new[] { "CPU", "Memory", "Disk response", "Disk queue", "System drive free space", "Startup items", "Disk SMART" },
                        grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value).ToArray());
                    // The free-space row falls back to "Unknown" when the system drive can't be
                    // read, while Memory must still show a real reading.
                    Assert.Equal("Unknown", grid.Rows[4].Cells[1].Value);
                    Assert.NotEqual("Unknown", grid.Rows[1].Cells[1].Value);
                }
            });
        }

        [Fact]
        public void DiskAnalyzerTotalsFoldersListsLargestFilesAndRefusesAMissingFolder()
        {
            string root = Scratch.NewFolder();
            Directory.CreateDirectory(Path.Combine(root, "a", "sub"));
            Directory.CreateDirectory(Path.Combine(root, "b"));
            // The tree holds 4000 + 3000 bytes under a (one file nested in sub), 1000 under b, and
            // 500 at the root, for 8500 bytes in 4 files.
            File.WriteAllBytes(Path.Combine(root, "a", "sub", "big.bin"), new byte[4000]);
            File.WriteAllBytes(Path.Combine(root, "a", "mid.txt"), new byte[3000]);
            File.WriteAllBytes(Path.Combine(root, "b", "small.jpg"), new byte[1000]);
            File.WriteAllBytes(Path.Combine(root, "top.zip"), new byte[500]);
            // Redirects any history the window writes into the scratch folder; the finally block
            // clears it even if the scan or an assertion fails.
            History.PathOverride = Path.Combine(root, "history.log");
            try
            {
                Scratch.OnWindowThread(() =>
                {
                    using (DiskAnalyzerWindow window = new DiskAnalyzerWindow())
                    {
                        window.Show();
                        Field<TextBox>(window, "pathBox").Text = root;
                        // StartScanAsync is private, so it is invoked by reflection; the returned
                        // Task is what the test pumps until it completes.
                        Func<System.Threading.Tasks.Task> scan = () => (System.Threading.Tasks.Task)typeof(DiskAnalyzerWindow)
                            .GetMethod("StartScanAsync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, null);
                        System.Threading.Tasks.Task running = scan();
                        Scratch.PumpUntil(() => running.IsCompleted, 30);
                        Func<string, string[][]> rows = name => Field<DataGridView>(window, name).Rows.Cast<DataGridViewRow>()
                            .Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => (string)c.Value).ToArray()).ToArray();
                        string[][] folders = rows("folders");
                        // Folder a: 7000 bytes / 1024 = 6.84, shown as "6.8 KB"; 7000 / 8500 =
                        // 82%; 2 files, because big.bin in a\sub is counted with a. Rows run
                        // largest first.
                        Assert.Equal(new[] { Path.Combine(root, "a"), "6.8 KB", "82%", "2" }, folders[0]);
                        // Folder b: 1000 bytes is below 1024 and so stays in bytes; 1000 / 8500 =
                        // 11.8%, rounded to 12%. The root file top.zip gets no folder row, but its
                        // 500 bytes still count toward the total.
                        Assert.Equal(new[] { Path.Combine(root, "b"), "1000 B", "12%", "1" }, folders[1]);
                        // Largest files are ordered by size, 4000, 3000, 1000 and then 500 bytes,
                        // regardless of folder depth.
                        Assert.Equal(new[] { "big.bin", "mid.txt", "small.jpg", "top.zip" }, rows("largest").Select(r => Path.GetFileName(r[0])).ToArray());
                        Label status = Field<Label>(window, "status");
                        // 8500 / 1024 = 8.30, so the summary reads "8.3 KB"; only the start is
                        // checked because the elapsed time follows.
                        Assert.StartsWith("4 files, 8.3 KB in ", status.Text);

                        Field<TextBox>(window, "pathBox").Text = Path.Combine(root, "missing");
                        // For a missing folder the returned task is already complete, so the
                        // refusal happens before any asynchronous work starts.
                        Assert.True(scan().IsCompleted);
                        Assert.Equal("Folder not found. Check the path and try again.", status.Text);
                        // The two folder rows from the earlier scan remain, so a refused scan
                        // leaves earlier results in place.
                        Assert.Equal(2, rows("folders").Length);
                    }
                });
            }
            finally { History.PathOverride = null; }
        }

        [Fact]
        public void SettingsSaveWritesTheFileAndSchedulesAutoHealThenRemovesItWithBothWatchdogsOff()
        {
            string folder = Scratch.NewFolder();
            // The test later reads scheduled tasks back as files in the schtasks subfolder of the
            // stub state folder.
            string path = Path.Combine(folder, "settings.ini"), tasks = Path.Combine(folder, "schtasks");
            string old = Environment.GetEnvironmentVariable("PC_MAINTENANCE_STUB_STATE");
            Environment.SetEnvironmentVariable("PC_MAINTENANCE_STUB_STATE", folder);
            // SaveClicked is the private click handler, called with a null sender and empty
            // arguments as a button click would pass.
            MethodInfo save = typeof(SettingsWindow).GetMethod("SaveClicked", BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                Scratch.OnWindowThread(() =>
                {
                    using (SettingsWindow window = new SettingsWindow(AppSettings.Defaults(), path))
                    {
                        Field<ComboBox>(window, "language").SelectedItem = "Hindi";
                        // Schedule index 2 must be saved as "Daily" and scheduled with sc=DAILY,
                        // as the asserts below check.
                        Field<ComboBox>(window, "autoHealSchedule").SelectedIndex = 2;
                        Field<CheckBox>(window, "autoHealDisk").Checked = false;
                        save.Invoke(window, new object[] { null, EventArgs.Empty });
                        Assert.Equal(DialogResult.OK, window.DialogResult);
                    }
                    AppSettings saved = SettingsStore.Load(path);
                    Assert.Equal("Hindi", saved.Language);
                    Assert.Equal("Daily", saved.AutoHealInterval);
                    Assert.False(saved.AutoHealDiskEnabled);
                    // Single throws unless exactly one task file exists, so saving must create one
                    // task, not one per watchdog.
                    string task = File.ReadAllText(Directory.GetFiles(tasks).Single());
                    Assert.Contains("name=" + AutoCheckRules.AutoHealTaskName + "\n", task);
                    // The task file is "\n"-separated, with a name= line and a command ending in "
                    // --auto-heal", followed by the DAILY schedule.
                    Assert.Contains(" --auto-heal\nsc=DAILY\n", task);

                    // The reopened window starts from the saved settings, where the disk watchdog
                    // is already off; turning RAM off too leaves both off, and saving must then
                    // delete the task file.
                    using (SettingsWindow window = new SettingsWindow(saved, path))
                    {
                        Field<CheckBox>(window, "autoHealRam").Checked = false;
                        save.Invoke(window, new object[] { null, EventArgs.Empty });
                    }
                    Assert.False(SettingsStore.Load(path).AutoHealRamEnabled);
                    Assert.Empty(Directory.GetFiles(tasks));
                });
            }
            finally { Environment.SetEnvironmentVariable("PC_MAINTENANCE_STUB_STATE", old); }
        }

        [Fact]
        public void TempPreviewListsOldFilesAndSkipsNewOnes()
        {
            // TempPreview.Scan takes no path, so a uniquely named folder is created directly under
            // the real temp path and deleted afterwards.
            string temp = Path.Combine(Path.GetTempPath(), "pcm-preview-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            string old = Path.Combine(temp, "old.log"), fresh = Path.Combine(temp, "fresh.log");
            File.WriteAllText(old, "old");
            // At eight days old, old.log must be listed while the just-written file is skipped, so
            // the age cutoff lies between those ages.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
            File.WriteAllText(fresh, "new");
            try
            {
                TempPreview.Result result = TempPreview.Scan();
                Assert.Null(result.Error);
                // Only containment is checked, because other files in the shared temp folder are
                // listed too.
                Assert.Contains(old, result.Files.Select(f => f.Path));
                Assert.DoesNotContain(fresh, result.Files.Select(f => f.Path));
            }
            finally { Directory.Delete(temp, true); }
        }

        [Fact]
        public void LiveSamplerListsTopProcessesWithPercentagesOnTheSecondReading()
        {
            using (LiveSampler sampler = new LiveSampler())
            {
                LiveSnapshot first = sampler.Take();
                // The first reading has no earlier CPU time to compare against, so every
                // CpuPercent is NaN; Top holds between 1 and 8 processes.
                Assert.InRange(first.Top.Count, 1, 8);
                Assert.All(first.Top, p => Assert.True(double.IsNaN(p.CpuPercent)));
                // The 300 ms pause gives the second reading an interval over which CPU percentages
                // can be computed.
                System.Threading.Thread.Sleep(300);
                LiveSnapshot second = sampler.Take();
                Assert.Contains(second.Top, p => !double.IsNaN(p.CpuPercent));
                Assert.Matches(@"^\d+\.\d% used$", second.RamText);
            }
        }

        [Fact]
        public void AdviceNeedsFiveConsecutiveHighReadingsEndingWithTheNewest()
        {
            // Each value becomes one sample, with RAM fixed at 10. One busy process is passed, and
            // the level of the first finding, the CPU row, is returned.
            Func<double[], string> cpuLevel = values => ResourceRules.Recommend(
                values.Select(v => new ResourceSample { CpuPercent = v, RamPercent = 10 }).ToList(),
                new List<ProcessSample> { new ProcessSample { Id = 7, Name = "busy", CpuPercent = 90, WorkingSetBytes = 1 } })[0].Level;
            // Four readings are fewer than five, so the level is Unknown even though all of them
            // are high.
            Assert.Equal("Unknown", cpuLevel(new double[] { 95, 95, 95, 95 }));
            // The last five readings, 95, 95, 85, 95 and 95, all count as high, so 85 is above the
            // threshold and the leading 10 is ignored.
            Assert.Equal("Attention", cpuLevel(new double[] { 10, 95, 95, 85, 95, 95 }));
            // The newest reading is 10, which ends the run, so earlier high readings alone don't
            // raise Attention.
            Assert.Equal("OK", cpuLevel(new double[] { 95, 95, 95, 95, 95, 10 }));
            // The last five readings are NaN, 95, 95, 95 and 95; the NaN breaks the run, which
            // gives OK rather than Attention.
            Assert.Equal("OK", cpuLevel(new double[] { 95, 95, double.NaN, 95, 95, 95, 95 }));
            // Even with no samples, three findings come back in the fixed order CPU, Memory, Disk.
            List<HealthFinding> rows = ResourceRules.Recommend(new List<ResourceSample>(), new List<ProcessSample>());
            Assert.Equal(new[] { "CPU", "Memory", "Disk" }, rows.Select(r => r.Area).ToArray());
        }

        [Fact]
        public void TopProcessesPutMeasuredCpuFirstThenMemory()
        {
            var all = new[] {
                new ProcessSample { Id = 1, CpuPercent = double.NaN, WorkingSetBytes = 900 },
                new ProcessSample { Id = 2, CpuPercent = 5, WorkingSetBytes = 10 },
                new ProcessSample { Id = 3, CpuPercent = 50, WorkingSetBytes = 10 },
                new ProcessSample { Id = 4, CpuPercent = double.NaN, WorkingSetBytes = 100 } };
            // Measured CPU comes first, ordered by CPU: id 3 at 50 and then id 2 at 5. Unmeasured
            // processes follow, ordered by memory: id 1 at 900 beats id 4 at 100, and the limit of
            // 3 drops id 4.
            Assert.Equal(new[] { 3, 2, 1 }, ResourceRules.TopProcesses(all, 3).Select(p => p.Id).ToArray());
            Assert.Empty(ResourceRules.TopProcesses(null, 8));
        }

        [Theory]
        [InlineData(0.0, 0.5, 2.0, 4, 6.25)]
        [InlineData(0.0, 1.0, 0.0, 4, double.NaN)]
        [InlineData(5.0, 1.0, 2.0, 4, double.NaN)]
        [InlineData(0.0, 3.0, 1.0, 2, 100.0)]
        public void ProcessPercentNeedsABaselineAndARisingTotal(double previous, double current, double wall, int cores, double expected)
        {
            // Row one: 0.5 s of CPU over 2 s of wall time on 4 cores is 0.5 / 8 = 6.25%. A zero
            // wall time or a falling total gives NaN. Row four: 3 s over 1 s on 2 cores would be
            // 150% and is capped at 100.
            Assert.Equal(expected, ResourceRules.ProcessPercent(TimeSpan.FromSeconds(previous), TimeSpan.FromSeconds(current), wall, cores), 6);
        }

        [Fact]
        public void ThemesGiveDistinctReadableColoursAndFallBackToDark()
        {
            foreach (string theme in new[] { "Dark", "light" })
            {
                Dictionary<string, string> colors = Palette.Get(theme);
                string[] values = new[] { "Background", "Surface", "Text", "Accent" }.Select(k => colors[k]).ToArray();
                // The four colours of each theme must differ as ARGB values. Lower-case "light"
                // being accepted shows that theme names match regardless of case.
                Assert.Equal(4, values.Select(v => System.Drawing.ColorTranslator.FromHtml(v).ToArgb()).Distinct().Count());
            }
            // Upper-case "LIGHT" also resolves to the light theme, whose background red channel
            // must be at least 100.
            Assert.True(System.Drawing.ColorTranslator.FromHtml(Palette.Get("LIGHT")["Background"]).R >= 100);
            // A null name and an unknown name both fall back to the dark palette's background.
            Assert.Equal("#0B1A3A", Palette.Get(null)["Background"]);
            Assert.Equal("#0B1A3A", Palette.Get("Solarized")["Background"]);
        }

        [Theory]
        [InlineData(1060, 144, 1590)]
        [InlineData(25, 120, 31)]
        [InlineData(29, 0, 29)]
        public void ScaleForDpiIsLinearFrom96(int value, int dpi, int expected)
        {
            // 1060 × 144 / 96 = 1590; 25 × 120 / 96 = 31.25, truncated to 31; a DPI of 0 returns
            // the value unchanged.
            Assert.Equal(expected, Palette.ScaleForDpi(value, dpi));
        }

        [Theory]
        [InlineData(0, "0 B")]
        [InlineData(1023, "1023 B")]
        [InlineData(1536, "1.5 KB")]
        [InlineData(5368709120, "5.0 GB")]
        public void FormatBytesUsesBinaryUnits(long bytes, string expected)
        {
            // Both formatters must agree. 1023 stays in bytes, 1536 / 1024 = 1.5 KB, and
            // 5368709120 = 5 × 1024³, giving "5.0 GB".
            Assert.Equal(expected, Readings.FormatBytes(bytes));
            Assert.Equal(expected, ResourceRules.FormatBytes(bytes));
        }

        [Fact]
        public void HistoryReadsTheRotatedFileFirstAndToleratesMissingFiles()
        {
            string folder = Scratch.NewFolder();
            string path = MaintenanceHistory.DefaultPath(folder);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The ".1" file is the rotated older log; ReadLines returns its lines before those of
            // the current file.
            File.WriteAllLines(path + ".1", new[] { "older" });
            File.WriteAllLines(path, new[] { "newer" });
            Assert.Equal(new[] { "older", "newer" }, MaintenanceHistory.ReadLines(path).ToArray());
            // A missing file and a null path both give an empty sequence instead of throwing,
            // while a blank folder gives a null DefaultPath.
            Assert.Empty(MaintenanceHistory.ReadLines(Path.Combine(folder, "none.log")));
            Assert.Empty(MaintenanceHistory.ReadLines(null));
            Assert.Null(MaintenanceHistory.DefaultPath(" "));
        }
    }
}
