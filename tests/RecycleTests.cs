/*
 * Safe cleanup's "Move to Recycle Bin": CleanupScanner.Recycle, run on an STA thread as
 * SafeCleanupWindow runs it, sends approved files through WindowsRecycle.Send to the shell's
 * FileOperation object. Under Mono that object is the stand-in in stubs/recycle.c (libole32.so and
 * libshell32.so on LD_LIBRARY_PATH), which moves them into $XDG_DATA_HOME/Trash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PcMaintenance.Tests
{
    public class RecycleTests
    {
        /// <summary>
        /// Runs Recycle on a fresh thread and blocks until it ends. Any exception the worker
        /// catches is rethrown here, so a failure inside Recycle fails the test instead of dying
        /// with the worker thread. IntPtr.Zero is passed as Recycle's second argument.
        /// </summary>
        private static CleanupOutcome RecycleOnSta(List<CleanupCandidate> approved)
        {
            CleanupOutcome outcome = null; Exception error = null;
            var worker = new Thread(() => { try { outcome = CleanupScanner.Recycle(approved, IntPtr.Zero); } catch (Exception ex) { error = ex; } });
            // The apartment state has to be set before Start, because a thread that is already
            // running cannot change its apartment.
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start(); worker.Join();
            if (error != null) throw error;
            return outcome;
        }

        /// <summary>
        /// Points XDG_DATA_HOME at a new folder, so the Trash is created there, and gives the test
        /// a separate root for its files along with that Trash path. The finally block puts back
        /// the earlier value, and null removes the variable if it was unset. It also deletes both
        /// folders, even when an assertion fails.
        /// </summary>
        private static void WithTrash(Action<string, string> test)
        {
            string data = Scratch.NewFolder(), root = Scratch.NewFolder();
            string saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try { test(root, Path.Combine(data, "Trash")); }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved); Directory.Delete(data, true); Directory.Delete(root, true); }
        }

        [Fact]
        public void Recycle_MovesApprovedFilesToTrashAndKeepsOneChangedSinceTheScan()
        {
            WithTrash((root, trash) =>
            {
                Directory.CreateDirectory(Path.Combine(root, "sub"));
                File.WriteAllText(Path.Combine(root, "old log.txt"), "aaaa");
                File.WriteAllText(Path.Combine(root, "sub", "cache.bin"), "bbbbbbbb");
                File.WriteAllText(Path.Combine(root, "changed.txt"), "cc");
                // Sorting by ordinal path fixes the order Recycle gets and the order of Moved and
                // Kept: "changed.txt" < "old log.txt" < "sub/cache.bin", since 'c' < 'o' < 's'.
                var approved = CleanupScanner.Scan(root, CancellationToken.None, 100).Candidates.OrderBy(c => c.Path, StringComparer.Ordinal).ToList();
                // Appending after the scan takes the file from 2 to 6 bytes, so it no longer
                // matches what was approved, and the test expects Recycle to keep it.
                File.AppendAllText(Path.Combine(root, "changed.txt"), "more");

                CleanupOutcome outcome = RecycleOnSta(approved);

                Assert.Equal(new[] { Path.Combine(root, "changed.txt") }, outcome.Kept);
                Assert.Equal(new[] { Path.Combine(root, "old log.txt"), Path.Combine(root, "sub", "cache.bin") }, outcome.Moved);
                // 12 is the 4 bytes of "aaaa" plus the 8 of "bbbbbbbb". The kept file's bytes are
                // not counted.
                Assert.Equal(12, outcome.MovedBytes);
                Assert.True(File.Exists(Path.Combine(root, "changed.txt")));
                Assert.False(File.Exists(Path.Combine(root, "old log.txt")));
                // The moved file lands in files/ under its bare name, without the sub folder.
                Assert.Equal("bbbbbbbb", File.ReadAllText(Path.Combine(trash, "files", "cache.bin")));
                string info = File.ReadAllText(Path.Combine(trash, "info", "old log.txt.trashinfo"));
                // The space in the path is written as %20, and the deletion date has seconds and
                // no zone. The pattern is anchored at both ends, so no other lines may appear.
                Assert.Matches("^\\[Trash Info]\nPath=" + Regex.Escape(root) + "/old%20log\\.txt\nDeletionDate=\\d{4}-\\d\\d-\\d\\dT\\d\\d:\\d\\d:\\d\\d\n$", info);
                // One .trashinfo per moved file and none for the kept file, so exactly two.
                Assert.Equal(2, Directory.GetFiles(Path.Combine(trash, "info")).Length);
            });
        }

        [Fact]
        public void Recycle_FirstShellFailureKeepsThatFileAndEveryLaterOneUntouched()
        {
            WithTrash((root, trash) =>
            {
                // With a 250-character name, the Trash has no room for its "<name>.trashinfo", so
                // the shell's move of that file fails; the later file would move on its own.
                string longName = Path.Combine(root, new string('a', 250)), later = Path.Combine(root, "b.txt");
                File.WriteAllText(longName, "a");
                File.WriteAllText(later, "b");
                // The ordinal sort puts the 250-'a' name before "b.txt", so the failing file is
                // handed over first.
                var approved = CleanupScanner.Scan(root, CancellationToken.None, 100).Candidates.OrderBy(c => c.Path, StringComparer.Ordinal).ToList();

                CleanupOutcome outcome = RecycleOnSta(approved);

                // Nothing is moved, even though b.txt could move on its own: once one move fails,
                // every later file must stay Kept, in the order given.
                Assert.Empty(outcome.Moved);
                Assert.Equal(new[] { longName, later }, outcome.Kept);
                Assert.True(File.Exists(longName) && File.Exists(later));
                // The files folder has to exist and be empty, so the failed call left nothing
                // partly moved.
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(trash, "files")));
            });
        }
    }
}
