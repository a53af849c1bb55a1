/*
 * Collects the files under a root folder, walking it with an explicit stack instead of recursion,
 * and later moves a caller-approved subset to the Recycle Bin. Scan records each file's path,
 * length and last-write time. Recycle compares those recorded values with the file on disk and
 * keeps any file that is missing, is a reparse point, is marked System, or whose length or
 * timestamp differs. Access failures in either pass are counted or kept; all other exceptions
 * propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PcMaintenance {
/// <summary>Scan and Recycle logic for the Safe Cleanup wizard.</summary>
internal static class CleanupScanner {
    /// <summary>Walks the root, collecting candidates. Skips anything unreadable, does not descend into
    /// reparse points and honours cancellation.</summary>
    internal static CleanupScan Scan(string root, System.Threading.CancellationToken token, int limit) {
        var scan = new CleanupScan();
        var pending = new Stack<DirectoryInfo>();
        // Stops the same folder from being processed twice; a repeat visit only adds to Skipped.
        var visited = new HashSet<string>(StringComparer.Ordinal);
        pending.Push(new DirectoryInfo(root));
        while (pending.Count > 0) {
            if (token.IsCancellationRequested) { scan.Cancelled = true; break; }
            var folder = pending.Pop();
            if (!visited.Add(DiskAnalyzer.FolderKey(folder.FullName))) { scan.Skipped++; continue; }
            FileSystemInfo[] children;
            try { children = folder.GetFileSystemInfos(); }
            catch (Exception ex) {
                // Only failures that IsAccessFailure accepts are absorbed; any other exception is
                // rethrown and ends the scan.
                if (!DiskAnalyzer.IsAccessFailure(ex)) throw;
                scan.Skipped++; continue;
            }
            foreach (var child in children) {
                // Cancellation is also checked for each entry, so a very large folder stops
                // promptly; the break leaves this loop and the outer check then ends the scan.
                if (token.IsCancellationRequested) { scan.Cancelled = true; break; }
                try {
                    bool reparse = (child.Attributes & FileAttributes.ReparsePoint) != 0;
                    var directory = child as DirectoryInfo;
                    // A junction is never traversed, so the scan stays under the root.
                    if (directory != null) { if (!reparse) pending.Push(directory); continue; }
                    var file = (FileInfo)child;
                    scan.Candidates.Add(new CleanupCandidate {
                        Path = file.FullName, Bytes = file.Length,
                        Modified = file.LastWriteTime, IsReparsePoint = reparse });
                    // With a limit of 3, the scan returns as soon as the third file is added and
                    // leaves any stacked folders unvisited; a limit of zero or less returns after
                    // the first file.
                    if (scan.Candidates.Count >= limit) { scan.LimitReached = true; return scan; }
                } catch (Exception ex) {
                    if (!DiskAnalyzer.IsAccessFailure(ex)) throw;
                    scan.Skipped++;
                }
            }
        }
        return scan;
    }

    /// <summary>Moves the approved candidates to the Recycle Bin one at a time, re-checking each one's
    /// size and timestamp first. The first shell failure stops the run; the remaining files are kept.</summary>
    internal static CleanupOutcome Recycle(System.Collections.Generic.IEnumerable<CleanupCandidate> approved, IntPtr owner) {
        var outcome = new CleanupOutcome();
        bool stopped = false;
        foreach (var candidate in approved) {
            try {
                // After one shell failure, every later candidate goes to Kept without being
                // touched.
                if (stopped) { outcome.Kept.Add(candidate.Path); continue; }
                var info = new FileInfo(candidate.Path);
                // The comparison is exact, so a file rewritten to the same length but with a newer
                // timestamp is still kept.
                if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0
                    || (info.Attributes & FileAttributes.System) != 0
                    || info.Length != candidate.Bytes || info.LastWriteTime != candidate.Modified) {
                    outcome.Kept.Add(candidate.Path); continue;
                }
                if (!WindowsRecycle.Send(candidate.Path, owner)) { stopped = true; outcome.Kept.Add(candidate.Path); continue; }
                // A successful Send is not relied on alone; a path counts as moved only if it no
                // longer exists afterwards.
                if (File.Exists(candidate.Path)) outcome.Kept.Add(candidate.Path);
                else { outcome.Moved.Add(candidate.Path); outcome.MovedBytes += candidate.Bytes; }
            } catch (Exception ex) {
                if (!DiskAnalyzer.IsAccessFailure(ex) && !(ex is System.ComponentModel.Win32Exception) &&
                    !(ex is System.Runtime.InteropServices.COMException)) throw;
                outcome.Kept.Add(candidate.Path);
            }
        }
        return outcome;
    }
}
}
