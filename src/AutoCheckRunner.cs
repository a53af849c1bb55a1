/*
 * Runs one Auto check and re-checks its saved duplicates. Run walks each scan root with an explicit
 * stack, passing by links, cloud placeholders, system and protected folders, hard-linked files and
 * files with extra data streams, and records each one through AutoCheckFindings.Skip. It hashes
 * only files whose size another file shares, with a streaming SHA-256, groups the equal ones
 * through DuplicatePlanner.Group, optionally counts old temporary files with the Safe cleanup rules,
 * and ends with Finish. Read failures become skips or gaps; only cancellation is thrown. Verify
 * hashes the saved copies again and returns the groups whose copies are all still there. Nothing
 * here touches a window, so the scheduled run can use it without a desktop. The reparse tag, the
 * hard-link count and the stream list come from kernel32; where those calls are missing the check
 * treats every reparse point as a link, every file as having one name and no extra streams.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace PcMaintenance
{
    internal static class AutoCheckRunner
    {
        /// <summary>A check stops reading after this many files and reports the limit as a gap.</summary>
        internal const int FileLimit = 500000;
        // The Safe cleanup window's shortest minimum age, and the age the Dashboard describes.
        private const int JunkAgeDays = 7;
        private const int ProgressMilliseconds = 250;
        private const int BufferSize = 65536;

        /// <summary>
        /// True for an accessible local folder or drive outside Windows-managed and protected
        /// locations. Never throws: any failure to look at the path means no.
        /// </summary>
        internal static bool IsScannable(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) return false;
                if (!Directory.Exists(path) || !IsLocal(path) || IsProtectedLocation(path)) return false;
                if (!IsDriveRoot(path))
                {
                    FileAttributes attributes = File.GetAttributes(path);
                    if (SkipReasons.ForAttributes(attributes, ReparseTag(path, attributes)) != null) return false;
                }
                // The first step of a listing shows whether the folder can be read at all.
                using (var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator()) entries.MoveNext();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A folder whose first segment after the drive is a Windows-managed one (the Safe cleanup
        /// rules' list), or one inside the user's AppData. A whole drive is not protected here, so
        /// "D:\" can be checked, and neither is the Users folder, which holds the profiles a drive
        /// check walks through.
        /// </summary>
        internal static bool IsProtectedLocation(string path)
        {
            string clean = (path ?? "").Trim();
            if (SafeCleanupRules.IsDriveRoot(clean)) return false;
            string root = Path.GetPathRoot(clean) ?? "";
            string rest = clean.Substring(root.Length).Trim('\\', '/');
            if (rest.Length == 0) return false;
            // Asked for a path one level down, the rules judge only the first folder, which leaves
            // out their rule for the Users folder itself.
            if (SafeCleanupRules.IsProtected(rest + "\\x")) return true;
            foreach (var appData in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
            {
                string folder = Environment.GetFolderPath(appData);
                if (folder.Length > 0 && AutoCheckRules.Contains(folder, clean)) return true;
            }
            return false;
        }

        internal static AutoCheckFindings Run(AutoCheckSettings settings, IProgress<string> progress, CancellationToken token)
        {
            var findings = new AutoCheckFindings { ScannedUtc = DateTime.UtcNow };
            var report = new Reporter(progress);
            findings.Roots = AutoCheckRules.ScanRoots(settings.DuplicateFolders, IsProtectedLocation);
            foreach (var folder in AutoCheckRules.ScanRoots(settings.DuplicateFolders, null).Where(IsProtectedLocation))
                findings.Skip(SkipReasons.Protected, folder, true);

            var files = new List<SeenFile>();
            bool limitReached = false;
            foreach (var root in findings.Roots)
            {
                token.ThrowIfCancellationRequested();
                string problem = limitReached ? SkipReasons.Limit : RootProblem(root);
                if (problem != null) { findings.NotChecked.Add(new AutoCheckGap { Reason = problem, Path = root }); continue; }
                limitReached = !Walk(root, findings, files, report, token);
            }

            Compare(findings, files, report, token);
            if (settings.CheckJunk) CheckJunk(findings, report, token);
            findings.Finish();
            return findings;
        }

        /// <summary>
        /// The saved duplicates whose copies still exist unchanged, in saved order, keeping a
        /// group only while at least two of its copies pass. Any file that cannot be read is
        /// dropped; only cancellation is thrown. The findings themselves are not changed.
        /// </summary>
        internal static List<DuplicateFile> Verify(AutoCheckFindings findings, CancellationToken token)
        {
            var verified = new List<DuplicateFile>();
            if (findings == null) return verified;
            foreach (var group in findings.Duplicates.GroupBy(d => d.Group))
            {
                var kept = new List<DuplicateFile>();
                foreach (var saved in group)
                {
                    token.ThrowIfCancellationRequested();
                    if (Unchanged(saved, token)) kept.Add(new DuplicateFile { Group = saved.Group, Path = saved.Path, Length = saved.Bytes });
                }
                if (kept.Count >= 2) verified.AddRange(kept);
            }
            return verified;
        }

        private static bool Unchanged(AutoCheckFinding saved, CancellationToken token)
        {
            try
            {
                var file = new FileInfo(saved.Path);
                if (!file.Exists || file.Length != saved.Bytes) return false;
                if (SkipReasons.ForAttributes(file.Attributes, ReparseTag(saved.Path, file.Attributes)) != null) return false;
                return string.Equals(Hash(saved.Path, token), saved.Hash, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                return false;
            }
        }

        private sealed class SeenFile
        {
            internal string Path;
            internal long Length;
            internal DateTime WrittenUtc;
        }

        /// <summary>Why a whole scan root cannot be walked, or null when it can.</summary>
        private static string RootProblem(string root)
        {
            try
            {
                if (root.Length == 0 || !Directory.Exists(root)) return SkipReasons.Missing;
                if (!IsLocal(root)) return SkipReasons.NotLocal;
                if (IsDriveRoot(root)) return null;
                FileAttributes attributes = File.GetAttributes(root);
                return SkipReasons.ForAttributes(attributes, ReparseTag(root, attributes));
            }
            catch (Exception ex)
            {
                return SkipReasons.ForException(ex, false);
            }
        }

        /// <summary>Walks one root; false when the file limit stopped it.</summary>
        private static bool Walk(string root, AutoCheckFindings findings, List<SeenFile> files, Reporter report, CancellationToken token)
        {
            var pending = new Stack<DirectoryInfo>();
            var visited = new HashSet<string>(StringComparer.Ordinal);
            pending.Push(new DirectoryInfo(root));
            while (pending.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var folder = pending.Pop();
                if (!visited.Add(DiskAnalyzer.FolderKey(folder.FullName)))
                {
                    findings.Skip(SkipReasons.Repeat, folder.FullName, true);
                    continue;
                }
                FileSystemInfo[] children;
                try { children = folder.GetFileSystemInfos(); }
                catch (Exception ex)
                {
                    findings.Skip(SkipReasons.ForException(ex, false), folder.FullName, true);
                    continue;
                }
                foreach (var child in children)
                {
                    token.ThrowIfCancellationRequested();
                    var directory = child as DirectoryInfo;
                    try
                    {
                        FileAttributes attributes = child.Attributes;
                        string reason = SkipReasons.ForAttributes(attributes, ReparseTag(child.FullName, attributes));
                        if (reason == null && directory != null)
                        {
                            // Windows drops a trailing space or dot when it opens a path, so such
                            // a folder would be read as another one.
                            if (child.Name.EndsWith(" ", StringComparison.Ordinal) || child.Name.EndsWith(".", StringComparison.Ordinal)) reason = SkipReasons.Repeat;
                            else if (IsProtectedLocation(child.FullName)) reason = SkipReasons.Protected;
                        }
                        else if (reason == null)
                        {
                            if (LinkCount(child.FullName) > 1) reason = SkipReasons.HardLink;
                            else if (HasStreams(child.FullName)) reason = SkipReasons.Streams;
                        }
                        if (reason != null) { findings.Skip(reason, child.FullName, directory != null); continue; }
                        if (directory != null) { pending.Push(directory); continue; }
                        var file = (FileInfo)child;
                        findings.FilesChecked++;
                        if (file.Length > 0) files.Add(new SeenFile { Path = file.FullName, Length = file.Length, WrittenUtc = file.LastWriteTimeUtc });
                        if (report.Due())
                            report.Say(string.Format(CultureInfo.InvariantCulture, "Checking {0}… {1:N0} files read", root, findings.FilesChecked));
                        if (findings.FilesChecked >= FileLimit)
                        {
                            findings.NotChecked.Add(new AutoCheckGap { Reason = SkipReasons.Limit, Path = root });
                            return false;
                        }
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        findings.Skip(SkipReasons.ForException(ex, false), child.FullName, directory != null);
                    }
                }
            }
            return true;
        }

        /// <summary>Hashes the files that share a size and records the groups of equal ones.</summary>
        private static void Compare(AutoCheckFindings findings, List<SeenFile> files, Reporter report, CancellationToken token)
        {
            var sameSize = files.GroupBy(f => f.Length).Where(g => g.Count() > 1).SelectMany(g => g).ToList();
            report.Say(string.Format(CultureInfo.InvariantCulture, "Comparing {0:N0} files of equal size…", sameSize.Count));
            var candidates = new List<DuplicateCandidate>();
            int done = 0;
            foreach (var file in sameSize)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    string hash = Hash(file.Path, token);
                    // A file that grew, shrank or was saved while it was read is not compared.
                    var after = new FileInfo(file.Path);
                    if (!after.Exists || after.Length != file.Length || after.LastWriteTimeUtc != file.WrittenUtc)
                        findings.Skip(SkipReasons.InUse, file.Path, false);
                    else
                        candidates.Add(new DuplicateCandidate {
                            Path = file.Path, Name = Path.GetFileName(file.Path), Extension = Path.GetExtension(file.Path).TrimStart('.'),
                            Hash = hash, Bytes = file.Length, Modified = file.WrittenUtc.ToLocalTime() });
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    findings.Skip(SkipReasons.ForException(ex, true), file.Path, false);
                }
                done++;
                if (report.Due())
                    report.Say(string.Format(CultureInfo.InvariantCulture, "Comparing files of equal size… {0:N0} of {1:N0}", done, sameSize.Count));
            }
            foreach (var group in DuplicatePlanner.Group(candidates))
                foreach (var copy in group.Copies)
                    findings.Duplicates.Add(new AutoCheckFinding { Group = group.GroupId, Bytes = group.Bytes, Hash = group.Hash, Path = copy.Path });
        }

        /// <summary>
        /// Counts the files in the user's Temp folder that Safe cleanup would offer at its default
        /// age, the same folder the Safe cleanup window opens on.
        /// </summary>
        private static void CheckJunk(AutoCheckFindings findings, Reporter report, CancellationToken token)
        {
            string root = Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            findings.JunkChecked = root;
            if (SafeCleanupRules.RootProblem(root) != null)
            {
                findings.NotChecked.Add(new AutoCheckGap { Reason = SkipReasons.Protected, Path = root });
                return;
            }
            report.Say("Looking for old temporary files in " + root + "…");
            CleanupScan scan;
            try { scan = CleanupScanner.Scan(root, token, SafeCleanupWindow.ScanLimit); }
            catch (Exception ex)
            {
                findings.NotChecked.Add(new AutoCheckGap { Reason = SkipReasons.ForException(ex, false), Path = root });
                return;
            }
            if (scan.Cancelled) throw new OperationCanceledException(token);
            if (scan.LimitReached) findings.NotChecked.Add(new AutoCheckGap { Reason = SkipReasons.Limit, Path = root });
            DateTime now = DateTime.Now;
            var old = scan.Candidates.Where(c => SafeCleanupRules.Eligibility(c, root, now, JunkAgeDays) == null).ToList();
            findings.Junk.Add(new AutoCheckJunk { Root = root, Files = old.Count, Bytes = old.Sum(c => c.Bytes) });
        }

        /// <summary>Streaming SHA-256 as 64 lowercase hex digits, the form UpdateCore.Sha256Hex gives.</summary>
        private static string Hash(string path, CancellationToken token)
        {
            using (SHA256 sha = SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, BufferSize, FileOptions.SequentialScan))
            {
                var buffer = new byte[BufferSize];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, read, null, 0);
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        private static bool IsLocal(string path)
        {
            if (path.StartsWith(@"\\", StringComparison.Ordinal)) return false;
            return new DriveInfo(Path.GetPathRoot(path)).DriveType == DriveType.Fixed;
        }

        private static bool IsDriveRoot(string path)
        {
            string root = Path.GetPathRoot(path) ?? "";
            return path.TrimEnd('\\', '/').Length <= root.TrimEnd('\\', '/').Length;
        }

        /// <summary>Throttles progress lines to one every 250 ms; a null progress hears nothing.</summary>
        private sealed class Reporter
        {
            private readonly IProgress<string> progress;
            private readonly Stopwatch clock = Stopwatch.StartNew();
            private long last = -ProgressMilliseconds;

            internal Reporter(IProgress<string> progress) { this.progress = progress; }

            internal bool Due() { return progress != null && clock.ElapsedMilliseconds - last >= ProgressMilliseconds; }

            internal void Say(string text)
            {
                if (progress == null) return;
                last = clock.ElapsedMilliseconds;
                progress.Report(text);
            }
        }

        #region kernel32

        // Set once a kernel32 call turns out to be missing, so later entries skip the attempt.
        private static bool nativeMissing;
        private static readonly IntPtr InvalidHandle = new IntPtr(-1);

        /// <summary>The reparse tag of an entry that carries the ReparsePoint attribute, else 0.</summary>
        private static uint ReparseTag(string path, FileAttributes attributes)
        {
            if ((attributes & FileAttributes.ReparsePoint) == 0 || nativeMissing) return 0;
            try
            {
                FindData data;
                IntPtr handle = FindFirstFileW(path.TrimEnd('\\', '/'), out data);
                if (handle == InvalidHandle) return 0;
                FindClose(handle);
                return data.Reserved0;
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
            {
                nativeMissing = true;
                return 0;
            }
        }

        private static uint LinkCount(string path)
        {
            if (nativeMissing) return 1;
            try
            {
                // No access rights are asked for: reading the file's information needs none.
                using (SafeFileHandle handle = CreateFileW(path, 0, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.Open, BackupSemantics, IntPtr.Zero))
                {
                    FileInformation information;
                    if (handle.IsInvalid || !GetFileInformationByHandle(handle, out information)) return 1;
                    return information.Links;
                }
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
            {
                nativeMissing = true;
                return 1;
            }
        }

        /// <summary>True when the file has a named data stream besides its unnamed one.</summary>
        private static bool HasStreams(string path)
        {
            if (nativeMissing) return false;
            try
            {
                StreamData data;
                IntPtr handle = FindFirstStreamW(path, 0, out data, 0);
                if (handle == InvalidHandle) return false;
                try { return !string.Equals(data.Name, "::$DATA", StringComparison.OrdinalIgnoreCase) || FindNextStreamW(handle, out data); }
                finally { FindClose(handle); }
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
            {
                nativeMissing = true;
                return false;
            }
        }

        private const uint BackupSemantics = 0x02000000;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FindData
        {
            internal uint Attributes;
            internal System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
            internal uint SizeHigh, SizeLow;
            /// <summary>Holds the reparse tag when the entry is a reparse point.</summary>
            internal uint Reserved0, Reserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] internal string Name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] internal string AlternateName;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FileInformation
        {
            internal uint Attributes;
            internal System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
            internal uint VolumeSerial, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StreamData
        {
            internal long Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 296)] internal string Name;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr FindFirstFileW(string path, out FindData data);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FindClose(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFileW(string path, uint access, FileShare share, IntPtr security, FileMode disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInformation information);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr FindFirstStreamW(string path, int level, out StreamData data, uint flags);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool FindNextStreamW(IntPtr handle, out StreamData data);

        #endregion
    }
}
