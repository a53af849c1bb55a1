/*
 * Auto check: a check on a scratch tree, verifying saved duplicates, the schedule through the
 * schtasks stand-in, the headless --auto-check run of the built program, one --auto-heal pass,
 * then the rules those rest on (which folders may be checked, damaged saved files). chmod 000
 * alone does not stop root, so while a folder must be unreadable the calling thread drops its
 * capabilities to override file permissions (CAP_DAC_OVERRIDE, CAP_DAC_READ_SEARCH) and gets them
 * back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace PcMaintenance.Tests
{
    /// <summary>
    /// Tests the duplicate and junk check end to end on scratch folders that each test creates,
    /// then the saved findings and settings, the weekly task, the headless run and auto-heal. The
    /// helpers at the top isolate state. WithDataHome points XDG_DATA_HOME (where Mono puts
    /// LocalApplicationData) and History at a fresh folder, then restores both.
    /// WithoutPermissionOverride lowers this thread's capabilities around one call. Shell builds
    /// symlinks and unreadable folders with sh, and one test starts the built program under mono,
    /// so the tests expect a Unix-like system. Findings from Run are read back through
    /// AutoCheckStore and AutoCheckRules, so the save and load format is exercised as well.
    /// </summary>
    public class AutoCheckTests
    {
        [StructLayout(LayoutKind.Sequential)] private struct CapHeader { public uint Version; public int Pid; }
        [StructLayout(LayoutKind.Sequential)] private struct CapData { public uint Effective, Permitted, Inheritable; }
        [DllImport("libc")] private static extern int capget(ref CapHeader header, [In, Out] CapData[] data);
        [DllImport("libc")] private static extern int capset(ref CapHeader header, CapData[] data);

        /// <summary>Runs body on this thread without root's right to read past file permissions.</summary>
        private static void WithoutPermissionOverride(Action body)
        {
            // Pid 0 means the calling thread, so only this thread loses the capabilities and other
            // test threads keep theirs.
            var header = new CapHeader { Version = 0x20080522 };
            var data = new CapData[2];
            Assert.Equal(0, capget(ref header, data));
            uint saved = data[0].Effective;
            // Only two bits of the effective set are cleared. Permitted stays as it was, which is
            // what lets the finally block raise them again.
            data[0].Effective &= ~6u;
            // Asserted because if the drop fails, root still reads chmod 000 folders, and the
            // NoAccess expectations would then fail for the wrong reason.
            Assert.Equal(0, capset(ref header, data));
            try { body(); }
            finally { data[0].Effective = saved; capset(ref header, data); }
        }

        /// <summary>
        /// Records each report synchronously, in call order. Progress&lt;T&gt; would instead post
        /// to a synchronization context or the thread pool, so messages could arrive after the
        /// asserts.
        /// </summary>
        private sealed class Lines : IProgress<string>
        {
            internal readonly List<string> Said = new List<string>();
            public void Report(string value) { Said.Add(value); }
        }

        /// <summary>Runs body with LocalApplicationData and History in a scratch folder.</summary>
        private static void WithDataHome(Action<string> body)
        {
            string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            string data = Scratch.NewFolder();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            History.PathOverride = Path.Combine(data, "history.log");
            // Both settings are undone in finally even when an assert throws, so later tests see
            // the real environment.
            try { body(data); }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); History.PathOverride = null; }
        }

        private static string HistoryText(string data)
        {
            string path = Path.Combine(data, "history.log");
            // An absent log reads as empty, so a test can assert that nothing was logged before
            // the first entry exists.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        private static void Shell(string command)
        {
            // The whole command sits inside double quotes for sh -c, so callers quote paths with
            // single quotes. WaitForExit makes sure the links and modes exist before the test goes
            // on.
            using (var p = Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false })) p.WaitForExit();
        }

        private static string Sha(string text)
        {
            // Gives lowercase hex without separators, the form the findings' Hash values are
            // compared against.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        private static string Write(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            // Creates the parent folders, so a name like "a/photo.jpg" builds a nested tree in one
            // call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private static AutoCheckSettings SettingsFor(bool junk, params string[] folders)
        {
            return new AutoCheckSettings { Enabled = true, CheckJunk = junk, DuplicateFolders = folders.ToList() };
        }

        [Fact]
        public void Run_FindsCopiesAndCountsWhatItPassedBy()
        {
            string tree = Scratch.NewFolder();
            string photo = Write(tree, "a/photo.jpg", "same content");
            string copy = Write(tree, "b/photo copy.jpg", "same content");
            Write(tree, "b/other.txt", "same CONTENT");
            Write(tree, "b/empty.bin", "");
            Write(tree, "locked/inside.txt", "same content");
            // The folder link and the file link are both expected as Link skips. chmod 000 hides
            // locked/inside.txt, a third copy of the same content.
            Shell("ln -s a '" + tree + "/link' && ln -s photo.jpg '" + tree + "/a/shortcut.jpg' && chmod 000 '" + tree + "/locked'");
            // This path is never created, so it must be reported as Missing instead of failing the
            // run.
            string missing = Path.Combine(Path.GetTempPath(), "pcm-missing-" + Guid.NewGuid().ToString("N"));
            var progress = new Lines();

            AutoCheckFindings f = null;
            // Runs with the capabilities dropped because root would otherwise read
            // locked/inside.txt, giving three duplicates and no NoAccess skip.
            WithoutPermissionOverride(() => f = AutoCheckRunner.Run(SettingsFor(true, tree, missing), progress, CancellationToken.None));

            // The status is Partial because three places went unchecked: locked (NoAccess), the
            // missing path (Missing) and Temp (Protected).
            Assert.Equal(AutoCheckStatus.Partial, f.Status);
            Assert.Equal(new[] { photo, copy }, f.Duplicates.Select(d => d.Path).OrderBy(p => p, StringComparer.Ordinal).ToArray());
            Assert.All(f.Duplicates, d => Assert.Equal(Sha("same content"), d.Hash));
            // Four files are read: photo.jpg, photo copy.jpg, other.txt and empty.bin. The two
            // links and the locked file are not counted.
            Assert.Equal(4, f.FilesChecked);
            Assert.Equal(2, f.SkipCounts[SkipReasons.Link]);
            Assert.Equal(1, f.SkipCounts[SkipReasons.NoAccess]);
            Assert.Contains(f.SkippedFolders, g => g.Reason == SkipReasons.NoAccess && g.Path == Path.Combine(tree, "locked"));
            Assert.Contains(f.NotChecked, g => g.Reason == SkipReasons.Missing && g.Path == missing);
            // The Safe cleanup rules call every "/…" folder protected, so Temp is never counted here.
            string temp = Path.GetTempPath().TrimEnd('/');
            Assert.Equal(temp, f.JunkChecked);
            Assert.Contains(f.NotChecked, g => g.Reason == SkipReasons.Protected && g.Path == temp);
            Assert.Empty(f.Junk);
            // photo.jpg, photo copy.jpg and other.txt are all 12 bytes, so those three are hashed.
            // other.txt differs only in case, so its hash matches neither copy.
            Assert.Contains(progress.Said, s => s.StartsWith("Comparing 3 files of equal size", StringComparison.Ordinal));
            // 12 B is the one extra 12-byte copy, and the 3 matches the three unchecked places
            // asserted above.
            Assert.Equal("Found 1 extra duplicate copy (12 B) in 1 group. Partial check: 3 locations or files could not be checked. Nothing has been removed.",
                AutoCheckRules.Summary(f));
        }

        [Fact]
        public void Verify_KeepsOnlyUnchangedCopiesOfSavedFindings()
        {
            WithDataHome(data =>
            {
                string tree = Scratch.NewFolder();
                string[] three = { Write(tree, "1.txt", "group one"), Write(tree, "2.txt", "group one"), Write(tree, "3.txt", "group one") };
                string[] two = { Write(tree, "x/a.dat", "group two, longer"), Write(tree, "x/b.dat", "group two, longer") };
                AutoCheckStore.SaveFindings(AutoCheckRunner.Run(SettingsFor(false, tree), null, CancellationToken.None));
                // The new text has the same 9-byte length but different content, so only the hash
                // can show that the file changed.
                File.WriteAllText(three[1], "group 1ne");
                // Deleting a.dat leaves b.dat alone in its group. The expected result shows b.dat
                // is then not returned, although it is unchanged.
                File.Delete(two[0]);

                AutoCheckFindings saved = AutoCheckStore.LoadFindings();
                List<DuplicateFile> verified = AutoCheckRunner.Verify(saved, CancellationToken.None);

                Assert.Equal(new[] { three[0], three[2] }, verified.Select(v => v.Path).ToArray());
                Assert.All(verified, v => Assert.Equal(9, v.Length));
                // Verify leaves the loaded findings as they were, still holding all five entries.
                Assert.Equal(5, saved.Duplicates.Count);
            });
        }

        [Fact]
        public void SaveSchedule_CreatesTheTaskAndTurningItOffDeletesIt()
        {
            string state = Scratch.NewFolder();
            string old = Environment.GetEnvironmentVariable("PC_MAINTENANCE_STUB_STATE");
            Environment.SetEnvironmentVariable("PC_MAINTENANCE_STUB_STATE", state);
            try
            {
                string tasks = Path.Combine(state, "schtasks");
                Func<string> only = () => File.ReadAllText(Directory.GetFiles(tasks).Single());
                var settings = new AutoCheckSettings { Enabled = true, Day = "TUE", Hour = 7, Minute = 5 };

                AutoCheckScheduler.Outcome on = AutoCheckScheduler.Apply(settings, "/opt/My App/PcMaintenance.exe");
                Assert.True(on.Ok, on.Output);
                // tr is quoted because the path holds a space. Weekly on TUE at 7:05 gives
                // sc=WEEKLY, day=TUE, st=07:05 and an empty mo.
                Assert.Equal("name=" + AutoCheckRules.TaskName + "\ntr=\"/opt/My App/PcMaintenance.exe\" --auto-check\nsc=WEEKLY\nmo=\nday=TUE\nst=07:05\n", only());

                settings.Enabled = false;
                Assert.True(AutoCheckScheduler.Apply(settings, "/opt/My App/PcMaintenance.exe").Ok);
                Assert.Empty(Directory.GetFiles(tasks));
                // Disabling a task that is already gone still reports Ok with empty output, so
                // saving disabled settings twice is harmless.
                AutoCheckScheduler.Outcome again = AutoCheckScheduler.Apply(settings, "/opt/My App/PcMaintenance.exe");
                Assert.True(again.Ok);
                Assert.Equal("", again.Output);
            }
            finally { Environment.SetEnvironmentVariable("PC_MAINTENANCE_STUB_STATE", old); }
        }

        [Fact]
        public void ScheduledRun_WithoutDisplay_WritesFindingsAndHistory()
        {
            string data = Scratch.NewFolder();
            string tree = Scratch.NewFolder();
            Write(tree, "a.txt", "copy");
            Write(tree, "sub/a.txt", "copy");
            // Written as the ini file the program reads, with CRLF line ends. The junk check is
            // off, so only the tree is checked and the status can be Complete.
            Write(Path.Combine(data, "PcMaintenance"), "autocheck.ini", "Enabled=true\r\nDuplicateFolders=" + tree + "\r\nCheckJunk=false\r\n");
            string exe = Path.Combine(Path.GetDirectoryName(typeof(AutoCheckRunner).Assembly.Location), "PcMaintenance.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" --auto-check") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            start.EnvironmentVariables["XDG_DATA_HOME"] = data;
            // Removing DISPLAY makes the run headless, so it must finish without a window.
            start.EnvironmentVariables.Remove("DISPLAY");
            string output;
            int exit;
            using (var p = Process.Start(start))
            {
                output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                exit = p.ExitCode;
            }

            // Both output streams are kept so a non-zero exit shows what the program printed.
            Assert.True(exit == 0, output);
            string findingsText = File.ReadAllText(Path.Combine(data, "PcMaintenance", "autocheck-findings.txt"));
            AutoCheckFindings f = AutoCheckRules.Parse(findingsText);
            Assert.Equal(AutoCheckStatus.Complete, f.Status);
            // Two 4-byte copies of "copy" make one group with one extra copy, matching the 4 B in
            // the history line.
            Assert.Equal(1, f.ExtraCopies);
            string history = File.ReadAllText(MaintenanceHistory.DefaultPath(data));
            Assert.Contains("Auto check (scheduled): Found 1 extra duplicate copy (4 B) in 1 group. Nothing has been removed.", history);
        }

        [Fact]
        public void AutoHeal_BoostsRamOnlyAtTheThreshold()
        {
            WithDataHome(data =>
            {
                // The threshold is 70 and the disk step is off, so only the RAM watchdog can act.
                Write(Path.Combine(data, "PcMaintenance"), "settings.ini", "AutoHealRamThresholdPercent=70\r\nAutoHealDiskEnabled=false\r\n");
                // 69.9 is below the threshold, so the run exits with 0 and logs no watchdog line.
                Assert.Equal(0, AutoCheckBackground.RunAutoHeal(() => 69.9));
                Assert.DoesNotContain("RAM Watchdog", HistoryText(data));

                // 70 equals the threshold and logs a boost, so reaching the threshold is enough.
                Assert.Equal(0, AutoCheckBackground.RunAutoHeal(() => 70));
                Assert.Contains(" OK Auto-Heal RAM Watchdog", HistoryText(data));
            });
        }

        [Fact]
        public void Run_AndVerify_ThrowWhenCanceled()
        {
            string tree = Scratch.NewFolder();
            Write(tree, "a", "x");
            var findings = new AutoCheckFindings();
            // Hand-made findings let Verify be tested apart from Run's output.
            findings.Duplicates.Add(new AutoCheckFinding { Group = 1, Bytes = 1, Hash = Sha("x"), Path = Path.Combine(tree, "a") });
            using (var cancel = new CancellationTokenSource())
            {
                // Because the token is canceled before either call, both methods must check it
                // before doing any work.
                cancel.Cancel();
                Assert.ThrowsAny<OperationCanceledException>(() => AutoCheckRunner.Run(SettingsFor(false, tree), null, cancel.Token));
                Assert.ThrowsAny<OperationCanceledException>(() => AutoCheckRunner.Verify(findings, cancel.Token));
            }
        }

        [Theory]
        [InlineData("scratch", true)]
        [InlineData("/", true)]
        [InlineData("", false)]
        [InlineData("relative/folder", false)]
        [InlineData("missing", false)]
        [InlineData("link", false)]
        [InlineData("unreadable", false)]
        [InlineData("appdata", false)]
        public void IsScannable_RefusesWhatCannotOrMustNotBeChecked(string which, bool expected)
        {
            WithDataHome(data =>
            {
                string scratch = Scratch.NewFolder();
                Directory.CreateDirectory(Path.Combine(scratch, "locked"));
                Directory.CreateDirectory(Path.Combine(data, "PcMaintenance"));
                // link points at locked, so the link case is a folder symlink, and chmod 000 on
                // locked serves the unreadable case.
                Shell("ln -s locked '" + scratch + "/link' && chmod 000 '" + scratch + "/locked'");
                string path = which == "scratch" ? scratch : which == "missing" ? Path.Combine(scratch, "gone")
                    : which == "link" ? Path.Combine(scratch, "link") : which == "unreadable" ? Path.Combine(scratch, "locked")
                    : which == "appdata" ? Path.Combine(data, "PcMaintenance") : which;
                bool scannable = false;
                // Without the drop, root could open locked and the unreadable case would come out
                // true.
                WithoutPermissionOverride(() => scannable = AutoCheckRunner.IsScannable(path));
                Assert.Equal(expected, scannable);
            });
        }

        [Theory]
        [InlineData(@"C:\Windows\Temp", true)]
        [InlineData(@"C:\Program Files (x86)\App", true)]
        [InlineData(@"C:\ProgramData", true)]
        [InlineData(@"C:\Users", false)]
        [InlineData(@"C:\Users\me\Pictures", false)]
        [InlineData(@"D:\", false)]
        [InlineData(@"D:\Windows backup", false)]
        [InlineData("/home/me/Photos", false)]
        public void ProtectedLocations_AreWindowsManagedFoldersNotDrives(string path, bool expected)
        {
            // System, program and ProgramData folders are protected. User folders, drive roots, a
            // name that only starts with Windows and a Unix path are not.
            Assert.Equal(expected, AutoCheckRunner.IsProtectedLocation(path));
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData("", true)]
        [InlineData("NOT A FINDINGS FILE\r\nstatus=Complete\r\n", true)]
        [InlineData("{header}\r\nscanned=2026-01-01T00:00:00.0000000Z\r\nstatus=Complete\r\ndup\t1\tx\th\t/a\r\n", true)]
        [InlineData("{header}\r\nscanned=2026-01-01T00:00:00.0000000Z\r\nstatus=Partial\r\n", false)]
        [InlineData("folder", true)]
        public void LoadFindings_ReadsMissingOrDamagedFilesAsNoCheckYet(string content, bool none)
        {
            WithDataHome(data =>
            {
                string path = Path.Combine(data, "PcMaintenance", "autocheck-findings.txt");
                // The format's own first line, as AutoCheckRules writes it.
                string header = AutoCheckRules.Serialize(new AutoCheckFindings()).Split('\r', '\n')[0];
                // A folder at the file's path makes reading fail, which must also load as no
                // findings.
                if (content == "folder") Directory.CreateDirectory(path);
                else if (content != null) Write(Path.GetDirectoryName(path), Path.GetFileName(path), content.Replace("{header}", header));
                // Null means no check yet. A missing file, an empty file, a wrong header, a folder
                // and the Complete file with its dup line all give null. The header with status
                // Partial and no entries loads.
                Assert.Equal(none, AutoCheckStore.LoadFindings() == null);
            });
        }

        [Fact]
        public void LoadSettings_FallsBackToDefaultsAndSaveRoundTrips()
        {
            WithDataHome(data =>
            {
                string path = Path.Combine(data, "PcMaintenance", "autocheck.ini");
                // A folder where the ini belongs makes reading fail, so the defaults come back:
                // disabled, with the personal folders.
                Directory.CreateDirectory(path);
                AutoCheckSettings fallback = AutoCheckStore.LoadSettings();
                Assert.False(fallback.Enabled);
                Assert.Equal(AutoCheckStore.PersonalFolders(), fallback.DuplicateFolders);
                Directory.Delete(path);

                AutoCheckStore.SaveSettings(new AutoCheckSettings { Enabled = true, Frequency = "Daily", Hour = 23, DuplicateFolders = { "/srv/photos" } });
                // The second save must replace the first, so Hour reads back as 22.
                AutoCheckStore.SaveSettings(new AutoCheckSettings { Enabled = true, Frequency = "Daily", Hour = 22, DuplicateFolders = { "/srv/photos" } });
                AutoCheckSettings saved = AutoCheckStore.LoadSettings();
                Assert.Equal(new object[] { true, "Daily", 22, "/srv/photos" }, new object[] { saved.Enabled, saved.Frequency, saved.Hour, saved.DuplicateFolders.Single() });
                // Saving must leave no .tmp file beside the settings.
                Assert.False(File.Exists(path + ".tmp"));
            });
        }
    }
}
