/*
 * The duplicate finder behind DuplicateWindow. Scan walks the Normal and Reference sources (local
 * folders with an explicit stack like CleanupScanner, rclone remotes through `rclone lsjson`),
 * never walks Excluded ones, and matches what it found in one of five ways: contents (size, then
 * MD5), file name (fuzzy), whole folders, pictures (dHash) and music (ID3 tags, else the name).
 * Each group comes back as contiguous DupeItem rows with its main reference first; rows under a
 * Reference source are locked references. A cancelled scan returns the groups it had finished.
 * The other members serve the window's actions: source detection, reference swap, the persistent
 * ignore list, safe delete (Recycle Bin or rclone) and replacing a copy with an NTFS hardlink.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PcMaintenance
{
    /// <summary>One file of a pre-scanned duplicate group, as the Auto check hands it to the window.</summary>
    internal sealed class DuplicateFile
    {
        internal int Group;
        internal string Path;
        internal long Length;
    }

    /// <summary>
    /// Holds no state of its own apart from the ignore-list file guarded by IgnoreLock. Each Scan
    /// builds its own walk, hash caches and result, so two scans share only that file.
    /// </summary>
    internal static class DupeGuruEngine
    {
        /// <summary>
        /// These are compared against Entry.Extension, which both the walk and ListRemote
        /// lowercase, so entries must stay lowercase with their leading dot.
        /// </summary>
        static readonly string[] PictureExtensions = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };
        /// <summary>
        /// A song in one of these formats without an ID3 tag that ReadTags can read falls back to
        /// its file name in MatchMusic.
        /// </summary>
        static readonly string[] MusicExtensions = { ".mp3", ".flac", ".wav", ".m4a", ".aac", ".ogg", ".wma", ".opus" };
        /// <summary>
        /// Size of the head hash in MatchContents. A bucket whose files are no larger than this
        /// skips the head pass, because there the head hash would cost as much as the full hash.
        /// </summary>
        const int PartialBytes = 64 * 1024;
        /// <summary>
        /// Serialises reading and rewriting the ignore file. AddIgnoredPair holds it while
        /// LoadIgnored takes it again, which works because Monitor locks are reentrant for the same
        /// thread.
        /// </summary>
        static readonly object IgnoreLock = new object();

        /// <summary>
        /// The first argument names the new link and the second the existing file. SetLastError
        /// lets ReplaceWithHardlink read the failure code with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateHardLinkW", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool CreateHardLinkW(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        /// <summary>One file or folder found by the walk, before it becomes a DupeItem row.</summary>
        sealed class Entry
        {
            /// <summary>
            /// Key is the normalised text MatchFuzzy compares, and rows whose Key stays null are
            /// left out of fuzzy matching. Extra is display text for the row. Hash is lowercase hex
            /// MD5.
            /// </summary>
            internal string Path, Name, Folder, Extension, Hash, Extra, Key;
            internal long Size;
            internal DateTime ModifiedUtc;
            /// <summary>
            /// Locked marks rows under a Reference source, Cloud marks rows listed through rclone,
            /// and IsFolder marks Folders-mode rows.
            /// </summary>
            internal bool Locked, Cloud, IsFolder;
            /// <summary>
            /// The 64-bit dHash from DifferenceHash. It stays zero for anything that is not a
            /// decoded picture, which SwapReference relies on.
            /// </summary>
            internal ulong PerceptualHash;
        }

        /// <summary>Reports at most four times a second; the first message of each phase always goes.</summary>
        sealed class Throttle
        {
            readonly IProgress<string> progress;
            readonly Stopwatch clock = Stopwatch.StartNew();
            string phase;
            long last;
            internal Throttle(IProgress<string> progress) { this.progress = progress; }
            internal void Report(string phaseName, Func<string> text)
            {
                if (progress == null) return;
                long now = clock.ElapsedMilliseconds;
                // A change of phase always passes. Within one phase, a report less than 250 ms
                // after the last is dropped. For example, reports at 100 ms and 200 ms after a
                // sent one are dropped, and one at 260 ms goes.
                if (phaseName == phase && now - last < 250) return;
                phase = phaseName; last = now;
                // The text comes from a delegate, so the string is built only when it is actually
                // sent.
                progress.Report(text());
            }
        }

        // ---- Scan ----

        internal static DupeScanResult Scan(List<ScanFolderEntry> folders, DupeScanMode mode, int hardness, bool mixKind, IProgress<string> progress, CancellationToken token)
        {
            // The result collects rows as the matchers emit them. Totals and summary are filled in
            // only at the end, from whatever rows exist, including after a cancel.
            var result = new DupeScanResult();
            var throttle = new Throttle(progress);
            // Clamped to 50..100. For example, 30 becomes 50 and 120 becomes 100. Fuzzy modes use
            // it as the minimum match score.
            hardness = Math.Max(50, Math.Min(100, hardness));
            // Read once per scan, so pairs ignored while the scan runs take effect only on the
            // next scan.
            var ignored = LoadIgnored();
            // The window hands over a shallow copy, so each state is read once, here.
            var sources = (folders ?? new List<ScanFolderEntry>())
                .Where(f => f != null && !string.IsNullOrWhiteSpace(f.Path))
                .Select(f => new { f.Path, f.IsCloudRclone, f.State }).ToList();

            // Receives local files from the walk and rclone entries. In Folders mode it is also
            // the input MatchFolders credits to each folder.
            var files = new List<Entry>();
            // keepFolders is true only in Folders mode, where the walk also records an Entry for
            // every folder it lists.
            var walk = new LocalWalk(token, throttle, mode == DupeScanMode.StandardFolders);
            var localSources = sources.Where(s => !s.IsCloudRclone).ToList();
            // Every local source, Excluded ones included, so a walk stops at another source's
            // folder and leaves it to that source's own state.
            foreach (var s in localSources) walk.SourceKeys.Add(DiskAnalyzer.FolderKey(s.Path));
            // Excluded keys are checked both here, to drop roots, and inside the walk, to skip
            // them when met as subfolders.
            foreach (var s in localSources.Where(s => s.State == FolderProtectionState.Excluded))
                walk.ExcludedKeys.Add(DiskAnalyzer.FolderKey(s.Path));
            // One walk per distinct folder; where an entry is listed twice, Excluded wins over
            // Reference and Reference over Normal.
            var roots = localSources.Where(s => s.State != FolderProtectionState.Excluded)
                .GroupBy(s => DiskAnalyzer.FolderKey(s.Path))
                .Where(g => !walk.ExcludedKeys.Contains(g.Key))
                .Select(g => g.OrderByDescending(s => s.State).First()).ToList();
            // Roots are walked in list order. The walk's visited set spans all roots, so a folder
            // already listed under an earlier root is not listed again.
            foreach (var root in roots)
            {
                // Cancellation is checked between roots here and between folders and children
                // inside Walk.
                if (token.IsCancellationRequested) break;
                // Files under a Reference root become locked rows, which EmitGroup always shows as
                // references.
                walk.Walk(root.Path, root.State == FolderProtectionState.Reference, files);
            }
            // Only these three modes take rclone entries. Pictures need local bytes to hash, and
            // folders come only from the local walk.
            bool cloudModes = mode == DupeScanMode.StandardContents || mode == DupeScanMode.StandardFilename || mode == DupeScanMode.MusicAudio;
            foreach (var s in sources.Where(s => s.IsCloudRclone && s.State != FolderProtectionState.Excluded))
            {
                // Because the test breaks rather than continuing, a mode that does not use cloud
                // entries ends the loop at once.
                if (token.IsCancellationRequested || !cloudModes) break;
                throttle.Report("rclone", () => "Listing rclone remote " + s.Path + "…");
                // ListRemote returns null when rclone is missing, fails or is cancelled.
                var listed = ListRemote(s.Path, s.State == FolderProtectionState.Reference, token);
                // A failed remote counts as one skipped entry unless the failure came from
                // cancellation.
                if (listed == null) { if (!token.IsCancellationRequested) result.SkippedCount++; continue; }
                foreach (var e in listed)
                {
                    // Size -1 marks Google Docs and similar, which have no bytes to compare.
                    if (e.Size < 0 || (mode == DupeScanMode.StandardContents && string.IsNullOrEmpty(e.Hash))) { result.SkippedCount++; continue; }
                    files.Add(e);
                }
                // Counts every listed entry, including the ones just skipped for having no size or
                // no hash.
                result.FilesScanned += listed.Count;
            }
            // Folders mode reports folders walked; the other modes report local files found, added
            // to any cloud count.
            result.FilesScanned += mode == DupeScanMode.StandardFolders ? walk.Folders.Count : walk.FileCount;
            result.SkippedCount += walk.Skipped;

            // A scan cancelled during the walk or listing does no matching at all, so it returns
            // no groups.
            if (!token.IsCancellationRequested)
            {
                switch (mode)
                {
                    case DupeScanMode.StandardContents: MatchContents(files, mixKind, ignored, result, throttle, token); break;
                    case DupeScanMode.StandardFilename: MatchNames(files, hardness, mixKind, ignored, result, throttle, token); break;
                    case DupeScanMode.StandardFolders: MatchFolders(walk, files, ignored, result, throttle, token); break;
                    case DupeScanMode.PictureFuzzy: MatchPictures(files, hardness, mixKind, ignored, result, throttle, token); break;
                    case DupeScanMode.MusicAudio: MatchMusic(files, hardness, mixKind, ignored, result, throttle, token); break;
                }
            }
            // Taken from the token after matching, so a cancel that lands after the last group
            // still marks the result as cancelled.
            result.Cancelled = token.IsCancellationRequested;
            // Non-reference rows are the deletable ones. Locked rows are always references, so
            // they never count here.
            var dups = result.Items.Where(i => !i.IsReference).ToList();
            result.GroupCount = result.Items.Select(i => i.GroupId).Distinct().Count();
            result.DuplicateCount = dups.Count;
            // For Folders mode each row's size is the total of its files, as MatchFolders sets it.
            result.ReclaimableBytes = dups.Sum(i => i.Size);
            result.Summary = string.Format(CultureInfo.InvariantCulture, "{0:N0} groups · {1:N0} duplicates · {2} reclaimable",
                result.GroupCount, result.DuplicateCount, Readings.FormatBytes(result.ReclaimableBytes));
            return result;
        }

        /// <summary>The local walk, modelled on CleanupScanner.Scan: an explicit stack, links never
        /// followed, each folder visited once, access failures counted as skipped.</summary>
        sealed class LocalWalk
        {
            readonly CancellationToken token;
            readonly Throttle throttle;
            readonly bool keepFolders;
            internal readonly HashSet<string> SourceKeys = new HashSet<string>(StringComparer.Ordinal);
            internal readonly HashSet<string> ExcludedKeys = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Shared by all Walk calls of one scan. This is what keeps each folder visited once
            /// when roots overlap.
            /// </summary>
            readonly HashSet<string> visited = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>Folders mode: every walked folder by key, and the keys of folders not read whole.</summary>
            internal readonly Dictionary<string, Entry> Folders = new Dictionary<string, Entry>(StringComparer.Ordinal);
            /// <summary>
            /// Keys of folders not read whole, and all their ancestors. MatchFolders never groups
            /// these.
            /// </summary>
            internal readonly HashSet<string> Incomplete = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// FileCount counts files added by the walk. Skipped counts unreadable folders, refused
            /// children and children skipped for their attributes.
            /// </summary>
            internal int FileCount, Skipped;

            internal LocalWalk(CancellationToken token, Throttle throttle, bool keepFolders)
            {
                this.token = token; this.throttle = throttle; this.keepFolders = keepFolders;
            }

            internal void Walk(string root, bool locked, List<Entry> files)
            {
                // An explicit stack gives a depth-first walk with no recursion, so deep trees
                // cannot exhaust the call stack.
                var pending = new Stack<DirectoryInfo>();
                pending.Push(new DirectoryInfo(root));
                while (pending.Count > 0 && !token.IsCancellationRequested)
                {
                    var folder = pending.Pop();
                    string key = DiskAnalyzer.FolderKey(folder.FullName);
                    // Add returns false for a key already seen, so a folder reached a second time
                    // is not listed again.
                    if (!visited.Add(key)) continue;
                    FileSystemInfo[] children;
                    // A listing failure that DiskAnalyzer.IsAccessFailure accepts is counted and
                    // marks the folder incomplete. Any other exception propagates out of Scan.
                    try { children = folder.GetFileSystemInfos(); }
                    catch (Exception ex)
                    {
                        if (!DiskAnalyzer.IsAccessFailure(ex)) throw;
                        Skipped++; MarkIncomplete(folder.FullName); continue;
                    }
                    // The folder is recorded even if a child fails later. The Incomplete set then
                    // keeps it out of matching.
                    if (keepFolders)
                        Folders[key] = new Entry { Path = folder.FullName, Name = folder.Name, Folder = System.IO.Path.GetDirectoryName(folder.FullName) ?? "",
                            Extension = "", ModifiedUtc = SafeTime(folder), Locked = locked, IsFolder = true };
                    foreach (var child in children)
                    {
                        // Stopping partway leaves the folder's list short, so it and its ancestors
                        // are marked incomplete.
                        if (token.IsCancellationRequested) { MarkIncomplete(folder.FullName); break; }
                        try
                        {
                            // A child for which SkipReasons.ForAttributes gives a reason is
                            // neither walked nor listed, and its folder no longer counts as whole.
                            if (SkipReasons.ForAttributes(child.Attributes, 0) != null) { Skipped++; MarkIncomplete(folder.FullName); continue; }
                            var directory = child as DirectoryInfo;
                            if (directory != null)
                            {
                                // Another source's folder is walked under its own state (the
                                // longest prefix wins); an Excluded one is not walked at all.
                                string childKey = DiskAnalyzer.FolderKey(directory.FullName);
                                // Either way the folder no longer stands whole for Folders mode,
                                // so a Reference folder inside it is never deleted with it.
                                if (ExcludedKeys.Contains(childKey) || SourceKeys.Contains(childKey)) MarkIncomplete(folder.FullName);
                                else pending.Push(directory);
                                // Subfolders never become Entry rows here; in Folders mode they
                                // get their own Entry when popped and listed.
                                continue;
                            }
                            // GetFileSystemInfos yields only DirectoryInfo and FileInfo objects,
                            // so anything that is not a directory is a file.
                            var file = (FileInfo)child;
                            // The extension is lowercased here so the extension lists and the
                            // per-extension grouping match regardless of case.
                            files.Add(new Entry { Path = file.FullName, Name = file.Name, Folder = file.DirectoryName ?? "",
                                Extension = file.Extension.ToLowerInvariant(), Size = file.Length, ModifiedUtc = file.LastWriteTimeUtc, Locked = locked });
                            FileCount++;
                            throttle.Report("walk", () => string.Format(CultureInfo.InvariantCulture, "Scanning {0:N0} files… {1}", FileCount, folder.FullName));
                        }
                        catch (Exception ex)
                        {
                            // As with the listing, only access failures are absorbed; other
                            // exceptions end the scan.
                            if (!DiskAnalyzer.IsAccessFailure(ex)) throw;
                            Skipped++; MarkIncomplete(folder.FullName);
                        }
                    }
                }
                // After a cancel, the root's tree is not known whole, so the root and its parents
                // are marked too.
                if (token.IsCancellationRequested) MarkIncomplete(root);
            }

            // A folder that was not read whole, and every folder above it, never matches in Folders mode.
            void MarkIncomplete(string path)
            {
                // Walks up through the parents and stops at the first key already marked, since
                // its ancestors were marked with it. For example, marking C:\a\b\c adds c, b, a
                // and C:\; a later C:\a\b\d adds d, then stops at b.
                for (string p = path; !string.IsNullOrEmpty(p); p = System.IO.Path.GetDirectoryName(p))
                    if (!Incomplete.Add(DiskAnalyzer.FolderKey(p))) break;
            }

            static DateTime SafeTime(FileSystemInfo info)
            {
                // A time that cannot be read becomes DateTime.MinValue, which sorts as the oldest
                // in ReferenceOrder.
                try { return info.LastWriteTimeUtc; } catch (IOException) { return DateTime.MinValue; }
            }
        }

        // ---- Modes ----

        static void MatchContents(List<Entry> files, bool mixKind, HashSet<string> ignored, DupeScanResult result, Throttle throttle, CancellationToken token)
        {
            // Largest sizes first, so a cancelled scan keeps the groups that free the most space.
            var buckets = files.Where(f => f.Size > 0).GroupBy(f => mixKind ? f.Size.ToString(CultureInfo.InvariantCulture) : f.Size + "|" + f.Extension)
                .Where(g => g.Count() > 1).OrderByDescending(g => g.First().Size).Select(g => g.ToList()).ToList();
            // Keyed by path, so a path already hashed in full is not read again.
            var cache = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < buckets.Count; i++)
            {
                // Returning here keeps the groups already emitted, which are those of the largest
                // sizes.
                if (token.IsCancellationRequested) return;
                var bucket = buckets[i];
                // Cloud entries start as candidates with rclone's MD5 and are never read locally.
                // Scan already dropped cloud entries without a hash in this mode.
                var candidates = bucket.Where(f => f.Cloud).ToList();
                var local = bucket.Where(f => !f.Cloud).ToList();
                // Without a cloud copy in the bucket, the first 64 KB rule out most files before
                // any of them is read whole.
                if (candidates.Count == 0 && bucket[0].Size > PartialBytes)
                {
                    // Pairs each file's 64 KB head hash with its entry. Files whose head could not
                    // be hashed drop out of the bucket.
                    var firstBlocks = new List<KeyValuePair<string, Entry>>();
                    foreach (var f in local)
                    {
                        string head = HashOrSkip(f.Path, PartialBytes, result, token);
                        if (head != null) firstBlocks.Add(new KeyValuePair<string, Entry>(head, f));
                    }
                    // Keeps only files whose head hash another file shares. For example, three 1
                    // MB files with heads X, X and Y keep the two X files.
                    local = firstBlocks.GroupBy(p => p.Key).Where(g => g.Count() > 1).SelectMany(g => g.Select(p => p.Value)).ToList();
                }
                foreach (var f in local)
                {
                    // On a miss, TryGetValue sets f.Hash to null before the full hash is computed.
                    if (!cache.TryGetValue(f.Path, out f.Hash))
                    {
                        f.Hash = HashOrSkip(f.Path, -1, result, token);
                        if (f.Hash != null) cache[f.Path] = f.Hash;
                    }
                    // A file that could not be hashed, or whose hashing was cancelled, drops out
                    // and cannot join a group.
                    if (f.Hash != null) candidates.Add(f);
                }
                if (token.IsCancellationRequested) return;
                // Case is ignored because rclone's hashes and Md5Hex are both brought to
                // lowercase, so this guards only against mixed input. A group needs at least two
                // entries.
                foreach (var same in candidates.GroupBy(f => f.Hash, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                    EmitGroup(same.ToList(), null, ignored, result);
                throttle.Report("hash", () => string.Format(CultureInfo.InvariantCulture, "Hashing {0:N0} / {1:N0} sizes…", i + 1, buckets.Count));
            }
        }

        static void MatchNames(List<Entry> files, int hardness, bool mixKind, HashSet<string> ignored, DupeScanResult result, Throttle throttle, CancellationToken token)
        {
            // Only the name without its extension is compared. Extension splitting, when mixKind
            // is false, happens in MatchFuzzy's grouping.
            foreach (var f in files) f.Key = NormalizeName(System.IO.Path.GetFileNameWithoutExtension(f.Name));
            // The hardness is passed into NameScore too, so pairs whose lengths alone rule them
            // out skip the edit-distance work.
            MatchFuzzy(files, mixKind, ignored, result, throttle, token, (a, b) => NameScore(a.Key, b.Key, hardness), hardness);
        }

        static void MatchMusic(List<Entry> files, int hardness, bool mixKind, HashSet<string> ignored, DupeScanResult result, Throttle throttle, CancellationToken token)
        {
            // Cloud songs keep their names as the key, since their tags would need local bytes.
            var songs = files.Where(f => MusicExtensions.Contains(f.Extension)).ToList();
            for (int i = 0; i < songs.Count; i++)
            {
                if (token.IsCancellationRequested) return;
                var f = songs[i];
                string artist = null, title = null;
                if (!f.Cloud)
                {
                    // An access failure leaves artist and title null, so the file name is used.
                    // Other exceptions end the scan.
                    try { ReadTags(f.Path, out artist, out title); }
                    catch (Exception ex) { if (!DiskAnalyzer.IsAccessFailure(ex)) throw; }
                }
                // Tags win if either one is present. For example, artist "A" with no title gives
                // key "a" and Extra "A – ?".
                if (!string.IsNullOrEmpty(artist) || !string.IsNullOrEmpty(title))
                {
                    f.Key = NormalizeName((artist ?? "") + " " + (title ?? ""));
                    f.Extra = (artist ?? "?") + " – " + (title ?? "?");
                }
                else f.Key = NormalizeName(System.IO.Path.GetFileNameWithoutExtension(f.Name));
                throttle.Report("tags", () => string.Format(CultureInfo.InvariantCulture, "Reading tags {0:N0} / {1:N0}…", i + 1, songs.Count));
            }
            MatchFuzzy(songs, mixKind, ignored, result, throttle, token, (a, b) => NameScore(a.Key, b.Key, hardness), hardness);
        }

        static void MatchPictures(List<Entry> files, int hardness, bool mixKind, HashSet<string> ignored, DupeScanResult result, Throttle throttle, CancellationToken token)
        {
            var pictures = new List<Entry>();
            // Only local pictures can be decoded.
            var candidates = files.Where(f => !f.Cloud && PictureExtensions.Contains(f.Extension)).ToList();
            for (int i = 0; i < candidates.Count; i++)
            {
                if (token.IsCancellationRequested) return;
                var f = candidates[i];
                try
                {
                    int width, height;
                    f.PerceptualHash = DifferenceHash(f.Path, out width, out height);
                    // The original dimensions shown in the row, such as 1920×1080.
                    f.Extra = width + "×" + height;
                    // A non-null Key is what lets MatchFuzzy include the picture; its text is
                    // never compared.
                    f.Key = "";
                    pictures.Add(f);
                }
                catch (Exception ex)
                {
                    // Undecodable images (ArgumentException, OutOfMemoryException from GDI+) are skipped.
                    if (!DiskAnalyzer.IsAccessFailure(ex) && !(ex is ArgumentException) && !(ex is OutOfMemoryException) && !(ex is ExternalException)) throw;
                    // An undecodable or unreadable picture is counted as skipped and left out of
                    // matching.
                    result.SkippedCount++;
                }
                throttle.Report("pictures", () => string.Format(CultureInfo.InvariantCulture, "Reading pictures {0:N0} / {1:N0}…", i + 1, candidates.Count));
            }
            // The score is the share of equal dHash bits, compared against the hardness. At 100
            // only identical hashes match.
            MatchFuzzy(pictures, mixKind, ignored, result, throttle, token, (a, b) => PictureScore(a.PerceptualHash, b.PerceptualHash), hardness);
        }

        static void MatchFolders(LocalWalk walk, List<Entry> files, HashSet<string> ignored, DupeScanResult result, Throttle throttle, CancellationToken token)
        {
            // Every file is credited to each walked folder above it, with its path relative to that folder.
            var contents = new Dictionary<string, List<KeyValuePair<string, Entry>>>(StringComparer.Ordinal);
            // A file is added to its own folder and each walked ancestor in turn, so nested
            // folders share file entries.
            foreach (var f in files)
            {
                // The loop stops at the first ancestor the walk did not record, which is where the
                // walked tree ends.
                for (string dir = f.Folder; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
                {
                    string key = DiskAnalyzer.FolderKey(dir);
                    Entry folder;
                    if (!walk.Folders.TryGetValue(key, out folder)) break;
                    List<KeyValuePair<string, Entry>> list;
                    if (!contents.TryGetValue(key, out list)) contents[key] = list = new List<KeyValuePair<string, Entry>>();
                    // The path is made relative to the folder and uppercased, so case differences
                    // in names do not separate folders. For example, folder C:\A and file
                    // C:\A\Sub\x.txt give "SUB\X.TXT". TrimEnd handles a root such as D:\.
                    list.Add(new KeyValuePair<string, Entry>(f.Path.Substring(folder.Path.TrimEnd(Path.DirectorySeparatorChar).Length).TrimStart(Path.DirectorySeparatorChar).ToUpperInvariant(), f));
                }
            }
            // Sizes and relative paths first, then the MD5 of every file, only where the cheap signature repeats.
            Func<List<KeyValuePair<string, Entry>>, Func<Entry, string>, string> signature = (list, extra) =>
                string.Join("\n", list.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "|" + p.Value.Size + "|" + extra(p.Value)));
            // Complete folders are grouped by relative paths and sizes alone. Folders holding no
            // files never enter contents, so they never match.
            var cheap = contents.Where(c => !walk.Incomplete.Contains(c.Key))
                .GroupBy(c => signature(c.Value, e => ""), StringComparer.Ordinal)
                .Where(g => g.Count() > 1).ToList();
            // Shared across buckets, because one file belongs to several nested folders and should
            // be hashed only once.
            var cache = new Dictionary<string, string>(StringComparer.Ordinal);
            var groups = new List<List<string>>();
            int done = 0;
            foreach (var bucket in cheap)
            {
                if (token.IsCancellationRequested) return;
                bool failed = false;
                // Every file of every folder in the bucket is hashed before regrouping.
                foreach (var f in bucket.SelectMany(c => c.Value).Select(p => p.Value))
                {
                    if (cache.ContainsKey(f.Path)) continue;
                    string hash = HashOrSkip(f.Path, -1, result, token);
                    // One unreadable file abandons the whole bucket, since its folders can no
                    // longer be proven identical.
                    if (hash == null) { failed = true; break; }
                    cache[f.Path] = hash;
                }
                if (token.IsCancellationRequested) return;
                done++;
                throttle.Report("hash", () => string.Format(CultureInfo.InvariantCulture, "Hashing folders {0:N0} / {1:N0}…", done, cheap.Count));
                if (failed) continue;
                // The same signature with each file's MD5 appended. Only folders identical in
                // paths, sizes and contents stay grouped.
                groups.AddRange(bucket.GroupBy(c => signature(c.Value, e => cache[e.Path]), StringComparer.Ordinal)
                    .Where(g => g.Count() > 1).Select(g => g.Select(c => c.Key).ToList()));
            }
            // Only the topmost folders: a folder whose parent also matched is already covered by it.
            var matched = new HashSet<string>(groups.SelectMany(g => g), StringComparer.Ordinal);
            foreach (var keys in groups)
            {
                // IsUnder checks the direct parent only. For example, when A and B match, and so
                // do A\x and B\x, the two x rows are dropped because A and B cover them.
                var members = keys.Where(k => !IsUnder(matched, walk.Folders[k].Path)).Select(k =>
                {
                    var folder = walk.Folders[k];
                    // Rows get the total bytes and file count of everything beneath them,
                    // including nested folders.
                    folder.Size = contents[k].Sum(p => p.Value.Size);
                    folder.Extra = contents[k].Count.ToString("N0", CultureInfo.InvariantCulture) + " files";
                    return folder;
                }).ToList();
                // A group can fall below two once covered members are removed, and then it is not
                // emitted.
                if (members.Count > 1) EmitGroup(members, null, ignored, result);
            }
        }

        /// <summary>
        /// Uses the same FolderKey form as the matched keys, so the parent lookup matches however
        /// the path was spelled.
        /// </summary>
        static bool IsUnder(HashSet<string> keys, string path)
        {
            string parent = Path.GetDirectoryName(path);
            return !string.IsNullOrEmpty(parent) && keys.Contains(DiskAnalyzer.FolderKey(parent));
        }

        /// <summary>Greedy grouping: rows in reference order, each seed takes the later rows scoring at least the hardness.</summary>
        static void MatchFuzzy(List<Entry> rows, bool mixKind, HashSet<string> ignored, DupeScanResult result, Throttle throttle, CancellationToken token, Func<Entry, Entry, int> score, int hardness)
        {
            // Rows with a null Key are left out. Unless mixKind is set, each extension is matched
            // only within itself.
            foreach (var kind in rows.Where(r => r.Key != null).GroupBy(r => mixKind ? "" : r.Extension))
            {
                // Sorting first makes each seed the best reference candidate among the rows left.
                var ordered = ReferenceOrder(kind).ToList();
                var taken = new bool[ordered.Count];
                // Each later row is scored only against the seed, not against other members. For
                // example, at hardness 80 with A–B 90, B–C 90 and A–C 70, A groups with B, and C
                // may seed its own group later. The work grows with the square of the rows per
                // extension.
                for (int i = 0; i < ordered.Count; i++)
                {
                    if (token.IsCancellationRequested) return;
                    if (taken[i]) continue;
                    var members = new List<Entry> { ordered[i] };
                    for (int j = i + 1; j < ordered.Count; j++)
                        if (!taken[j] && score(ordered[i], ordered[j]) >= hardness) { taken[j] = true; members.Add(ordered[j]); }
                    // Passing the score lets EmitGroup fill each row's MatchPercent against the
                    // reference.
                    if (members.Count > 1) EmitGroup(members, score, ignored, result);
                    throttle.Report("compare", () => string.Format(CultureInfo.InvariantCulture, "Comparing {0:N0} / {1:N0}…", i + 1, ordered.Count));
                }
            }
        }

        static IEnumerable<Entry> ReferenceOrder(IEnumerable<Entry> rows)
        {
            // Locked first, then the largest, the newest, the shortest path; this makes "Mark
            // Smaller" and "Mark Older" useful.
            return rows.OrderByDescending(r => r.Locked).ThenByDescending(r => r.Size).ThenByDescending(r => r.ModifiedUtc)
                .ThenBy(r => r.Path.Length).ThenBy(r => r.Path, StringComparer.Ordinal);
        }

        /// <summary>Adds one group's rows, reference first; drops pairs on the ignore list and groups
        /// left with fewer than two rows or nothing but locked rows.</summary>
        static void EmitGroup(List<Entry> members, Func<Entry, Entry, int> score, HashSet<string> ignored, DupeScanResult result)
        {
            // The group is re-sorted, so its first row is the same reference ReferenceOrder would
            // pick anywhere else.
            var ordered = ReferenceOrder(members).ToList();
            var reference = ordered[0];
            // Only pairs with the reference are checked against the ignore list; two ignored
            // copies can still share a group through a third file.
            ordered = ordered.Where(r => r == reference || !ignored.Contains(PairKey(reference.Path, r.Path))).ToList();
            // A group of only locked rows has nothing deletable, so it is not shown.
            if (ordered.Count < 2 || ordered.All(r => r.Locked)) return;
            // Groups are appended contiguously, so the next id is one past the last row's. The
            // first group is 1.
            int id = result.Items.Count == 0 ? 1 : result.Items[result.Items.Count - 1].GroupId + 1;
            foreach (var r in ordered)
            {
                // Locked rows are shown as references even when they are not the group's head.
                bool isReference = r == reference || r.Locked;
                result.Items.Add(new DupeItem
                {
                    GroupId = id, Path = r.Path, Name = r.Name, Folder = r.Folder, Extension = r.Extension ?? "",
                    Size = r.Size, ModifiedUtc = r.ModifiedUtc, Hash = r.Hash, PerceptualHash = r.PerceptualHash, ExtraInfo = r.Extra,
                    IsCloudRclone = r.Cloud, IsFolder = r.IsFolder, IsReference = isReference, IsLockedReference = r.Locked,
                    SizeDelta = isReference ? "Reference" : SizeDelta(r.Size - reference.Size),
                    TimeDelta = isReference ? "Reference" : TimeDelta(r.ModifiedUtc - reference.ModifiedUtc),
                    MatchPercent = isReference || score == null ? 100 : score(reference, r)
                });
            }
        }

        /// <summary>
        /// For example, -2048 becomes "-" followed by FormatBytes(2048), and equal sizes show "0
        /// B".
        /// </summary>
        static string SizeDelta(long delta)
        {
            if (delta == 0) return "0 B";
            return (delta > 0 ? "+" : "-") + Readings.FormatBytes(Math.Abs(delta));
        }

        /// <summary>
        /// Two units at most. For example, 1 day 3 hours 20 minutes gives "+1d 3h", 90 s gives "+1m
        /// 30s", and under one second gives "0s".
        /// </summary>
        static string TimeDelta(TimeSpan delta)
        {
            var d = delta.Duration();
            if (d.TotalSeconds < 1) return "0s";
            string sign = delta.Ticks > 0 ? "+" : "-";
            if (d.TotalDays >= 1) return sign + (int)d.TotalDays + "d " + d.Hours + "h";
            if (d.TotalHours >= 1) return sign + d.Hours + "h " + d.Minutes + "m";
            if (d.TotalMinutes >= 1) return sign + d.Minutes + "m " + d.Seconds + "s";
            return sign + d.Seconds + "s";
        }

        // ---- Matching rules ----

        /// <summary>Lowercase, punctuation to spaces, copy markers such as "(2)", "- Copy" and "Copy of" removed.</summary>
        static string NormalizeName(string name)
        {
            // Trimmed first so the end-anchored copy patterns below see the true end of the name.
            string s = (name ?? "").ToLowerInvariant().Trim();
            s = Regex.Replace(s, @"^copy of\s+", "");
            // Repeats until nothing changes. For example, "report (2) - copy" becomes "report (2)"
            // and then "report".
            for (string before = null; before != s;)
            {
                before = s;
                s = Regex.Replace(s, @"\s*(\(\d+\)|\[\d+\]|[-_ ]\s*copy(\s*\(?\d+\)?)?)$", "").Trim();
            }
            // Runs of anything that is not a letter or digit become one space, so "my_song.final"
            // and "my song final" compare equal.
            s = Regex.Replace(s, @"[^\p{L}\p{N}]+", " ");
            return s.Trim();
        }

        /// <summary>100·(1 − Levenshtein / longer length); empty names never match. Names whose
        /// lengths alone keep them below the hardness score 0 without the comparison.</summary>
        static int NameScore(string a, string b, int hardness)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return 0;
            // Identical keys score 100 without the edit-distance work.
            if (a == b) return 100;
            int max = Math.Max(a.Length, b.Length);
            // The edit distance is at least the length difference, so the shorter length over the
            // longer bounds the score. For example, at hardness 80, lengths 5 and 10 give 50, so
            // the score is 0.
            if (Math.Min(a.Length, b.Length) * 100 / max < hardness) return 0;
            // Levenshtein distance over two rolling rows. After each row the arrays swap, so prev
            // holds the last computed row.
            var prev = new int[b.Length + 1];
            var cur = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) prev[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                cur[0] = i;
                for (int j = 1; j <= b.Length; j++)
                    cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                var t = prev; prev = cur; cur = t;
            }
            // For example, "holiday" and "holidey" have distance 1 and length 7, giving 6·100/7 =
            // 85 with integer division.
            return (max - prev[b.Length]) * 100 / max;
        }

        static int PictureScore(ulong a, ulong b)
        {
            ulong x = a ^ b;
            int bits = 0;
            // Counts differing bits by clearing the lowest set bit on each pass.
            for (; x != 0; x &= x - 1) bits++;
            // For example, 6 differing bits give 58·100/64 = 90 with integer division.
            return (64 - bits) * 100 / 64;
        }

        /// <summary>dHash: the picture reduced to 9×8 grey; bit y·8+x is set when a pixel is brighter than its right neighbour.</summary>
        static ulong DifferenceHash(string path, out int width, out int height)
        {
            // FileShare.ReadWrite lets a picture that another program holds open still be read.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var image = Image.FromStream(stream))
            using (var small = new Bitmap(9, 8, PixelFormat.Format24bppRgb))
            {
                // Read before the shrink so the row can show the original size.
                width = image.Width; height = image.Height;
                using (var g = Graphics.FromImage(small))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(image, new Rectangle(0, 0, 9, 8));
                }
                ulong hash = 0;
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                        if (Grey(small.GetPixel(x, y)) > Grey(small.GetPixel(x + 1, y))) hash |= 1UL << (y * 8 + x);
                return hash;
            }
        }

        /// <summary>
        /// Weighted brightness, with green counting most.
        /// </summary>
        static double Grey(Color c) { return 0.299 * c.R + 0.587 * c.G + 0.114 * c.B; }

        /// <summary>Artist and title from an ID3v2 tag (TPE1/TIT2, or TP1/TT2 in v2.2), else from ID3v1.</summary>
        static void ReadTags(string path, out string artist, out string title)
        {
            artist = title = null;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var head = new byte[10];
                // The first ten bytes are the ID3v2 header: "ID3", version, revision, flags and a
                // four-byte size.
                if (stream.Read(head, 0, 10) == 10 && head[0] == 'I' && head[1] == 'D' && head[2] == '3')
                {
                    int version = head[3];
                    // The tag size is synchsafe and capped at 4 MB, so a damaged header cannot ask
                    // for a huge buffer.
                    int size = Math.Min(Synchsafe(head, 6), 4 * 1024 * 1024);
                    var body = new byte[size];
                    // The actual count read replaces the size, so a short file limits the frame
                    // loop to the bytes present.
                    size = stream.Read(body, 0, size);
                    int pos = 0;
                    // Flag 0x40 means an extended header. In v2.4 its synchsafe size counts the
                    // size field itself; in v2.3 the plain size leaves out those four bytes, hence
                    // the +4.
                    if ((head[5] & 0x40) != 0 && size >= 4)
                        pos = version == 4 ? Synchsafe(body, 0) : BigEndian(body, 0, 4) + 4;
                    // A damaged extended header can point anywhere; then no frame is read.
                    if (pos < 0 || pos > size) pos = size;
                    // v2.2 frames have a 3-byte id and a 6-byte header; later versions have a
                    // 4-byte id and a 10-byte header.
                    int idLength = version == 2 ? 3 : 4, headLength = version == 2 ? 6 : 10;
                    // A zero byte where an id should start is padding, so reading stops there.
                    while (pos + headLength <= size && body[pos] != 0)
                    {
                        string id = Encoding.ASCII.GetString(body, pos, idLength);
                        // The frame size is three big-endian bytes in v2.2, synchsafe in v2.4 and
                        // plain big-endian in v2.3.
                        int length = version == 2 ? BigEndian(body, pos + 3, 3) : version == 4 ? Synchsafe(body, pos + 4) : BigEndian(body, pos + 4, 4);
                        int start = pos + headLength;
                        // A frame whose length is zero or runs past the data read ends the loop
                        // and keeps what was found so far.
                        if (length <= 0 || length > size - start) break;
                        if (id == "TPE1" || id == "TP1") artist = FrameText(body, start, length);
                        else if (id == "TIT2" || id == "TT2") title = FrameText(body, start, length);
                        pos = start + length;
                    }
                    // Only when the v2 tag gave neither field does the end of the file get checked
                    // for an ID3v1 tag.
                    if (!string.IsNullOrEmpty(artist) || !string.IsNullOrEmpty(title)) return;
                }
                // An ID3v1 tag is the last 128 bytes starting "TAG": title at offset 3 and artist
                // at offset 33, 30 bytes each, padded with NULs or spaces.
                if (stream.Length < 128) return;
                var tail = new byte[128];
                stream.Seek(-128, SeekOrigin.End);
                if (stream.Read(tail, 0, 128) == 128 && tail[0] == 'T' && tail[1] == 'A' && tail[2] == 'G')
                {
                    var latin = Encoding.GetEncoding(28591);
                    title = latin.GetString(tail, 3, 30).TrimEnd('\0', ' ');
                    artist = latin.GetString(tail, 33, 30).TrimEnd('\0', ' ');
                }
            }
        }

        /// <summary>
        /// Seven bits per byte. For example, bytes 00 00 02 01 give 2&lt;&lt;7 | 1 = 257.
        /// </summary>
        static int Synchsafe(byte[] b, int at) { return (b[at] & 0x7F) << 21 | (b[at + 1] & 0x7F) << 14 | (b[at + 2] & 0x7F) << 7 | (b[at + 3] & 0x7F); }

        /// <summary>
        /// For example, bytes 00 01 00 with count 3 give 256.
        /// </summary>
        static int BigEndian(byte[] b, int at, int count)
        {
            int v = 0;
            for (int i = 0; i < count; i++) v = v << 8 | b[at + i];
            return v;
        }

        static string FrameText(byte[] body, int start, int length)
        {
            // A frame needs the encoding byte plus at least one byte of text.
            if (length < 2) return null;
            Encoding encoding;
            int skip = 1;
            // The first byte picks the encoding: 1 is UTF-16 with a byte-order mark, 2 is
            // big-endian UTF-16, 3 is UTF-8, and anything else is read as a single-byte encoding.
            switch (body[start])
            {
                case 1:
                    bool bigEndian = length >= 3 && body[start + 1] == 0xFE && body[start + 2] == 0xFF;
                    encoding = bigEndian ? Encoding.BigEndianUnicode : Encoding.Unicode;
                    // Skips the two byte-order-mark bytes as well as the encoding byte when a mark
                    // is present.
                    if (length >= 3 && (bigEndian || body[start + 1] == 0xFF && body[start + 2] == 0xFE)) skip = 3;
                    break;
                case 2: encoding = Encoding.BigEndianUnicode; break;
                case 3: encoding = Encoding.UTF8; break;
                default: encoding = Encoding.GetEncoding(28591); break;
            }
            string text = encoding.GetString(body, start + skip, length - skip);
            // Text is cut at the first NUL, which drops terminators and any further strings in the
            // frame.
            int nul = text.IndexOf('\0');
            return (nul >= 0 ? text.Substring(0, nul) : text).Trim();
        }

        /// <summary>Lowercase hex MD5 of the first <paramref name="limit"/> bytes (all of them when negative), as rclone reports md5.</summary>
        static string Md5Hex(string path, long limit, CancellationToken token)
        {
            using (var md5 = MD5.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920, FileOptions.SequentialScan))
            {
                var buffer = new byte[81920];
                // A negative limit reads to the end of the file; otherwise at most limit bytes are
                // hashed.
                long left = limit < 0 ? long.MaxValue : limit;
                int read;
                while (left > 0 && (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
                {
                    // Cancellation throws here, and HashOrSkip turns that into null without
                    // counting a skip.
                    token.ThrowIfCancellationRequested();
                    md5.TransformBlock(buffer, 0, read, null, 0);
                    left -= read;
                }
                // The empty final block closes the hash over the bytes already fed in.
                md5.TransformFinalBlock(buffer, 0, 0);
                // Lowercase hex without dashes, the same form ListRemote gives rclone's md5, so
                // local and cloud hashes group together.
                return BitConverter.ToString(md5.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        static string HashOrSkip(string path, long limit, DupeScanResult result, CancellationToken token)
        {
            try { return Md5Hex(path, limit, token); }
            catch (OperationCanceledException) { return null; }
            catch (Exception ex)
            {
                // Only access failures count as skipped; anything else propagates out of the scan.
                if (!DiskAnalyzer.IsAccessFailure(ex)) throw;
                result.SkippedCount++;
                return null;
            }
        }

        // ---- rclone ----

        static string RcloneExe()
        {
            // A copy beside the program wins; otherwise the bare name lets process start search
            // the PATH.
            string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rclone.exe");
            return File.Exists(beside) ? beside : "rclone";
        }

        /// <summary>Runs rclone and returns its standard output, or null when it is missing, fails,
        /// times out or is cancelled (the child is killed then).</summary>
        static string RunRclone(string arguments, int timeoutMs, CancellationToken token)
        {
            try
            {
                var info = new ProcessStartInfo(RcloneExe(), arguments)
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
                };
                using (var process = Process.Start(info))
                using (token.Register(() => { try { process.Kill(); } catch (Exception) { } }))
                {
                    // Both streams are drained asynchronously while waiting, so a full pipe cannot
                    // stall rclone.
                    var output = process.StandardOutput.ReadToEndAsync();
                    var errors = process.StandardError.ReadToEndAsync();
                    // On timeout the child is killed and null is returned. Timeout.Infinite waits
                    // until exit or cancellation.
                    if (!process.WaitForExit(timeoutMs))
                    {
                        try { process.Kill(); } catch (Exception) { }
                        return null;
                    }
                    // The second, untimed wait lets the redirected streams finish before their
                    // text is read.
                    process.WaitForExit();
                    output.Wait(); errors.Wait();
                    // A nonzero exit or a cancel during the run gives null, so callers cannot tell
                    // a failure from an empty listing.
                    return process.ExitCode == 0 && !token.IsCancellationRequested ? output.Result : null;
                }
            }
            catch (Exception ex)
            {
                // These failures, such as rclone not being found, become null; any other exception
                // is rethrown.
                if (ex is Win32Exception || ex is InvalidOperationException || ex is IOException || ex is AggregateException) return null;
                throw;
            }
        }

        static List<Entry> ListRemote(string root, bool locked, CancellationToken token)
        {
            // Recursive listing of files only, with MD5 hashes. The infinite timeout means only
            // cancellation or rclone exiting ends it.
            string json = RunRclone("lsjson -R --hash --hash-type md5 --files-only \"" + root + "\"", Timeout.Infinite, token);
            if (json == null) return null;
            List<RcloneJsonEntry> listed;
            try
            {
                // The simple dictionary format reads rclone's Hashes object as a name-to-value
                // map.
                var serializer = new DataContractJsonSerializer(typeof(List<RcloneJsonEntry>), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    listed = (List<RcloneJsonEntry>)serializer.ReadObject(stream);
            }
            catch (System.Runtime.Serialization.SerializationException) { return null; }
            // "remote:" or a path ending in "/" is used as is; otherwise a slash is added. For
            // example, "gd:Photos" becomes "gd:Photos/".
            string prefix = root.EndsWith(":") || root.EndsWith("/") ? root : root + "/";
            var entries = new List<Entry>();
            foreach (var e in listed ?? new List<RcloneJsonEntry>())
            {
                if (e == null || e.IsDir || string.IsNullOrEmpty(e.Path)) continue;
                string path = prefix + e.Path;
                int slash = path.LastIndexOf('/');
                // A path with no slash, such as "gd:a.txt", takes the prefix as its folder.
                string folder = slash >= 0 ? path.Substring(0, slash) : prefix;
                string md5;
                DateTimeOffset modified;
                // Cloud names may hold characters that Path.GetExtension refuses on Windows.
                string name = e.Name ?? e.Path.Substring(e.Path.LastIndexOf('/') + 1);
                // For example, "song.MP3" gives ".mp3", ".profile" gives ".profile", and "file."
                // gives an empty extension.
                int dot = name.LastIndexOf('.');
                entries.Add(new Entry
                {
                    Path = path, Name = name, Folder = folder,
                    Extension = dot >= 0 && dot < name.Length - 1 ? name.Substring(dot).ToLowerInvariant() : "", Size = e.Size,
                    ModifiedUtc = DateTimeOffset.TryParse(e.ModTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out modified) ? modified.UtcDateTime : DateTime.MinValue,
                    Hash = e.Hashes != null && e.Hashes.TryGetValue("md5", out md5) && !string.IsNullOrEmpty(md5) ? md5.ToLowerInvariant() : null,
                    Locked = locked, Cloud = true
                });
            }
            return entries;
        }

        // ---- Sources ----

        internal static List<ScanFolderEntry> DetectAllSources()
        {
            var found = new List<ScanFolderEntry>();
            bool driveFsInstalled = false;
            // Any failure here just means the DriveFS folder is treated as absent.
            try { driveFsInstalled = Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "DriveFS")); }
            catch (Exception) { }
            DriveInfo[] drives;
            try { drives = DriveInfo.GetDrives(); } catch (Exception) { drives = new DriveInfo[0]; }
            foreach (var drive in drives)
            {
                try
                {
                    // Only ready fixed and removable drives are offered; network, optical and
                    // unready drives are left out.
                    if (!drive.IsReady || (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable)) continue;
                    string root = drive.RootDirectory.FullName;
                    string label = drive.VolumeLabel;
                    string free = Readings.FormatBytes(drive.AvailableFreeSpace);
                    string myDrive = Path.Combine(root, "My Drive");
                    // A drive counts as DriveFS when its label contains the text, or when the
                    // DriveFS folder exists and the drive has a My Drive folder.
                    bool isDriveFs = (label ?? "").IndexOf("Google Drive", StringComparison.OrdinalIgnoreCase) >= 0
                        || (driveFsInstalled && Directory.Exists(myDrive));
                    if (isDriveFs)
                        found.Add(new ScanFolderEntry { Path = Directory.Exists(myDrive) ? myDrive : root, IsDriveFs = true,
                            Label = "Google Drive (DriveFS) " + root + " (" + free + " free)", State = FolderProtectionState.Normal });
                    else
                        found.Add(new ScanFolderEntry { Path = root, State = FolderProtectionState.Normal,
                            Label = root + "  " + (string.IsNullOrEmpty(label) || label == root ? "Local Disk" : label) + " (" + drive.DriveFormat + ", " + free + " free)" });
                }
                catch (Exception) { }
            }
            try
            {
                // Each line of the long listing is "name: type". A missing rclone gives null, so
                // no remotes are added.
                string remotes = RunRclone("listremotes --long", 10000, CancellationToken.None);
                foreach (var line in (remotes ?? "").Split('\n'))
                {
                    int colon = line.IndexOf(':');
                    if (colon <= 0) continue;
                    // The name keeps its colon, so it can be passed straight to rclone as a root
                    // path.
                    string name = line.Substring(0, colon + 1).Trim();
                    string type = line.Substring(colon + 1).Trim();
                    found.Add(new ScanFolderEntry { Path = name, IsCloudRclone = true, State = FolderProtectionState.Normal,
                        Label = "rclone: " + name + (type.Length > 0 ? " (" + type + ")" : "") });
                }
            }
            catch (Exception) { }
            return found;
        }

        // ---- Actions ----

        internal static void SwapReference(List<DupeItem> items, DupeItem newReference)
        {
            // Nothing happens when the row is already a reference or is not in the list.
            if (items == null || newReference == null || newReference.IsReference || !items.Contains(newReference)) return;
            var group = items.Where(i => i.GroupId == newReference.GroupId).ToList();
            foreach (var row in group)
                if (!row.IsLockedReference) row.IsReference = false;
            newReference.IsReference = true;
            // Unchecked, so the new reference is never deleted along with the marked rows.
            newReference.Checked = false;
            // The new reference heads its group's rows, so FirstOrDefault(IsReference) picks it.
            int head = items.IndexOf(group[0]);
            items.Remove(newReference);
            // The row is removed first, then inserted where the group's first row was, putting it
            // ahead of that row.
            items.Insert(head, newReference);
            foreach (var row in group)
            {
                bool isReference = row.IsReference;
                // Deltas are recomputed against the new reference.
                row.SizeDelta = isReference ? "Reference" : SizeDelta(row.Size - newReference.Size);
                row.TimeDelta = isReference ? "Reference" : TimeDelta(row.ModifiedUtc - newReference.ModifiedUtc);
                if (isReference) row.MatchPercent = 100;
                else if (newReference.PerceptualHash != 0 || row.PerceptualHash != 0) row.MatchPercent = PictureScore(newReference.PerceptualHash, row.PerceptualHash);
            }
        }

        internal static bool DeleteItemSafely(DupeItem item, bool permanent)
        {
            if (item == null) return false;
            try
            {
                if (item.IsCloudRclone)
                    // The Drive backend moves to its trash unless told otherwise.
                    return RunRclone("deletefile \"" + item.Path + "\"" + (permanent ? " --drive-use-trash=false" : ""), Timeout.Infinite, CancellationToken.None) != null;
                // A path that is already gone reports false rather than success.
                if (!File.Exists(item.Path) && !Directory.Exists(item.Path)) return false;
                if (permanent)
                {
                    // Folders are deleted recursively; a folder row stands for its whole tree.
                    if (Directory.Exists(item.Path)) Directory.Delete(item.Path, true);
                    else File.Delete(item.Path);
                }
                else if (!WindowsRecycle.Send(item.Path, IntPtr.Zero)) return false;
                // Like CleanupScanner.Recycle, success is judged by the item being gone.
                return !File.Exists(item.Path) && !Directory.Exists(item.Path);
            }
            catch (Exception ex)
            {
                // Access, Win32 and COM failures give false; anything else propagates.
                if (!DiskAnalyzer.IsAccessFailure(ex) && !(ex is Win32Exception) && !(ex is COMException)) throw;
                return false;
            }
        }

        internal static bool ReplaceWithHardlink(DupeItem duplicate, DupeItem reference, out string error)
        {
            error = null;
            string temp = null;
            try
            {
                // Null rows and the type checks below fill error with a reason instead of
                // throwing.
                if (duplicate == null || reference == null) { error = "The group has no reference file"; return false; }
                if (duplicate.IsCloudRclone || reference.IsCloudRclone || duplicate.IsFolder || reference.IsFolder)
                { error = "Hardlinks work only for local files"; return false; }
                if (!File.Exists(duplicate.Path) || !File.Exists(reference.Path)) { error = "File not found: " + Path.GetFileName(File.Exists(duplicate.Path) ? reference.Path : duplicate.Path); return false; }
                // Fuzzy modes and preloaded rows can pair files that are not identical; linking
                // those would lose the copy's data, so the bytes are compared every time.
                if (!SameContents(duplicate.Path, reference.Path)) { error = "Contents differ from the reference: " + Path.GetFileName(duplicate.Path); return false; }
                // The link is made beside the duplicate, so File.Replace stays within one folder.
                // CreateHardLinkW fails when the reference is on another volume.
                temp = Path.Combine(Path.GetDirectoryName(duplicate.Path) ?? "", Path.GetFileName(duplicate.Path) + "." + Guid.NewGuid().ToString("N") + ".hltmp");
                if (!CreateHardLinkW(temp, reference.Path, IntPtr.Zero))
                {
                    error = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                    // Nothing was created, so the finally block has no temporary file to remove.
                    temp = null;
                    return false;
                }
                var attributes = File.GetAttributes(duplicate.Path);
                // Read-only is cleared for the replace and restored if the replace fails.
                if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(duplicate.Path, attributes & ~FileAttributes.ReadOnly);
                // With no backup name, the duplicate is simply overwritten by the link that points
                // at the reference's data.
                try { File.Replace(temp, duplicate.Path, null); }
                catch (Exception) { File.SetAttributes(duplicate.Path, attributes); throw; }
                // The temporary name no longer exists after the replace, so clearing it stops the
                // finally block from touching it.
                temp = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            finally
            {
                // Removes the temporary link whenever a step after creating it failed.
                try { if (temp != null && File.Exists(temp)) File.Delete(temp); } catch (Exception) { }
            }
        }

        static bool SameContents(string a, string b)
        {
            using (var first = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var second = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Different lengths settle the answer without reading any bytes.
                if (first.Length != second.Length) return false;
                var x = new byte[65536];
                var y = new byte[65536];
                int read;
                while ((read = first.Read(x, 0, x.Length)) > 0)
                {
                    int got = 0;
                    // The second stream is read until it supplies as many bytes as the first did,
                    // since Read may return fewer. An early end means the files differ.
                    while (got < read) { int n = second.Read(y, got, read - got); if (n <= 0) return false; got += n; }
                    for (int i = 0; i < read; i++) if (x[i] != y[i]) return false;
                }
                return true;
            }
        }

        // ---- Ignore list: one pair a line, the two paths sorted, beside settings.ini ----

        static string IgnorePath()
        {
            // Stored under the local application data folder, in the PcMaintenance folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PcMaintenance", "duplicate-ignore.txt");
        }

        static string PairKey(string a, string b)
        {
            a = a ?? ""; b = b ?? "";
            // The smaller path comes first, ignoring case, so either order gives the same key. For
            // example, ("b", "A") gives "A\tb".
            return StringComparer.OrdinalIgnoreCase.Compare(a, b) <= 0 ? a + "\t" + b : b + "\t" + a;
        }

        static HashSet<string> LoadIgnored()
        {
            // Case-insensitive, matching PairKey's ordering.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            lock (IgnoreLock)
            {
                try
                {
                    string path = IgnorePath();
                    if (File.Exists(path))
                        foreach (var line in File.ReadAllLines(path))
                        {
                            var parts = line.Split('\t');
                            // Lines that do not split into exactly two paths are ignored; valid
                            // ones are rebuilt through PairKey.
                            if (parts.Length == 2) set.Add(PairKey(parts[0], parts[1]));
                        }
                }
                catch (Exception ex) { if (!DiskAnalyzer.IsAccessFailure(ex)) throw; }
            }
            return set;
        }

        static void SaveIgnored(IEnumerable<string> pairs)
        {
            // Writes every pair, one per line, as a whole-file replacement.
            SettingsStore.WriteReplacing(IgnorePath(), string.Concat(pairs.Select(pair => pair + Environment.NewLine)));
        }

        internal static void AddIgnoredPair(string referencePath, string duplicatePath)
        {
            lock (IgnoreLock)
            {
                try
                {
                    var set = LoadIgnored();
                    // The file is rewritten only when the pair is new.
                    if (set.Add(PairKey(referencePath, duplicatePath))) SaveIgnored(set);
                }
                catch (Exception) { }
            }
        }

        internal static void ClearIgnoreList()
        {
            lock (IgnoreLock)
            {
                // Writing an empty file empties the list; failures are ignored, as in
                // AddIgnoredPair.
                try { SaveIgnored(new string[0]); }
                catch (Exception) { }
            }
        }
    }
}
