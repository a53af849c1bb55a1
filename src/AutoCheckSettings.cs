/*
 * Holds the settings for a scheduled check and the record of what one run found. Settings start
 * from defaults built from the given personal folders. Parse then overlays key=value lines,
 * keeping the default for any missing or invalid value, and Serialize writes the same keys back.
 * During a scan, Skip tallies each passed-by item by reason. Finish runs last and marks the run
 * Partial when any NotChecked entry or gap reason is present, unless it already Failed. Duplicate
 * and junk totals are recomputed on every read rather than stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PcMaintenance
{
    // The Auto check settings.
    internal sealed class AutoCheckSettings
    {
        internal string Frequency = "Weekly";
        /// <summary>
        /// Parse accepts only these exact codes for Day; matching is case-sensitive, so "mon" is
        /// ignored and the previous value stays.
        /// </summary>
        internal static readonly string[] Days = new string[] { "MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN" };
        internal string Day = "MON";
        internal int Hour = 9;
        internal int Minute = 0;
        internal List<string> DuplicateFolders = new List<string>();
        internal bool CheckJunk = true;
        /// <summary>
        /// Starts false; Parse sets it true only for the exact text "true".
        /// </summary>
        internal bool Enabled;

        /// <summary>
        /// Keeps only non-blank rooted paths and drops repeats that differ just in letter case,
        /// keeping the first spelling; null input leaves the list empty.
        /// </summary>
        internal static AutoCheckSettings Defaults(IEnumerable<string> personalFolders)
        {
            var settings = new AutoCheckSettings();
            if (personalFolders != null)
                settings.DuplicateFolders = personalFolders.Where(p => !string.IsNullOrWhiteSpace(p) && Path.IsPathRooted(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return settings;
        }

        /// <summary>
        /// Skips blank lines, comments and unknown keys; a later line with the same key overrides
        /// an earlier one. For example, "Hour=24" fails the range check, so Hour stays 9.
        /// </summary>
        internal static AutoCheckSettings Parse(string text, IEnumerable<string> personalFolders)
        {
            var settings = Defaults(personalFolders);
            if (string.IsNullOrWhiteSpace(text)) return settings;
            foreach (var raw in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var line = raw.Trim();
                var i = line.IndexOf('=');
                // A negative i means the line has no '=', and zero means the key is empty; both
                // kinds of line are dropped.
                if (line.StartsWith("#", StringComparison.Ordinal) || i <= 0) continue;
                var key = line.Substring(0, i).Trim();
                // Only the first '=' splits the line, so a value may itself contain '='.
                var value = line.Substring(i + 1).Trim();
                switch (key)
                {
                    // Anything but lowercase "true", including "True", reads as false, which
                    // matches how Serialize writes it.
                    case "Enabled": settings.Enabled = value == "true"; break;
                    case "Frequency": if (value == "Daily" || value == "Weekly") settings.Frequency = value; break;
                    case "Day": if (Days.Contains(value, StringComparer.Ordinal)) settings.Day = value; break;
                    case "Hour":
                        int hourValue;
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out hourValue) && hourValue >= 0 && hourValue <= 23) settings.Hour = hourValue;
                        break;
                    case "Minute":
                        int minuteValue;
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out minuteValue) && minuteValue >= 0 && minuteValue <= 59) settings.Minute = minuteValue;
                        break;
                    case "DuplicateFolders":
                        // Replaces the default folders entirely, so "DuplicateFolders=" or a list
                        // of only relative paths leaves no folders at all.
                        settings.DuplicateFolders = value.Split('|').Select(v => v.Trim()).Where(v => v.Length > 0 && Path.IsPathRooted(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        break;
                    case "CheckJunk": settings.CheckJunk = value == "true"; break;
                }
            }
            return settings;
        }

        /// <summary>
        /// Every key is written, and folders are joined with '|', the separator Parse splits on.
        /// </summary>
        internal string Serialize()
        {
            return string.Join("\r\n", new[] {
                "# EVRIVIK PC Maintenance Auto check. It only finds files; nothing is removed without your approval.",
                "Enabled=" + (Enabled ? "true" : "false"),
                "Frequency=" + Frequency,
                "Day=" + Day,
                "Hour=" + Hour.ToString(CultureInfo.InvariantCulture),
                "Minute=" + Minute.ToString(CultureInfo.InvariantCulture),
                "DuplicateFolders=" + string.Join("|", DuplicateFolders),
                "CheckJunk=" + (CheckJunk ? "true" : "false")
            }) + "\r\n";
        }

        internal string ScheduleText()
        {
            // Both parts are zero-padded, so Hour 9 and Minute 5 give "09:05".
            var time = Hour.ToString("00", CultureInfo.InvariantCulture) + ":" + Minute.ToString("00", CultureInfo.InvariantCulture);
            // Any Frequency other than "Daily" is shown as weekly, for example "Every Monday at
            // 09:00".
            return Frequency == "Daily" ? "Every day at " + time : "Every " + DayName(Day) + " at " + time;
        }

        internal static string DayName(string day)
        {
            // Unknown codes, including null, fall through to Monday, the same as Day's default.
            switch (day)
            {
                case "TUE": return "Tuesday";
                case "WED": return "Wednesday";
                case "THU": return "Thursday";
                case "FRI": return "Friday";
                case "SAT": return "Saturday";
                case "SUN": return "Sunday";
                default: return "Monday";
            }
        }
    }

    // What an automatic scan found.
    internal sealed class AutoCheckFindings
    {
        /// <summary>
        /// Finish overwrites this unless it has been set to Failed.
        /// </summary>
        internal string Status = "Complete";
        internal DateTime ScannedUtc;
        internal List<string> Roots = new List<string>();
        /// <summary>
        /// Counts every Skip call, gap or not, so it can exceed GapCount.
        /// </summary>
        internal int Skipped;
        internal readonly List<AutoCheckGap> NotChecked = new List<AutoCheckGap>();
        internal string Error = "";
        internal readonly List<AutoCheckFinding> Duplicates = new List<AutoCheckFinding>();
        internal readonly List<AutoCheckJunk> Junk = new List<AutoCheckJunk>();
        internal string JunkChecked = "";
        /// <summary>
        /// One entry per distinct reason text, ordered by ordinal comparison.
        /// </summary>
        internal readonly SortedDictionary<string, int> SkipCounts = new SortedDictionary<string, int>(StringComparer.Ordinal);
        // Folders the scan passed by. Capped, because a scan can run to thousands of
        // folders - the count alone stays exact.
        internal const int SkippedFolderLimit = 25;
        internal readonly List<AutoCheckGap> SkippedFolders = new List<AutoCheckGap>();
        internal int FilesChecked;
        /// <summary>
        /// Duplicates holds one entry per file, and entries sharing a Group number are copies of
        /// one another.
        /// </summary>
        internal int DuplicateGroups { get { return Duplicates.Select(d => d.Group).Distinct().Count(); } }
        internal int ExtraCopies { get { return Duplicates.GroupBy(d => d.Group).Sum(g => g.Count() - 1); } }
        /// <summary>
        /// Each group keeps one copy, sized from its first entry: three 100-byte files give two
        /// extra copies and 200 bytes. The cast to long comes before the multiply, so large sizes
        /// are not multiplied as int.
        /// </summary>
        internal long RecoverableBytes { get { return Duplicates.GroupBy(d => d.Group).Sum(g => (long)(g.Count() - 1) * g.First().Bytes); } }
        internal int JunkFiles { get { return Junk.Sum(j => j.Files); } }
        internal long JunkBytes { get { return Junk.Sum(j => j.Bytes); } }
        internal bool HasFindings { get { return ExtraCopies > 0 || JunkFiles > 0; } }

        /// <summary>
        /// Each NotChecked entry counts once, plus the skip counts of gap reasons only; links,
        /// protected, repeated, hard-link and stream skips add nothing.
        /// </summary>
        internal int GapCount { get { return NotChecked.Count + SkipCounts.Where(s => SkipReasons.IsGap(s.Key)).Sum(s => s.Value); } }

        /// <summary>
        /// Called once the scan ends. One "no access" skip gives Partial, while only link skips
        /// give Complete.
        /// </summary>
        internal void Finish()
        {
            if (Status == AutoCheckStatus.Failed) return;
            Status = GapCount > 0 ? AutoCheckStatus.Partial : AutoCheckStatus.Complete;
        }

        /// <summary>
        /// The reason is always counted. Only folders are listed, and only the first
        /// SkippedFolderLimit of them.
        /// </summary>
        internal void Skip(string reason, string path, bool folder)
        {
            Skipped++;
            int count;
            // For a reason not seen yet, TryGetValue leaves count at 0, so the new entry becomes
            // 1.
            SkipCounts.TryGetValue(reason, out count);
            SkipCounts[reason] = count + 1;
            if (folder && SkippedFolders.Count < SkippedFolderLimit) SkippedFolders.Add(new AutoCheckGap { Reason = reason, Path = path });
        }
    }

    internal static class AutoCheckStatus
    {
        internal const string Complete = "Complete";
        internal const string Partial = "Partial";
        internal const string Failed = "Failed";

        internal static bool IsKnown(string value)
        {
            // Exact, case-sensitive comparison against the three status strings.
            return value == Complete || value == Partial || value == Failed;
        }
    }

    // A file, folder or location the scan looked at but could not read, and why.
    internal sealed class AutoCheckGap
    {
        internal string Reason;
        internal string Path;
    }

    // The reasons a scan gives. A gap means the result shown to the user cannot be called
    // clean.
    internal static class SkipReasons
    {
        internal const string NoAccess = "no access";
        internal const string Cloud = "cloud-synced or online-only (OneDrive and similar)";
        internal const string Unreadable = "could not be read";
        internal const string InUse = "in use or changed while comparing";
        internal const string Missing = "folder not found";
        internal const string NotLocal = "not on a local drive";
        internal const string Limit = "file limit reached";
        internal const string Link = "link or junction (not followed)";
        internal const string Protected = "protected or system location";
        internal const string Repeat = "repeated folder (name ends in a space or dot)";

        // A file with more than one name on the drive is the same file twice over.
        internal const string HardLink = "file with several hard links";

        // A file with extra named data attached besides its own contents.
        internal const string Streams = "file with extra data streams";

        internal static bool IsGap(string reason)
        {
            // Uses default string equality, so the reason text must match a constant exactly.
            return Gaps.Contains(reason);
        }

        /// <summary>
        /// Only these reasons make a finished scan Partial.
        /// </summary>
        static readonly string[] Gaps = new string[] { NoAccess, Cloud, Unreadable, InUse, Missing, NotLocal, Limit };

        const FileAttributes RecallOnOpen = (FileAttributes)0x0040000;
        const FileAttributes RecallOnDataAccess = (FileAttributes)0x0400000;

        // The cloud-file reparse tag, in any of its sixteen variants.
        internal static bool IsCloudTag(uint tag)
        {
            // The mask clears the four bits in 0xF000 before the comparison, so tags that differ
            // only there all match.
            return (tag & ~0xF000u) == 0x9000001Au;
        }

        // What a directory entry turned out to be; null for an ordinary file or folder.
        internal static string ForAttributes(FileAttributes attributes, uint reparseTag)
        {
            // Cloud flags are tested before ReparsePoint, so a cloud file that also carries a
            // reparse point reports Cloud, not Link. System is tested last, so a system link
            // reports Link.
            if ((attributes & (RecallOnOpen | RecallOnDataAccess | FileAttributes.Offline)) != 0)
                return Cloud;
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                return IsCloudTag(reparseTag) ? Cloud : Link;
            if ((attributes & FileAttributes.System) != 0)
                return Protected;
            return null;
        }

        // What a failure to read a file or folder means, for a read or a comparison.
        internal static string ForException(Exception ex, bool comparing)
        {
            // PathTooLongException derives from IOException, so it is tested first and stays
            // Unreadable even while comparing. Other IO errors mean InUse only during a
            // comparison, and any other failure is Unreadable.
            if (ex is UnauthorizedAccessException) return NoAccess;
            if (ex is PathTooLongException) return Unreadable;
            if (!comparing || !(ex is IOException)) return Unreadable;
            return InUse;
        }
    }

    internal sealed class AutoCheckFinding
    {
        /// <summary>
        /// Entries with equal Group values form one duplicate set, used by DuplicateGroups,
        /// ExtraCopies and RecoverableBytes.
        /// </summary>
        internal int Group;
        internal long Bytes;
        internal string Hash;
        internal string Path;
    }

    internal sealed class AutoCheckJunk
    {
        internal string Root;
        /// <summary>
        /// Per-root counts; JunkFiles and JunkBytes sum them across roots.
        /// </summary>
        internal int Files;
        internal long Bytes;
    }
}
