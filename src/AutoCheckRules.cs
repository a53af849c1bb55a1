/*
 * Builds the schtasks argument lists that create, query and delete two scheduled tasks, and quotes
 * those lists into one command line. It also works out which folders a check should scan, turns a
 * finished check's AutoCheckFindings into a short main-window summary and a longer details text,
 * and saves and reloads those findings in a line-based text format. All of it is string and list
 * work with no file or process access, so callers run schtasks and read or write the state file
 * themselves. Serialize and Parse form a pair: Parse accepts only the header and line forms that
 * Serialize writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PcMaintenance
{
    /// <summary>Pure rules for the opt-in check task: no I/O, 64-bit safe.</summary>
    internal static class AutoCheckRules
    {
        /// <summary>
        /// Passed as the /TN value for create, query and delete, so all three act on the same task.
        /// /F makes create replace any existing task of this name.
        /// </summary>
        internal const string TaskName = "EVRIVIK PC Maintenance Auto Check";
        internal const string AutoHealTaskName = "EVRIVIK-AI-Maintenance-AutoHeal";
        /// <summary>
        /// RunArgument and AutoHealArgument must stay equal to the text " --auto-check" and "
        /// --auto-heal" that the two create methods append after the quoted path. Those methods
        /// write the text directly rather than reading these constants.
        /// </summary>
        internal const string RunArgument = "--auto-check";
        internal const string AutoHealArgument = "--auto-heal";
        internal const string ReviewArgument = "--auto-review";
        /// <summary>More than this many days without a check counts as stale.</summary>
        internal const int StaleAfterDays = 14;
        // v2 adds the "junkroot=" marker recording which junk location was checked.
        private const string Header = "EVRIVIK-PC-MAINTENANCE-AUTO-CHECK 2";

        /// <summary>
        /// Schtasks arguments (without the schtasks executable).
        /// Interval: "Daily" or "Weekly" (Day is a schtasks /D name).
        /// </summary>
        internal static string[] CreateTaskArguments(AutoCheckSettings settings, string exePath)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            // The path must be rooted and free of double quotes because Quote wraps it in quotes
            // without escaping. A quote inside the path would end the quoted program path early in
            // the /TR command.
            if (string.IsNullOrWhiteSpace(exePath) || !System.IO.Path.IsPathRooted(exePath) || exePath.IndexOf('"') >= 0)
                throw new ArgumentException("A full path to the application is required.", "exePath");
            // The /TR value is a single string, for example "C:\Tools\app.exe" --auto-check with
            // the quotes included. CommandLine later quotes it again as one argument.
            var args = new List<string> { "/Create", "/F", "/TN", TaskName, "/TR", Quote(exePath) + " --auto-check" };
            // The comparison is exact and case-sensitive. Any Frequency other than "Daily",
            // including "daily" or null, produces a weekly task on settings.Day.
            if (settings.Frequency == "Daily")
                args.AddRange(new[] { "/SC", "DAILY" });
            else
                args.AddRange(new[] { "/SC", "WEEKLY", "/D", settings.Day });
            // /ST needs HH:mm, so Hour 7 and Minute 5 become 07:05. The invariant culture keeps
            // the digits ASCII whatever the user's locale is.
            args.AddRange(new[] { "/ST", settings.Hour.ToString("00", CultureInfo.InvariantCulture) + ":"
                + settings.Minute.ToString("00", CultureInfo.InvariantCulture) });
            return args.ToArray();
        }

        internal static string[] DeleteTaskArguments()
        {
            return new[] { "/Delete", "/F", "/TN", TaskName };
        }

        internal static string[] QueryTaskArguments()
        {
            return new[] { "/Query", "/TN", TaskName };
        }

        internal static string[] CreateAutoHealTaskArguments(string interval, string exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath) || !System.IO.Path.IsPathRooted(exePath) || exePath.IndexOf('"') >= 0)
                throw new ArgumentException("A full path to the application is required.", "exePath");
            var args = new List<string> { "/Create", "/F", "/TN", AutoHealTaskName, "/TR", Quote(exePath) + " --auto-heal" };
            // "Startup" runs at each logon, "Daily" at 09:00 and "Every6Hours" every six hours.
            // Any other value, null included, falls back to every hour.
            if (interval == "Startup") args.AddRange(new[] { "/SC", "ONLOGON" });
            else if (interval == "Daily") args.AddRange(new[] { "/SC", "DAILY", "/ST", "09:00" });
            else if (interval == "Every6Hours") args.AddRange(new[] { "/SC", "HOURLY", "/MO", "6" });
            else args.AddRange(new[] { "/SC", "HOURLY", "/MO", "1" });
            return args.ToArray();
        }
        internal static string[] DeleteAutoHealTaskArguments() { return new[] { "/Delete", "/F", "/TN", AutoHealTaskName }; }
        internal static string[] QueryAutoHealTaskArguments() { return new[] { "/Query", "/TN", AutoHealTaskName }; }

        /// <summary>
        /// Joins the argument arrays above into one command-line string, quoting each element so
        /// the receiving program splits it back into the same array.
        /// </summary>
        internal static string CommandLine(IEnumerable<string> args)
        {
            return string.Join(" ", args.Select(QuoteArgument).ToArray());
        }

        /// <summary>
        /// Quotes by the usual Windows argument-parsing rules. Backslashes are literal unless they
        /// come before a quote, so a run of n backslashes becomes 2n+1 before an embedded quote and
        /// 2n before the closing quote. For example a\"b becomes "a\\\"b", and C:\My Dir\ becomes
        /// "C:\My Dir\\".
        /// </summary>
        internal static string QuoteArgument(string arg)
        {
            if (arg == null) arg = string.Empty;
            // Only a non-empty argument with no space, tab or quote is left bare. Null and empty
            // come out as "" so the argument still takes a place in the command line.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                return arg;
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                // Backslashes are held back until the next character shows whether they come
                // before a quote.
                if (c == '\\') { backslashes++; continue; }
                if (c == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); }
                else { sb.Append('\\', backslashes); sb.Append(c); }
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the last one does not escape the closing quote.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        private static string Quote(string path)
        {
            return "\"" + path + "\"";
        }

        /// <summary>
        /// Distinct, rooted, non-curated roots with nested roots removed so
        /// overlapping configured folders cannot inflate savings. "C:" becomes
        /// "C:\" because the drive-relative path means the current folder there.
        /// </summary>
        internal static List<string> ScanRoots(IEnumerable<string> folders, Func<string, bool> protectedCheck)
        {
            // Drops blank and unrooted entries, trims whitespace and trailing separators, and
            // turns a bare drive such as D: back into D:\. It then removes protected folders and
            // removes duplicates case-insensitively. Sorting by length puts every parent before
            // its children.
            var unique = (folders ?? Enumerable.Empty<string>())
                .Where(f => !string.IsNullOrWhiteSpace(f) && System.IO.Path.IsPathRooted(f))
                .Select(f => f.Trim().TrimEnd('\\', '/'))
                .Select(f => f.Length == 2 && f[1] == ':' ? f + "\\" : f)
                .Where(f => protectedCheck == null || !protectedCheck(f))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(f => f.Length)
                .ToList();
            var roots = new List<string>();
            foreach (var folder in unique)
            {
                // Because parents come first, one pass is enough: it keeps D:\Photos and drops
                // D:\Photos\Trip. D:\Photos2 stays, because Contains needs a separator after the
                // root.
                if (!roots.Any(r => Contains(r, folder))) roots.Add(folder);
            }
            return roots;
        }

        /// <summary>True when path is the root itself or anywhere below it.</summary>
        internal static bool Contains(string root, string path)
        {
            // Trailing separators are trimmed, so C:\ becomes C:, and C:\Data then starts with C:\
            // and counts as inside it. The required separator stops C:\Data from containing
            // C:\Database. Mixed separators within a path are not normalised.
            string r = root.TrimEnd('\\', '/');
            string p = path.TrimEnd('\\', '/');
            return string.Equals(r, p, StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(r + "/", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsStale(AutoCheckFindings findings, DateTime nowUtc)
        {
            // A missing result is always stale. Otherwise a result is stale only after strictly
            // more than 14 days, so a check exactly 14.0 days old still counts as fresh. nowUtc
            // and ScannedUtc must both be UTC for the difference to be correct.
            return findings == null || (nowUtc - findings.ScannedUtc).TotalDays > StaleAfterDays;
        }

        #region Summary and details

        /// <summary>
        /// The standard message in the main window. Findings and failures stay
        /// separate, and an unfinished check never reads as a clean machine.
        /// </summary>
        internal static string Summary(AutoCheckFindings findings)
        {
            // The order of the checks matters: no result, then Failed, then Partial, then found
            // items, then the clean message. As a result, Failed wins even when findings were
            // recorded.
            if (findings == null)
                return "No Auto check has run yet.";
            // Error is read through Length, so it must be non-null here. An empty string means
            // there is no message.
            if (findings.Status == "Failed")
                return "The check did not finish ("
                    + (findings.Error.Length > 0 ? findings.Error : "unknown error")
                    + "). Results are incomplete. Nothing has been removed.";
            // An unfinished check must not read as a clean machine.
            string found = Found(findings);
            // Partial example: GapCount 3 with nothing found gives "No duplicates or junk files
            // were found in the parts that could be checked. Partial check: 3 locations or files
            // could not be checked. Nothing has been removed."
            if (findings.Status == "Partial")
                return (found ?? "No duplicates or junk files were found in the parts that could be checked")
                    + ". Partial check: " + findings.GapCount.ToString("N0", CultureInfo.InvariantCulture)
                    + (findings.GapCount == 1 ? " location or file could not be checked." : " locations or files could not be checked.")
                    + " Nothing has been removed.";
            if (found != null)
                return found + ". Nothing has been removed.";
            return "Complete check: no duplicates or junk files were found.";
        }

        /// <summary>
        /// Returns null rather than an empty string when nothing was found, which is how Summary
        /// tells the two cases apart. Example: 3 extra copies totalling 2048 bytes in 2 groups,
        /// plus 1 junk file of 500 bytes, gives "Found 3 extra duplicate copies (2.0 KB) in 2
        /// groups and 1 old temporary file (500 B)".
        /// </summary>
        private static string Found(AutoCheckFindings findings)
        {
            var parts = new List<string>();
            if (findings.ExtraCopies > 0)
                parts.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0:N0} extra duplicate {1} ({2}) in {3:N0} {4}",
                    findings.ExtraCopies, findings.ExtraCopies == 1 ? "copy" : "copies",
                    FormatBytes(findings.RecoverableBytes),
                    findings.DuplicateGroups, findings.DuplicateGroups == 1 ? "group" : "groups"));
            if (findings.JunkFiles > 0)
                parts.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0:N0} old temporary {1} ({2})",
                    findings.JunkFiles, findings.JunkFiles == 1 ? "file" : "files",
                    FormatBytes(findings.JunkBytes)));
            return parts.Count > 0 ? "Found " + string.Join(" and ", parts.ToArray()) : null;
        }

        /// <summary>Full results for the details dialog. Paths only; never contents.</summary>
        internal static string Details(AutoCheckFindings findings)
        {
            if (findings == null) return "No Auto check has run yet.";
            string nl = "\r\n";
            var sb = new StringBuilder();
            // Any status other than Complete or Partial is described as an error.
            string what = findings.Status == "Complete" ? "everything in scope was checked"
                : findings.Status == "Partial" ? "some locations or files could not be checked, so this is not a clean result"
                : "the check stopped with an error";
            sb.Append("Result: ").Append(findings.Status).Append(" (").Append(what).Append(").").Append(nl);
            // An empty root list prints "no folders" and an empty JunkChecked prints "off", so a
            // check with nothing in scope still shows up in the text.
            sb.Append("Checked for duplicates: ")
                .Append(findings.Roots.Count == 0 ? "no folders" : string.Join("; ", findings.Roots.ToArray())).Append(nl);
            sb.Append("Checked for old temporary files: ")
                .Append(findings.JunkChecked.Length == 0 ? "off" : findings.JunkChecked).Append(nl);
            sb.Append("Files read: ").Append(findings.FilesChecked.ToString("N0", CultureInfo.InvariantCulture)).Append(nl);
            if (findings.Error.Length > 0) sb.Append("Error: ").Append(findings.Error).Append(nl);
            if (findings.NotChecked.Count > 0)
            {
                sb.Append("Not checked:").Append(nl);
                foreach (var gap in findings.NotChecked)
                    sb.Append("  ").Append(gap.Path).Append(" — ").Append(gap.Reason).Append(nl);
            }
            // SkipCounts is split using SkipReasons.IsGap. Reasons it marks as gaps are listed as
            // skipped inside the checked folders, and all others as left out by design.
            var gaps = findings.SkipCounts.Where(s => SkipReasons.IsGap(s.Key)).ToList();
            var exclusions = findings.SkipCounts.Where(s => !SkipReasons.IsGap(s.Key)).ToList();
            if (gaps.Count > 0)
            {
                sb.Append("Skipped inside the checked folders:").Append(nl);
                foreach (var skip in gaps)
                    sb.Append("  ").Append(skip.Key).Append(": ")
                        .Append(skip.Value.ToString("N0", CultureInfo.InvariantCulture)).Append(nl);
            }
            if (exclusions.Count > 0)
            {
                sb.Append("Left out by design:").Append(nl);
                foreach (var skip in exclusions)
                    sb.Append("  ").Append(skip.Key).Append(": ")
                        .Append(skip.Value.ToString("N0", CultureInfo.InvariantCulture)).Append(nl);
            }
            if (findings.SkippedFolders.Count > 0)
            {
                sb.Append("Examples of skipped folders:").Append(nl);
                // Only the first ten skipped folders are shown, however many were saved.
                foreach (var skip in findings.SkippedFolders.Take(10))
                    sb.Append("  ").Append(skip.Path).Append(" — ").Append(skip.Reason).Append(nl);
            }
            // The next-step line ends the text, with no trailing newline.
            sb.Append("Next step: ").Append(NextStep(findings));
            return sb.ToString();
        }

        /// <summary>
        /// Each condition adds its own sentence independently, so several can appear together.
        /// "Nothing to do." appears only when none apply.
        /// </summary>
        internal static string NextStep(AutoCheckFindings findings)
        {
            var steps = new List<string>();
            if (findings.Status == "Failed")
                steps.Add("Run the check again.");
            if (findings.ExtraCopies > 0)
                steps.Add("Review duplicates… shows the exact files; nothing is removed until you tick copies and confirm.");
            if (findings.JunkFiles > 0)
                steps.Add("Review junk files… lists each file; moving them to the Recycle Bin needs the typed word RECYCLE.");
            // The cloud reason must match this literal exactly, either as a NotChecked reason or
            // as a SkipCounts key, or the hint is not shown.
            if (findings.NotChecked.Any(g => g.Reason == "cloud-synced or online-only (OneDrive and similar)")
                || findings.SkipCounts.ContainsKey("cloud-synced or online-only (OneDrive and similar)"))
                steps.Add("Cloud-synced folders such as OneDrive are not checked, because their files may exist only online.");
            if (findings.SkipCounts.ContainsKey("no access"))
                steps.Add("Locations without access were not checked; the app never asks for administrator rights.");
            if (steps.Count == 0)
                steps.Add("Nothing to do.");
            return string.Join(" ", steps.ToArray());
        }

        #endregion

        internal static string FormatBytes(long bytes)
        {
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int s = 0;
            // Divides by 1024 until the value is below 1024 or the unit is TB. So 1536 gives "1.5
            // KB", 1023 stays "1023 B", and sizes past the TB range show as large TB numbers.
            while (v >= 1024 && s < suffix.Length - 1) { v /= 1024; s++; }
            // Plain bytes show no decimal place, and larger units show one.
            return v.ToString(s == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + suffix[s];
        }

        #region State round-trip

        /// <summary>
        /// Writes the header first, then one key=value line per scalar and one tab-separated row
        /// per list item. Each row starts with its tag and puts the path last. Parse rejects a file
        /// whose first line is not exactly Header.
        /// </summary>
        internal static string Serialize(AutoCheckFindings findings)
        {
            string nl = "\r\n";
            var sb = new StringBuilder();
            sb.Append(Header).Append(nl);
            // The "o" round-trip format keeps full precision and the time-zone marker, so Parse
            // restores the same instant.
            sb.Append("scanned=").Append(findings.ScannedUtc.ToString("o", CultureInfo.InvariantCulture)).Append(nl);
            sb.Append("skipped=").Append(findings.Skipped.ToString(CultureInfo.InvariantCulture)).Append(nl);
            sb.Append("status=").Append(findings.Status).Append(nl);
            sb.Append("files=").Append(findings.FilesChecked.ToString(CultureInfo.InvariantCulture)).Append(nl);
            sb.Append("error=").Append(OneLine(findings.Error)).Append(nl);
            sb.Append("junkroot=").Append(findings.JunkChecked).Append(nl);
            foreach (var root in findings.Roots)
                sb.Append("root\t").Append(root).Append(nl);
            foreach (var gap in findings.NotChecked)
                sb.Append("notchecked\t").Append(gap.Reason).Append('\t').Append(gap.Path).Append(nl);
            foreach (var skip in findings.SkipCounts)
                sb.Append("skipcount\t").Append(skip.Key).Append('\t')
                    .Append(skip.Value.ToString(CultureInfo.InvariantCulture)).Append(nl);
            foreach (var skip in findings.SkippedFolders)
                sb.Append("skipfolder\t").Append(skip.Reason).Append('\t').Append(skip.Path).Append(nl);
            // A dup row holds the tag, group, bytes, hash and path. Rows with the same group
            // number form one duplicate set.
            foreach (var d in findings.Duplicates)
                sb.Append("dup\t").Append(d.Group.ToString(CultureInfo.InvariantCulture))
                    .Append('\t').Append(d.Bytes.ToString(CultureInfo.InvariantCulture))
                    .Append('\t').Append(d.Hash).Append('\t').Append(d.Path).Append(nl);
            foreach (var j in findings.Junk)
                sb.Append("junk\t").Append(j.Files.ToString(CultureInfo.InvariantCulture))
                    .Append('\t').Append(j.Bytes.ToString(CultureInfo.InvariantCulture))
                    .Append('\t').Append(j.Root).Append(nl);
            return sb.ToString();
        }

        // An embedded CR/LF/tab in a state field would split the format
        // into rows Parse cannot put back together.
        private static string OneLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
        }

        internal static AutoCheckFindings Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // Splitting on both CR and LF with empty entries removed accepts CRLF or LF line
            // endings and ignores blank lines.
            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The header must match exactly, version number included, or the whole text is
            // rejected.
            if (lines.Length == 0 || lines[0] != Header) return null;
            var findings = new AutoCheckFindings();
            bool sawScan = false, sawStatus = false;
            // Any line that matches no known form makes the whole parse return null, so one
            // damaged row discards everything. Only bad numbers in skipped= and files= are
            // ignored, leaving the default values.
            foreach (var line in lines.Skip(1))
            {
                if (line.StartsWith("scanned=", StringComparison.Ordinal))
                {
                    DateTime dt;
                    if (!DateTime.TryParse(line.Substring(8), CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out dt))
                        return null;
                    // RoundtripKind keeps the Z that a UTC value gets from Serialize, so the value
                    // comes back as UTC and ToUniversalTime leaves it unchanged.
                    findings.ScannedUtc = dt.ToUniversalTime();
                    sawScan = true;
                    continue;
                }
                if (line.StartsWith("skipped=", StringComparison.Ordinal))
                {
                    int count;
                    if (int.TryParse(line.Substring(8), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out count)) findings.Skipped = count;
                    continue;
                }
                if (line.StartsWith("status=", StringComparison.Ordinal))
                {
                    // An unknown status rejects the file rather than being shown. A repeated
                    // status or scanned line simply overwrites the earlier one.
                    if (!AutoCheckStatus.IsKnown(line.Substring(7))) return null;
                    findings.Status = line.Substring(7);
                    sawStatus = true;
                    continue;
                }
                if (line.StartsWith("files=", StringComparison.Ordinal))
                {
                    int count;
                    if (int.TryParse(line.Substring(6), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out count)) findings.FilesChecked = count;
                    continue;
                }
                if (line.StartsWith("error=", StringComparison.Ordinal)) { findings.Error = line.Substring(6); continue; }
                if (line.StartsWith("junkroot=", StringComparison.Ordinal)) { findings.JunkChecked = line.Substring(9); continue; }
                // Splitting on tab always gives at least one element, so parts[0] exists. A path
                // that contains a tab gives too many parts, and the row is rejected.
                var parts = line.Split('\t');
                if (parts[0] == "root" && parts.Length == 2 && System.IO.Path.IsPathRooted(parts[1]))
                { findings.Roots.Add(parts[1]); continue; }
                // notchecked and skipfolder share a shape.
                if ((parts[0] == "notchecked" || parts[0] == "skipfolder") && parts.Length == 3 && parts[1].Length > 0)
                {
                    var list = parts[0] == "notchecked" ? findings.NotChecked : findings.SkippedFolders;
                    list.Add(new AutoCheckGap { Reason = parts[1], Path = parts[2] });
                    continue;
                }
                // A negative or non-numeric count rejects the row. When a reason is repeated, the
                // last count wins.
                if (parts[0] == "skipcount" && parts.Length == 3 && parts[1].Length > 0
                    && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int skipCount)
                    && skipCount >= 0)
                { findings.SkipCounts[parts[1]] = skipCount; continue; }
                // A dup row that fails any check falls through to the final return null rather
                // than being skipped.
                if (parts[0] == "dup" && parts.Length == 5)
                {
                    int group;
                    long bytes;
                    if (int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out group)
                        && long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out bytes)
                        && bytes >= 0 && parts[3].Length > 0
                        && System.IO.Path.IsPathRooted(parts[4]))
                    {
                        findings.Duplicates.Add(new AutoCheckFinding { Group = group, Bytes = bytes, Hash = parts[3], Path = parts[4] });
                        continue;
                    }
                }
                // Junk rows need numeric counts and a rooted path. A row failing these checks also
                // falls through to return null.
                if (parts[0] == "junk" && parts.Length == 4)
                {
                    int files;
                    long bytes;
                    if (int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out files)
                        && long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out bytes)
                        && System.IO.Path.IsPathRooted(parts[3]))
                    {
                        findings.Junk.Add(new AutoCheckJunk { Root = parts[3], Files = files, Bytes = bytes });
                        continue;
                    }
                }
                return null;
            }
            // Both scanned= and status= are required, so a file containing only rows is rejected.
            if (!sawScan || !sawStatus) return null;
            // A group of one copy is not a duplicate.
            var single = new HashSet<int>(findings.Duplicates
                .GroupBy(d => d.Group).Where(g => g.Count() < 2).Select(g => g.Key));
            findings.Duplicates.RemoveAll(d => single.Contains(d.Group));
            return findings;
        }

        #endregion
    }
}
