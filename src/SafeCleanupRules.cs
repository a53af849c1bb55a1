/*
 * Decides which files under a chosen folder may be moved to the Recycle Bin by applying string
 * rules to normalized paths, without touching the file system. Plan is the entry point. It rejects
 * a bad root or a wrong confirmation word before looking at any candidate, then passes each
 * distinct candidate to Eligibility, which runs the smaller path checks in a fixed order. Every
 * check goes through Normalize, so comparisons ignore case and treat both slash kinds alike. The
 * class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PcMaintenance
{
    internal static class SafeCleanupRules
    {
        internal const string ConfirmationPhrase = "RECYCLE";
        private static readonly string[] TempExtensions = { ".tmp", ".temp", ".chk", ".dmp" };
        private static readonly string[] SystemFolders = { "windows", "program files", "program files (x86)", "programdata", "system volume information", "$recycle.bin", "boot", "recovery" };
        private static readonly string[] ProfileContainers = { "users" };

        /// <summary>
        /// Null becomes empty, and trailing slashes are dropped, so " C:\Temp\ " becomes "c:/temp".
        /// </summary>
        internal static string Normalize(string path)
        {
            return (path ?? string.Empty).Trim().Replace('\\', '/').TrimEnd('/').ToLowerInvariant();
        }

        internal static bool IsWithin(string root, string path)
        {
            string cleanRoot = Normalize(root);
            string cleanPath = Normalize(path);
            if (cleanRoot.Length == 0 || cleanPath.Length == 0) return false;
            // Appending "/" stops root "c:/temp" from matching "c:/temporary/a.tmp", and a path
            // equal to the root counts as inside it.
            return string.Equals(cleanPath, cleanRoot, StringComparison.Ordinal) || cleanPath.StartsWith(cleanRoot + "/", StringComparison.Ordinal);
        }

        internal static bool IsDriveRoot(string path)
        {
            var cleanRoot = Normalize(path);
            // Because Normalize strips the trailing slash, "D:\" becomes "d:" and counts as a
            // drive root, while "d:/x" does not.
            return cleanRoot.Length == 2 && char.IsLetter(cleanRoot[0]) && cleanRoot[1] == ':';
        }

        internal static bool IsProtected(string path)
        {
            var cleanPath = Normalize(path);
            // The drive prefix is removed so that only the first folder is compared, so
            // "C:\Windows\Temp" yields "windows". An empty first segment, as with a bare drive or
            // a path starting with a slash, counts as protected.
            if (cleanPath.Length >= 2 && char.IsLetter(cleanPath[0]) && cleanPath[1] == ':') cleanPath = cleanPath.Substring(2).TrimStart('/');
            var firstSeparator = cleanPath.IndexOf('/');
            string first = firstSeparator < 0 ? cleanPath : cleanPath.Substring(0, firstSeparator);
            // Only "users" itself is protected, and paths below it such as "users/x/temp" pass
            // this check.
            return first.Length == 0 || SystemFolders.Contains(first, StringComparer.Ordinal) || (cleanPath == first && ProfileContainers.Contains(first, StringComparer.Ordinal));
        }

        internal static string FileName(string path)
        {
            var clean = Normalize(path);
            var separator = clean.LastIndexOf('/');
            return separator < 0 ? clean : clean.Substring(separator + 1);
        }

        internal static bool IsTempFile(string path)
        {
            var name = FileName(path);
            var dot = name.LastIndexOf('.');
            // Requiring dot > 0 means a name like ".tmp" is not treated as temporary, and because
            // Normalize lowercases, ".TMP" matches.
            return dot > 0 && TempExtensions.Contains(name.Substring(dot), StringComparer.Ordinal);
        }

        internal static bool IsOldEnough(DateTime modified, DateTime now, int minimumAgeDays)
        {
            // With a minimum of 7 days, a file modified 6.5 days ago gives 6.5 and is refused, and
            // a future date gives a negative value.
            return (now - modified).TotalDays >= minimumAgeDays;
        }

        internal static string RootProblem(string root)
        {
            if (Normalize(root).Length == 0) return "Choose a folder to clean.";
            if (IsDriveRoot(root)) return "Choose a folder, not a whole drive.";
            if (IsProtected(root)) return "The selected folder is a protected system location.";
            return null;
        }

        /// <summary>
        /// Returns the first failing reason in check order, or null when the file may be recycled.
        /// </summary>
        internal static string Eligibility(CleanupCandidate candidate, string root, DateTime now, int minimumAgeDays)
        {
            if (candidate == null || Normalize(candidate.Path).Length == 0) return "No path";
            if (!IsWithin(root, candidate.Path)) return "Outside the chosen folder";
            if (candidate.IsReparsePoint) return "Link or junction";
            if (IsProtected(candidate.Path)) return "Protected location";
            if (!IsTempFile(candidate.Path)) return "Not a temporary file type";
            if (!IsOldEnough(candidate.Modified, now, minimumAgeDays)) return "Modified in the last " + minimumAgeDays + " days";
            return null;
        }

        internal static CleanupPlan Plan(IEnumerable<CleanupCandidate> candidates, string root, DateTime now, int minimumAgeDays, string typedConfirmation)
        {
            var plan = new CleanupPlan();
            var problem = RootProblem(root);
            if (problem != null) { plan.Reason = problem; return plan; }
            // The word must match exactly, including case, and because this runs before
            // enumeration, a refused plan lists no files.
            if (!string.Equals(typedConfirmation ?? string.Empty, ConfirmationPhrase, StringComparison.Ordinal)) { plan.Reason = "Type RECYCLE to confirm. Nothing was moved."; return plan; }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var candidate in candidates ?? Enumerable.Empty<CleanupCandidate>())
            {
                // Duplicates are detected after normalizing, so "C:\a.tmp" and "c:/A.TMP" count
                // once, and the later copy is dropped without being added to Skipped.
                if (candidate == null || !seen.Add(Normalize(candidate.Path))) continue;
                if (Eligibility(candidate, root, now, minimumAgeDays) != null) { plan.Skipped.Add(candidate.Path); continue; }
                plan.Approved.Add(candidate.Path); plan.ApprovedBytes += candidate.Bytes;
            }
            // Allowed stays false unless at least one file was approved.
            if (plan.Approved.Count == 0) { plan.Reason = "No files match the cleanup rules."; return plan; }
            plan.Allowed = true;
            plan.Reason = "Ready: " + plan.Approved.Count + " temporary files to move to the Recycle Bin.";
            return plan;
        }
    }
}
