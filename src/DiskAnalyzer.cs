/*
 * Builds an in-memory report of disk usage under a chosen folder. It walks each top-level child
 * folder with its own stack and credits every file below it to that folder's totals. It also fills
 * the scan-wide totals by category and age, and keeps only the largest files. A WalkState instance
 * carries the cancellation token, progress sink, the fixed "now" and the set of visited folders
 * through the whole walk. Links, folders already seen and entries that fail with IO or access
 * errors are counted as skipped rather than aborting the scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PcMaintenance
{
    internal sealed class StorageFile
    {
        internal string Path;
        internal long Bytes;
        internal DateTime Modified;
        internal string Category;
    }

    internal sealed class StorageFolder
    {
        internal string Path;
        internal long Bytes;
        internal int Files;
    }

    internal sealed class StorageScan
    {
        internal string Root;
        internal long TotalBytes;
        internal int FileCount;
        internal int SkippedEntries;
        internal bool Cancelled;
        internal readonly List<StorageFolder> Folders = new List<StorageFolder>();
        internal readonly List<StorageFile> LargestFiles = new List<StorageFile>();
        /// <summary>
        /// Keys are the category names from Categorize. An entry appears only once a file of that
        /// category has been added.
        /// </summary>
        internal readonly Dictionary<string, long> CategoryBytes = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Seeded in Scan with every key from DiskInsights.AgeOrder, so age totals appear even when
        /// they are zero.
        /// </summary>
        internal readonly Dictionary<string, long> AgeBytes = new Dictionary<string, long>(StringComparer.Ordinal);
    }

    internal static class DiskAnalyzer
    {
        internal const string Documents = "Documents";
        internal const string Pictures = "Pictures";
        internal const string Video = "Video";
        internal const string Audio = "Audio";
        internal const string Archives = "Archives";
        internal const string Programs = "Programs and installers";
        internal const string Other = "Other";

        /// <summary>
        /// Case-insensitive and keyed by extension including the dot. An extension listed under two
        /// categories would go to the one added later.
        /// </summary>
        private static readonly Dictionary<string, string> CategoryByExtension = BuildCategories();

        private static Dictionary<string, string> BuildCategories()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Add(map, Documents, ".doc .docx .pdf .txt .rtf .odt .xls .xlsx .ods .ppt .pptx .csv .md");
            Add(map, Pictures, ".jpg .jpeg .png .gif .bmp .tif .tiff .webp .heic .svg .raw");
            Add(map, Video, ".mp4 .mkv .avi .mov .wmv .flv .webm");
            Add(map, Audio, ".mp3 .wav .flac .aac .ogg .m4a");
            Add(map, Archives, ".zip .rar .7z .tar .gz .cab .iso");
            Add(map, Programs, ".exe .msi .msix .msp .appx");
            return map;
        }

        private static void Add(Dictionary<string, string> map, string category, string extensions)
        {
            foreach (var extension in extensions.Split(' '))
            {
                map[extension] = category;
            }
        }

        internal static string Categorize(string fileName)
        {
            // Only the last extension counts. "Report.PDF" gives ".PDF", which maps to Documents.
            // "backup.tar.gz" gives ".gz", which maps to Archives. "Makefile" has no extension and
            // falls to Other.
            var extension = Path.GetExtension(fileName ?? string.Empty);
            string category;
            if (string.IsNullOrEmpty(extension) || !CategoryByExtension.TryGetValue(extension, out category))
            {
                return Other;
            }
            return category;
        }

        // Walks a disk with an explicit stack and builds the whole report in memory.
        // Nothing here deletes, moves, or renames anything: this function only reads
        // enumeration results and file metadata.
        internal static StorageScan Scan(string root, int topFiles, CancellationToken token, IProgress<int> progress)
        {
            // Passes local time once, so every file's age bucket is measured against the same
            // instant.
            return Scan(root, topFiles, token, progress, DateTime.Now);
        }

        /// <summary>
        /// A cancelled scan is not an exception: the partial report is returned with Cancelled set.
        /// </summary>
        internal static StorageScan Scan(string root, int topFiles, CancellationToken token,
            IProgress<int> progress, DateTime now)
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                throw new ArgumentException("A folder path is required.", "root");
            }
            if (topFiles < 1)
            {
                throw new ArgumentOutOfRangeException("topFiles", "At least one file must be requested.");
            }
            var start = new DirectoryInfo(root);
            if (!start.Exists)
            {
                throw new DirectoryNotFoundException("Folder not found: " + root);
            }

            var result = new StorageScan { Root = start.FullName };
            foreach (var age in DiskInsights.AgeOrder)
            {
                result.AgeBytes[age] = 0;
            }

            var state = new WalkState
            {
                Scan = result,
                TopFiles = topFiles,
                Token = token,
                Progress = progress,
                Now = now
            };
            // The root is marked visited up front, so a later path resolving to the same folder
            // key is counted as skipped instead of being walked again.
            state.Visited.Add(FolderKey(start.FullName));

            foreach (var entry in ListChildren(start, result))
            {
                if (state.Cancelled())
                {
                    break;
                }
                if (SkipEntry(entry, result))
                {
                    continue;
                }
                var childDirectory = entry as DirectoryInfo;
                if (childDirectory != null)
                {
                    // Each top-level child folder gets one StorageFolder whose totals cover its
                    // entire subtree.
                    var folder = new StorageFolder { Path = childDirectory.FullName };
                    WalkFolder(childDirectory, folder, state);
                    result.Folders.Add(folder);
                }
                else
                {
                    // Files sitting directly in the scanned folder are not attributed to any
                    // child folder; their bytes still count toward the overall total.
                    AddFile((FileInfo)entry, null, state);
                }
            }

            // Both lists are sorted largest first only here, after the walk. During the walk
            // LargestFiles is unordered.
            result.Folders.Sort(delegate(StorageFolder a, StorageFolder b) { return b.Bytes.CompareTo(a.Bytes); });
            result.LargestFiles.Sort(delegate(StorageFile a, StorageFile b) { return b.Bytes.CompareTo(a.Bytes); });
            // Also catches a cancellation requested after the last check inside the walk.
            if (token.IsCancellationRequested)
            {
                result.Cancelled = true;
            }
            return result;
        }

        /// <summary>
        /// Iterative depth-first walk, so deep trees cannot overflow the call stack. Cancellation
        /// is checked before each directory and each entry, and subfolders are pushed rather than
        /// recursed into.
        /// </summary>
        private static void WalkFolder(DirectoryInfo start, StorageFolder folder, WalkState state)
        {
            var pending = new Stack<DirectoryInfo>();
            pending.Push(start);
            while (pending.Count > 0 && !state.Cancelled())
            {
                var directory = pending.Pop();
                if (!state.Visited.Add(FolderKey(directory.FullName)))
                {
                    // This exact path was already walked elsewhere in the scan.
                    state.Scan.SkippedEntries++;
                    continue;
                }
                foreach (var entry in ListChildren(directory, state.Scan))
                {
                    if (state.Cancelled())
                    {
                        break;
                    }
                    if (SkipEntry(entry, state.Scan))
                    {
                        continue;
                    }
                    var childDirectory = entry as DirectoryInfo;
                    if (childDirectory != null)
                    {
                        // Subfolders are not checked against Visited here. The check happens when
                        // they are popped.
                        pending.Push(childDirectory);
                    }
                    else
                    {
                        AddFile((FileInfo)entry, folder, state);
                    }
                }
            }
        }

        /// <summary>
        /// The enumeration is copied into a list inside the try. If it fails partway, the entries
        /// read so far are kept and the folder adds one to SkippedEntries. Any error other than an
        /// access failure is rethrown.
        /// </summary>
        private static List<FileSystemInfo> ListChildren(DirectoryInfo directory, StorageScan scan)
        {
            var entries = new List<FileSystemInfo>();
            try
            {
                foreach (var entry in directory.EnumerateFileSystemInfos())
                {
                    entries.Add(entry);
                }
            }
            catch (Exception exception)
            {
                if (!IsAccessFailure(exception))
                {
                    throw;
                }
                scan.SkippedEntries++;
            }
            return entries;
        }

        private static bool SkipEntry(FileSystemInfo entry, StorageScan scan)
        {
            try
            {
                // Reparse points such as symbolic links and junctions are skipped, so the walk
                // never follows a link into another tree.
                if ((entry.Attributes & FileAttributes.ReparsePoint) == 0)
                {
                    return false;
                }
            }
            catch (Exception exception)
            {
                // If the attributes cannot be read because of an access failure, control falls
                // through and the entry is skipped and counted like a link.
                if (!IsAccessFailure(exception))
                {
                    throw;
                }
            }
            scan.SkippedEntries++;
            return true;
        }

        private static void AddFile(FileInfo file, StorageFolder folder, WalkState state)
        {
            var scan = state.Scan;
            long length;
            DateTime modified;
            try
            {
                // Length and time are read before any totals change. A failure here leaves the
                // report untouched apart from the skip count.
                length = file.Length;
                modified = file.LastWriteTime;
            }
            catch (Exception exception)
            {
                if (!IsAccessFailure(exception))
                {
                    throw;
                }
                scan.SkippedEntries++;
                return;
            }

            var category = Categorize(file.Name);
            scan.TotalBytes += length;
            scan.FileCount++;
            // Files directly under the scanned root arrive with a null folder and only add to the
            // scan-wide totals.
            if (folder != null)
            {
                folder.Bytes += length;
                folder.Files++;
            }
            long categoryBytes;
            scan.CategoryBytes.TryGetValue(category, out categoryBytes);
            scan.CategoryBytes[category] = categoryBytes + length;
            var age = DiskInsights.AgeBucket(modified, state.Now);
            // The indexer read requires the bucket returned by AgeBucket to already be a key. Scan
            // seeds the keys listed in AgeOrder.
            scan.AgeBytes[age] = scan.AgeBytes[age] + length;

            KeepLargest(scan.LargestFiles, new StorageFile
            {
                Path = file.FullName,
                Bytes = length,
                Modified = modified,
                Category = category
            }, state.TopFiles);

            // Reports the running file count at 500, 1000, 1500 and so on, not on every file.
            if (state.Progress != null && scan.FileCount % 500 == 0)
            {
                state.Progress.Report(scan.FileCount);
            }
        }

        /// <summary>
        /// Keeps the limit largest files seen so far. Until the list is full, every file is added.
        /// After that, a candidate replaces the current smallest only if it is strictly larger.
        /// With limit 3 and sizes [10, 40, 20], a 25-byte file replaces the 10, while another
        /// 10-byte file is dropped, so on ties the earlier file stays.
        /// </summary>
        private static void KeepLargest(List<StorageFile> list, StorageFile candidate, int limit)
        {
            if (list.Count < limit)
            {
                list.Add(candidate);
                return;
            }
            // The list is bounded by topFiles, so this linear scan is constant work per file.
            var smallest = 0;
            for (var i = 1; i < list.Count; i++)
            {
                if (list[i].Bytes < list[smallest].Bytes)
                {
                    smallest = i;
                }
            }
            if (candidate.Bytes > list[smallest].Bytes)
            {
                list[smallest] = candidate;
            }
        }

        /// <summary>
        /// Normalises a path for the Visited set: full path, trailing separators trimmed, then
        /// invariant upper case so comparison ignores case. "C:\Data\" and "c:\data" both become
        /// "C:\DATA". If the path is too long to expand, it is used as given.
        /// </summary>
        internal static string FolderKey(string path)
        {
            string full;
            try
            {
                full = new DirectoryInfo(path).FullName;
            }
            catch (PathTooLongException)
            {
                full = path;
            }
            return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
        }

        internal static bool IsAccessFailure(Exception ex)
        {
            // IOException also covers its derived types, such as DirectoryNotFoundException and
            // PathTooLongException.
            return ex is IOException || ex is UnauthorizedAccessException;
        }

        private sealed class WalkState
        {
            internal StorageScan Scan;
            internal int TopFiles;
            internal CancellationToken Token;
            internal IProgress<int> Progress;
            internal DateTime Now;
            /// <summary>
            /// Ordinal comparison is enough because FolderKey has already upper-cased every key.
            /// </summary>
            internal readonly HashSet<string> Visited = new HashSet<string>(StringComparer.Ordinal);

            /// <summary>
            /// Besides answering, this marks the report cancelled on first detection, so any break
            /// it causes is reflected in the result.
            /// </summary>
            internal bool Cancelled()
            {
                if (!Token.IsCancellationRequested)
                {
                    return false;
                }
                Scan.Cancelled = true;
                return true;
            }
        }
    }
}
