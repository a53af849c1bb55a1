/*
 * The duplicate finder as DuplicateWindow drives it: DupeGuruEngine.Scan in each mode over scratch
 * folders, the folder states, the ignore list, reference swap, rclone sources (a local remote in a
 * config file written here), safe delete, hardlink refusals and the scan's rules.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace PcMaintenance.Tests
{
    /// <summary>
    /// Tests that touch the ignore list or the rclone config swap process-wide environment
    /// variables. xUnit runs the tests of one class one after another, so these swaps do not race
    /// each other inside this class.
    /// </summary>
    public class DuplicateTests
    {
        /// <summary>
        /// Calls the callback directly on the reporting thread. Progress&lt;T&gt; would instead
        /// post to a synchronization context or the thread pool. The cancellation test needs this,
        /// because its Cancel must land before the scan takes its next step.
        /// </summary>
        sealed class SyncProgress : IProgress<string>
        {
            /// <summary>
            /// Runs for every Report call, in the order the scan reports.
            /// </summary>
            readonly Action<string> onReport;
            internal SyncProgress(Action<string> onReport) { this.onReport = onReport; }
            public void Report(string value) { onReport(value); }
        }

        // Every test gets its own LocalApplicationData, so the ignore list starts empty.
        static void WithData(Action body)
        {
            // Keeps the previous value so nested or later tests see the environment as it was,
            // even when that value is null.
            string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // A fresh folder for every call, so no ignore file survives from an earlier test.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Scratch.NewFolder());
            // The finally block restores the variable even when an assertion inside body throws.
            try { body(); }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); }
        }

        /// <summary>
        /// Drops the sub-second part of the current UTC time, e.g. 12:00:05.734 becomes 12:00:05.
        /// File times then hold whole seconds and the ages set through Write differ by exact days,
        /// which keeps delta texts like "-2d 0h" stable.
        /// </summary>
        static readonly DateTime Now = new DateTime(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, DateTimeKind.Utc);

        /// <summary>
        /// Creates a text file with its parent folders and backdates its write time by ageDays
        /// whole days from Now. It returns the full path, which the hardlink test uses directly.
        /// </summary>
        static string Write(string root, string relative, string text, int ageDays = 0)
        {
            string path = Path.Combine(root, relative);
            // Relative names such as "sub/b.txt" need their folder created first, and
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            // Age 0 stamps the file with Now itself, so files written in the same test at age 0
            // have equal times.
            File.SetLastWriteTimeUtc(path, Now.AddDays(-ageDays));
            return path;
        }

        /// <summary>
        /// Turns (path, state) pairs into scan entries, using the path as the label too. It returns
        /// a List so the rclone test can append a cloud entry.
        /// </summary>
        static List<ScanFolderEntry> Sources(params (string path, FolderProtectionState state)[] entries)
        {
            return entries.Select(e => new ScanFolderEntry { Path = e.path, Label = e.path, State = e.state }).ToList();
        }

        /// <summary>
        /// Scans one Normal folder with no progress reporting and a token that never cancels. The
        /// default hardness is 85 and mixing file kinds is allowed.
        /// </summary>
        static DupeScanResult Scan(string root, DupeScanMode mode, int hardness = 85, bool mixKind = true)
        {
            return DupeGuruEngine.Scan(Sources((root, FolderProtectionState.Normal)), mode, hardness, mixKind, null, CancellationToken.None);
        }

        /// <summary>
        /// Sorts with ordinal comparison, so upper case sorts before lower case and a space (32)
        /// sorts before a dot (46). For example, "Holiday Photo - Copy.txt" comes before "Holiday
        /// Photo.txt".
        /// </summary>
        static string[] Names(DupeScanResult result, int group)
        {
            return result.Items.Where(i => i.GroupId == group).Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void ContentsModeGroupsIdenticalFilesByMd5AndLeavesUniqueOut()
        {
            WithData(() =>
            {
                string root = Scratch.NewFolder();
                Write(root, "a.txt", "same words", 2);
                Write(root, "sub/b.txt", "same words", 0);
                Write(root, "c.txt", "other word");   // same size, other bytes
                Write(root, "d.txt", "unique");
                // Hardness 100 asks for exact matches only.
                var result = Scan(root, DupeScanMode.StandardContents, 100);
                Assert.Equal(1, result.GroupCount);
                Assert.Equal(new[] { "a.txt", "b.txt" }, Names(result, 1));
                // The newer copy is the reference and heads the group; the other row is the duplicate.
                Assert.True(result.Items[0].IsReference && result.Items[0].Name == "b.txt");
                Assert.Equal("Reference", result.Items[0].SizeDelta);
                Assert.False(result.Items[1].IsReference);
                // The duplicate has the same size as the reference, so its size delta is zero.
                Assert.Equal("0 B", result.Items[1].SizeDelta);
                // a.txt was written 2 days older than the reference b.txt, so its time delta
                // starts negative.
                Assert.StartsWith("-2d", result.Items[1].TimeDelta);
                string md5;
                using (var hasher = System.Security.Cryptography.MD5.Create())
                    md5 = BitConverter.ToString(hasher.ComputeHash(Encoding.UTF8.GetBytes("same words"))).Replace("-", "").ToLowerInvariant();
                Assert.All(result.Items, i => Assert.Equal(md5, i.Hash));
                // All four files are read, even though only two end up in a group.
                Assert.Equal(4, result.FilesScanned);
                Assert.Equal(".txt", result.Items[1].Extension);
                // One duplicate of the 10-byte text "same words" gives 10 B reclaimable.
                Assert.Equal("1 groups · 1 duplicates · 10 B reclaimable", result.Summary);
            });
        }

        [Fact]
        public void FilenameModeGroupsCopiesByFuzzyName()
        {
            WithData(() =>
            {
                string root = Scratch.NewFolder();
                // The sizes of 1, 2 and 3 bytes all differ, so only the names can bring these
                // files together.
                Write(root, "Holiday Photo.txt", "1");
                Write(root, "x/holiday_photo (2).txt", "22");
                Write(root, "y/Holiday Photo - Copy.txt", "333");
                Write(root, "budget.txt", "4444");
                var result = Scan(root, DupeScanMode.StandardFilename);
                Assert.Equal(1, result.GroupCount);
                Assert.Equal(new[] { "Holiday Photo - Copy.txt", "Holiday Photo.txt", "holiday_photo (2).txt" }, Names(result, 1));
                // Differences in case, underscores, " (2)" and " - Copy" are expected to leave a
                // full 100 percent name match.
                Assert.All(result.Items, i => Assert.Equal(100, i.MatchPercent));
            });
        }

        [Fact]
        public void FoldersModeReportsTopmostIdenticalFolders()
        {
            WithData(() =>
            {
                string root = Scratch.NewFolder();
                foreach (var name in new[] { "A", "B" })
                {
                    // A and B get identical trees: one file at the top and one in a deep
                    // subfolder.
                    Write(root, name + "/x.txt", "x contents");
                    Write(root, name + "/deep/z.txt", "z contents");
                }
                Write(root, "C/x.txt", "x contents");
                // C differs only by case inside deep/z.txt, which keeps C out of the group even
                // though its x.txt matches.
                Write(root, "C/deep/z.txt", "z CONTENTS");
                var result = Scan(root, DupeScanMode.StandardFolders, 100);
                Assert.Equal(1, result.GroupCount);
                // Only the two top folders are reported; the matching A/deep and B/deep subfolders
                // are not listed as a group of their own.
                Assert.Equal(new[] { "A", "B" }, Names(result, 1));
                // Each folder holds 2 files of 10 bytes each, so its size is 20. Folders have no
                // extension.
                Assert.All(result.Items, i => { Assert.True(i.IsFolder); Assert.Equal("2 files", i.ExtraInfo); Assert.Equal(20, i.Size); Assert.Equal("", i.Extension); });
            });
        }

        [Fact]
        public void FoldersModeNeverOffersAFolderHoldingAReferenceSource()
        {
            WithData(() =>
            {
                string root = Scratch.NewFolder();
                foreach (var name in new[] { "A", "B" }) Write(root, name + "/masters/x.txt", "x contents");
                // A/masters is a Reference source, so folder A contains a reference and must not
                // be offered for removal.
                var result = DupeGuruEngine.Scan(Sources((root, FolderProtectionState.Normal), (Path.Combine(root, "A", "masters"), FolderProtectionState.Reference)),
                    DupeScanMode.StandardFolders, 100, true, null, CancellationToken.None);
                Assert.DoesNotContain(result.Items, i => i.Path == Path.Combine(root, "A"));
                // Apart from locked reference rows, the only folder left to offer is B's masters.
                Assert.All(result.Items.Where(i => !i.IsLockedReference), i => Assert.Equal(Path.Combine(root, "B", "masters"), i.Path));
            });
        }

        /// <summary>
        /// Draws equal-width vertical gray bands, one per value, and saves the picture as PNG.
        /// </summary>
        static void Picture(string path, int width, int height, int[] bands)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var g = Graphics.FromImage(bitmap))
            {
                for (int i = 0; i < bands.Length; i++)
                    using (var brush = new SolidBrush(Color.FromArgb(bands[i], bands[i], bands[i])))
                        g.FillRectangle(brush, i * width / bands.Length, 0, width / bands.Length + 1, height);
                bitmap.Save(path, ImageFormat.Png);
            }
        }

        [Fact]
        public void PictureModeMatchesAResizedCopyByDifferenceHash()
        {
            WithData(() =>
            {
                string root = Scratch.NewFolder();
                var bands = new[] { 200, 50, 180, 30, 220, 90, 10, 160, 120 };
                Picture(Path.Combine(root, "photo.png"), 90, 48, bands);
                Directory.CreateDirectory(Path.Combine(root, "small"));
                // Half the size of photo.png with the same bands, so its difference hash should
                // match.
                Picture(Path.Combine(root, "small", "thumb.png"), 45, 24, bands);
                // The reversed bands give the same size and colors but a different left-to-right
                // pattern.
                Picture(Path.Combine(root, "other.png"), 90, 48, bands.Reverse().ToArray());
                // A .png name over text bytes cannot be decoded; the test expects it to be counted
                // as skipped rather than failing the scan.
                File.WriteAllText(Path.Combine(root, "broken.png"), "not a picture");
                var result = Scan(root, DupeScanMode.PictureFuzzy);
                Assert.Equal(1, result.GroupCount);
                Assert.Equal(new[] { "photo.png", "thumb.png" }, Names(result, 1));
                Assert.Equal("90×48", result.Items.Single(i => i.Name == "photo.png").ExtraInfo);
                Assert.NotEqual(0UL, result.Items[0].PerceptualHash);
                // The thumbnail's match must reach the default hardness of 85.
                Assert.True(result.Items[1].MatchPercent >= 85);
                Assert.Equal(1, result.SkippedCount);
            });
        }

        /// <summary>
        /// Builds an ID3v2 tag holding an artist frame and a title frame. Each frame has a 4-byte
        /// ID, a 4-byte size and 2 flag bytes, followed by a body of one leading byte plus the
        /// UTF-8 text.
        /// </summary>
        static byte[] Id3v2(string artist, string title)
        {
            var frames = new List<byte>();
            foreach (var (id, text) in new[] { ("TPE1", artist), ("TIT2", title) })
            {
                var body = new byte[] { 3 }.Concat(Encoding.UTF8.GetBytes(text)).ToArray();
                frames.AddRange(Encoding.ASCII.GetBytes(id));
                // The size is written into the two low bytes only, so bodies are assumed to stay
                // below 65536 bytes.
                frames.AddRange(new byte[] { 0, 0, (byte)(body.Length >> 8), (byte)body.Length, 0, 0 });
                frames.AddRange(body);
            }
            frames.AddRange(new byte[16]);   // padding
            int n = frames.Count;
            // The tag size is stored in the ID3v2 syncsafe form of 7 bits per byte. For example,
            // 50 bytes of frames encode as 0,0,0,50, and 200 bytes encode as 0,0,1,72.
            return new byte[] { (byte)'I', (byte)'D', (byte)'3', 3, 0, 0, (byte)(n >> 21 & 0x7F), (byte)(n >> 14 & 0x7F), (byte)(n >> 7 & 0x7F), (byte)(n & 0x7F) }
                .Concat(frames).ToArray();
        }

        /// <summary>
        /// Builds a 128-byte ID3v1 trailer: "TAG", then the title at offset 3 and the artist at
        /// offset 33. Each field holds 30 bytes, so longer strings would run into the next field.
        /// </summary>
        static byte[] Id3v1(string artist, string title)
        {
            var tag = new byte[128];
            Encoding.ASCII.GetBytes("TAG").CopyTo(tag, 0);
            Encoding.ASCII.GetBytes(title).CopyTo(tag, 3);
            Encoding.ASCII.GetBytes(artist).CopyTo(tag, 33);
            return tag;
        }

        [Fact]
        public void MusicModeMatchesSongsByTagsElseByName()
        {
            WithData(() =>
            {
                string root = Scratch.NewFolder();
                // The byte cast wraps, so the 300 bytes run 0 to 255 and then 0 to 43.
                var audio = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
                File.WriteAllBytes(Path.Combine(root, "track01.mp3"), Id3v2("The Band", "Song One").Concat(audio).ToArray());
                // The audio is reversed and the tag sits at the end in ID3v1 form, so only the
                // artist and title tie this file to track01.
                File.WriteAllBytes(Path.Combine(root, "ripped.mp3"), audio.Reverse().Concat(Id3v1("The Band", "Song One")).ToArray());
                // Same artist but a different title, so this file stays alone.
                File.WriteAllBytes(Path.Combine(root, "track02.mp3"), Id3v2("The Band", "Another Tune").Concat(audio).ToArray());
                // Without tags, these two files pair by name alone, even though their sizes are
                // 300 and 10 bytes.
                File.WriteAllBytes(Path.Combine(root, "Untagged Song.mp3"), audio);
                File.WriteAllBytes(Path.Combine(root, "untagged song (2).mp3"), audio.Take(10).ToArray());
                var result = Scan(root, DupeScanMode.MusicAudio);
                Assert.Equal(2, result.GroupCount);
                var groups = result.Items.GroupBy(i => i.GroupId).Select(g => string.Join("+", g.Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal))).OrderBy(s => s, StringComparer.Ordinal).ToArray();
                Assert.Equal(new[] { "Untagged Song.mp3+untagged song (2).mp3", "ripped.mp3+track01.mp3" }, groups);
                // Artist and title are joined with an en dash.
                Assert.Equal("The Band – Song One", result.Items.Single(i => i.Name == "ripped.mp3").ExtraInfo);
            });
        }

        [Fact]
        public void ReferenceFolderRowsAreLockedAndExcludedFoldersAreNotRead()
        {
            WithData(() =>
            {
                string root = Scratch.NewFolder();
                // skip lies inside inbox, so an Excluded state has to override the Normal state
                // inherited from root.
                string master = Path.Combine(root, "master"), inbox = Path.Combine(root, "inbox"), skip = Path.Combine(inbox, "skip");
                Write(master, "one.txt", "the master copy");
                Write(master, "two.txt", "the master copy");
                Write(inbox, "three.txt", "the master copy", 5);
                Write(skip, "four.txt", "the master copy");
                // five.txt's twin six.txt is in inbox; with skip unread, six.txt is left with no
                // partner.
                Write(skip, "five.txt", "another pair..");
                Write(inbox, "six.txt", "another pair..");
                var sources = Sources((root, FolderProtectionState.Normal), (master, FolderProtectionState.Reference), (skip, FolderProtectionState.Excluded));
                var result = DupeGuruEngine.Scan(sources, DupeScanMode.StandardContents, 100, true, null, CancellationToken.None);
                // The three copies outside skip form the group; four.txt is never read.
                Assert.Equal(new[] { "one.txt", "three.txt", "two.txt" }, Names(result, 1));
                Assert.Equal(1, result.GroupCount);
                Assert.All(result.Items.Where(i => i.Folder == master), i => Assert.True(i.IsLockedReference && i.IsReference));
                var copy = result.Items.Single(i => i.Name == "three.txt");
                Assert.False(copy.IsReference || copy.IsLockedReference);
                // Locked master rows do not count as duplicates, which leaves only three.txt.
                Assert.Equal(1, result.DuplicateCount);
                // The four files read are one, two, three and six; both files under skip are
                // excluded.
                Assert.Equal(4, result.FilesScanned);
                // A locked reference heads the group.
                Assert.Contains(result.Items[0], result.Items.Where(i => i.IsLockedReference));
            });
        }

        [Fact]
        public void IgnoredPairStaysOutOfTheNextScanUntilTheListIsCleared()
        {
            WithData(() =>
            {
                string root = Scratch.NewFolder();
                Write(root, "a.txt", "copy", 1);
                Write(root, "b.txt", "copy");
                var first = Scan(root, DupeScanMode.StandardContents, 100);
                // The ignore list is expected to be written to disk at once, under the data folder
                // that WithData points at.
                DupeGuruEngine.AddIgnoredPair(first.Items[0].Path, first.Items[1].Path);
                Assert.True(File.Exists(Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "PcMaintenance", "duplicate-ignore.txt")));
                // The only pair is ignored, so the scan finds no group at all.
                Assert.Empty(Scan(root, DupeScanMode.StandardContents, 100).Items);
                DupeGuruEngine.ClearIgnoreList();
                Assert.Equal(2, Scan(root, DupeScanMode.StandardContents, 100).Items.Count);
            });
        }

        [Fact]
        public void SwapReferenceMovesTheNewReferenceToTheHeadOfItsGroup()
        {
            WithData(() =>
            {
                string root = Scratch.NewFolder();
                Write(root, "new.txt", "copy");
                Write(root, "mid.txt", "copy", 1);
                Write(root, "old.txt", "copy", 3);
                Write(root, "other1.txt", "second");
                Write(root, "other2.txt", "second", 1);
                // A copy is taken so SwapReference can reorder and update the rows in place.
                var items = Scan(root, DupeScanMode.StandardContents, 100).Items.ToList();
                var target = items.Single(i => i.Name == "old.txt");
                DupeGuruEngine.SwapReference(items, target);
                var group = items.Where(i => i.GroupId == target.GroupId).ToList();
                Assert.Same(target, group[0]);
                Assert.Same(target, items.First(i => i.GroupId == target.GroupId && i.IsReference));
                Assert.Single(group, i => i.IsReference);
                // Deltas are recomputed against old.txt, which is 3 days old. new.txt (0 days)
                // shows +3d and mid.txt (1 day) shows +2d, and the rows follow in that order.
                Assert.Equal(new[] { "Reference", "+3d 0h", "+2d 0h" }, group.Select(i => i.TimeDelta).ToArray());
                // The other group keeps its rows; nothing is added or dropped.
                Assert.Equal(5, items.Count);
            });
        }

        [Fact]
        public void RcloneLocalRemoteIsDetectedAndItsFilesGroupWithLocalTwinsByHash()
        {
            // RCLONE_CONFIG tells rclone which config file to read; the old value is put back in
            // the finally block.
            string oldConfig = Environment.GetEnvironmentVariable("RCLONE_CONFIG");
            string scratch = Scratch.NewFolder(), config = Path.Combine(scratch, "rclone.conf");
            // A remote of type local maps remote paths onto the local file system, so "loc:" plus
            // an absolute path reaches the scratch folders.
            File.WriteAllText(config, "[loc]\ntype = local\n");
            Environment.SetEnvironmentVariable("RCLONE_CONFIG", config);
            try
            {
                WithData(() =>
                {
                    var detected = DupeGuruEngine.DetectAllSources();
                    var remote = detected.Single(s => s.IsCloudRclone);
                    Assert.Equal("loc:", remote.Path);
                    Assert.Equal("rclone: loc: (local)", remote.Label);
                    // Local drives are expected among the detected sources, with a label ending in
                    // their free space.
                    Assert.Contains(detected, s => !s.IsCloudRclone && s.Label.EndsWith(" free)"));

                    string local = Path.Combine(scratch, "pc"), cloud = Path.Combine(scratch, "cloud");
                    Write(local, "report.docx", "quarterly numbers");
                    Write(cloud, "Backup/report.docx", "quarterly numbers", 1);
                    Write(cloud, "notes.txt", "only in the cloud");
                    var sources = Sources((local, FolderProtectionState.Normal));
                    // The remote name and the absolute local path are concatenated, so cloud files
                    // are reached through rclone rather than read directly.
                    sources.Add(new ScanFolderEntry { Path = remote.Path + cloud, Label = remote.Label, IsCloudRclone = true });
                    var result = DupeGuruEngine.Scan(sources, DupeScanMode.StandardContents, 100, true, null, CancellationToken.None);
                    Assert.Equal(2, result.Items.Count);
                    var cloudRow = result.Items.Single(i => i.IsCloudRclone);
                    // Remote rows are expected to join subfolders with forward slashes.
                    Assert.Equal("loc:" + cloud + "/Backup/report.docx", cloudRow.Path);
                    Assert.Equal(result.Items.Single(i => !i.IsCloudRclone).Hash, cloudRow.Hash);
                    // Three files are counted: the local report and the two cloud files.
                    Assert.Equal(3, result.FilesScanned);
                    // The cloud copy is a day older than the local one, so it is the duplicate.
                    Assert.False(cloudRow.IsReference);

                    Assert.True(DupeGuruEngine.DeleteItemSafely(cloudRow, permanent: false));
                    Assert.False(File.Exists(Path.Combine(cloud, "Backup", "report.docx")));
                    // A second delete finds nothing and reports false.
                    Assert.False(DupeGuruEngine.DeleteItemSafely(cloudRow, permanent: false));
                });
            }
            finally { Environment.SetEnvironmentVariable("RCLONE_CONFIG", oldConfig); }
        }

        [Fact]
        public void DeleteItemSafelySendsALocalCopyToTheRecycleBin()
        {
            WithData(() =>
            {
                string root = Scratch.NewFolder(), data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                Write(root, "keep.txt", "twin copy");
                Write(root, "spare.txt", "twin copy", 1);
                var items = Scan(root, DupeScanMode.StandardContents, 100).Items;
                // spare.txt is a day older, so keep.txt is the reference.
                var copy = items.Single(i => !i.IsReference);
                Assert.Equal("spare.txt", copy.Name);
                Assert.True(DupeGuruEngine.DeleteItemSafely(copy, permanent: false));
                Assert.False(File.Exists(copy.Path));
                Assert.True(File.Exists(items[0].Path));
                // The freedesktop trash lives under XDG_DATA_HOME, so a recycled file is expected
                // to turn up inside the scratch data folder.
                Assert.NotEmpty(Directory.GetFiles(data, "spare.txt", SearchOption.AllDirectories));
                Assert.False(DupeGuruEngine.DeleteItemSafely(copy, permanent: false));
            });
        }

        // ---- Rules ----

        [Fact]
        public void ReferenceIsTheLargestThenNewestAndEachGroupHasOne()
        {
            // Under file-name mode all three files match by name. The two copies of "the larger
            // one" (14 bytes) outrank "small" (5 bytes), and the 2-day-old copy beats the
            // 9-day-old one.
            WithData(() =>
            {
                string root = Scratch.NewFolder();
                Write(root, "song.txt", "small", 0);
                Write(root, "a/song.txt", "the larger one", 9);
                Write(root, "b/song.txt", "the larger one", 2);
                var result = Scan(root, DupeScanMode.StandardFilename, 100);
                Assert.Single(result.Items, i => i.IsReference);
                Assert.Equal(Path.Combine(root, "b", "song.txt"), result.Items[0].Path);
                // Against b's 2 days, a (9 days) shows -7d and the root file (0 days) shows +2d.
                Assert.Equal(new[] { "Reference", "-7d 0h", "+2d 0h" }, result.Items.Select(i => i.TimeDelta).ToArray());
                // a has the same 14 bytes as the reference, and the root file has 5 − 14 = −9
                // bytes.
                Assert.Equal(new[] { "Reference", "0 B", "-9 B" }, result.Items.Select(i => i.SizeDelta).ToArray());
            });
        }

        [Theory]
        [InlineData("summer holiday", "summer holidays", 90, true)]
        [InlineData("summer holiday", "summer holidays", 95, false)]
        [InlineData("cat", "dog", 0, false)]            // below 50 counts as 50
        [InlineData("report", "report (2)", 150, true)] // above 100 counts as 100
        public void HardnessIsTheLowestMatchAndStaysWithin50To100(string first, string second, int hardness, bool grouped)
        {
            WithData(() =>
            {
                string root = Scratch.NewFolder();
                Write(root, first + ".txt", "1");
                Write(root, second + ".txt", "2");
                // Contents "1" and "2" differ, so two rows appear only when the names match at the
                // clamped hardness.
                Assert.Equal(grouped, Scan(root, DupeScanMode.StandardFilename, hardness).Items.Count == 2);
            });
        }

        [Theory]
        [InlineData(0, true, 1)]    // contents
        [InlineData(0, false, 0)]
        [InlineData(1, false, 0)]   // file name
        public void FileKindsStayApartUnlessMixingIsAllowed(int mode, bool mixKind, int groups)
        {
            WithData(() =>
            {
                string root = Scratch.NewFolder();
                Write(root, "letter.txt", "same bytes");
                Write(root, "letter.bak", "same bytes");
                // The int is cast to the enum by value. The .txt and .bak files share bytes but
                // differ in kind.
                Assert.Equal(groups, Scan(root, (DupeScanMode)mode, 100, mixKind).GroupCount);
            });
        }

        [Fact]
        public void CancelledScanReturnsTheGroupsItFinished()
        {
            WithData(() =>
            {
                string root = Scratch.NewFolder();
                Write(root, "big1.txt", "larger duplicate");
                Write(root, "big2.txt", "larger duplicate");
                Write(root, "small1.txt", "dup");
                Write(root, "small2.txt", "dup");
                using (var cts = new CancellationTokenSource())
                {
                    // Cancels at the first report that starts with "Hashing".
                    var progress = new SyncProgress(m => { if (m.StartsWith("Hashing")) cts.Cancel(); });
                    var result = DupeGuruEngine.Scan(Sources((root, FolderProtectionState.Normal)), DupeScanMode.StandardContents, 100, true, progress, cts.Token);
                    Assert.True(result.Cancelled);
                    // The test expects the larger pair to be finished and kept when the
                    // cancellation arrives.
                    Assert.Equal(new[] { "big1.txt", "big2.txt" }, Names(result, 1));
                    Assert.Equal(1, result.GroupCount);
                    Assert.NotNull(result.Summary);
                    // The token is already cancelled before this scan starts; it is expected to
                    // report Cancelled with no rows.
                    var none = DupeGuruEngine.Scan(Sources((root, FolderProtectionState.Normal)), DupeScanMode.StandardContents, 100, true, progress, cts.Token);
                    Assert.True(none.Cancelled);
                    Assert.Empty(none.Items);
                }
            });
        }

        [Fact]
        public void HardlinkRefusesDifferentContentsAndEndsInItsErrorHere()
        {
            string root = Scratch.NewFolder();
            string reference = Write(root, "ref.txt", "same text"), copy = Write(root, "copy.txt", "same text"), other = Write(root, "other.txt", "else text");
            // Builds a row with only Path and Name set, as this refusal path needs.
            DupeItem Item(string p) => new DupeItem { Path = p, Name = Path.GetFileName(p) };
            string error;
            Assert.False(DupeGuruEngine.ReplaceWithHardlink(Item(other), Item(reference), out error));
            // The other file has different bytes, so the link is refused before either file is
            // touched.
            Assert.Contains("Contents differ", error);
            // A null reference is expected to be refused with a message rather than an exception.
            Assert.False(DupeGuruEngine.ReplaceWithHardlink(Item(copy), null, out error));
            Assert.NotEmpty(error);
            // kernel32's CreateHardLinkW is not there under Mono: a message, and both files as they were.
            Assert.False(DupeGuruEngine.ReplaceWithHardlink(Item(copy), Item(reference), out error));
            Assert.False(string.IsNullOrEmpty(error));
            Assert.Equal("same text", File.ReadAllText(copy));
            Assert.Equal("else text", File.ReadAllText(other));
            // A failed attempt leaves no extra file behind, and both originals are unchanged.
            Assert.Equal(3, Directory.GetFiles(root).Length);
        }
    }
}
