/*
 * Keeps a per-user, size-limited history log of maintenance operations and reads it back for
 * display. Record cleans and shortens each message, maps the outcome to one of four fixed words,
 * and hands writing and size control to DiagnosticLog. Reading runs the other way: TryParse splits
 * each line into timestamp, outcome and message, Filter selects and reverses the entries, and
 * ToRows turns them into a redacted table with a header row. Clear deletes the log and its ".1"
 * companion, but only for a file named history.log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PcMaintenance
{
    /// <summary>
    /// One parsed log line. Utc comes from the timestamp; Outcome and Message are the raw text of
    /// the second and third fields.
    /// </summary>
    internal sealed class HistoryEntry
    {
        internal DateTime Utc;
        internal string Outcome;
        internal string Message;
    }

    internal static class History
    {
        internal const string Ok = "OK";
        internal const string Failed = "FAILED";
        internal const string Canceled = "CANCELED";
        internal const string Info = "INFO";
        /// <summary>
        /// Size limit of 524288 bytes (512 KiB), passed to DiagnosticLog for each write.
        /// </summary>
        internal const long MaxBytes = 524288;
        private const int MaxMessageLength = 300;
        /// <summary>
        /// In this custom format, T and Z are literal characters, so a valid stamp is the date, a
        /// T, the time to whole seconds, and a trailing Z.
        /// </summary>
        private const string Stamp = "yyyy-MM-ddTHH:mm:ssZ";

        internal static string PathFor(string localAppData)
        {
            return MaintenanceHistory.DefaultPath(localAppData);
        }

        /// <summary>
        /// When set, this path replaces the per-user location for every current-user read and
        /// write.
        /// </summary>
        internal static string PathOverride { get; set; }

        /// <summary>
        /// Returns null when no override is set and the local application data folder cannot be
        /// resolved. Callers treat null as "do not log".
        /// </summary>
        internal static string CurrentUserPath()
        {
            if (!string.IsNullOrEmpty(PathOverride))
            {
                return PathOverride;
            }
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(localAppData))
            {
                return PathFor(localAppData);
            }
            return null;
        }

        internal static void RecordCurrentUser(string operation, string outcome, string detail)
        {
            string path = CurrentUserPath();
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            Record(path, Environment.UserName, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), operation, outcome, detail);
        }

        /// <summary>
        /// Builds "operation: detail", or only the operation when the cleaned detail is empty. Any
        /// exception while writing is swallowed, so a logging failure never interrupts the
        /// operation being recorded.
        /// </summary>
        internal static void Record(string path, string userName, string userProfile, string operation, string outcome, string detail)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            string text = Clean(operation);
            string extra = Clean(detail);
            if (extra.Length > 0)
            {
                text = text + ": " + extra;
            }
            try
            {
                new DiagnosticLog(path, MaxBytes, userName, userProfile).Write(NormalizeOutcome(outcome), Truncate(text));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Replaces CR, LF and tab with spaces and trims the ends. This keeps every record on one
        /// line, which TryParse depends on. Null becomes an empty string.
        /// </summary>
        internal static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            char[] chars = text.Select(c => (c == '\r' || c == '\n' || c == '\t') ? ' ' : c).ToArray();
            return new string(chars).Trim();
        }

        /// <summary>
        /// A 400-character message keeps its first 297 characters plus "...", exactly 300 in total.
        /// </summary>
        private static string Truncate(string text)
        {
            if (text.Length > MaxMessageLength)
            {
                return text.Substring(0, MaxMessageLength - 3) + "...";
            }
            return text;
        }

        /// <summary>
        /// Any outcome other than the four known words is stored as INFO. For example, " ok"
        /// becomes "OK", while "done" becomes "INFO".
        /// </summary>
        private static string NormalizeOutcome(string outcome)
        {
            string clean = Clean(outcome).ToUpperInvariant();
            if (clean == Ok || clean == Failed || clean == Canceled || clean == Info)
            {
                return clean;
            }
            return Info;
        }

        internal static bool TryParse(string line, out HistoryEntry entry)
        {
            entry = null;
            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }
            // Splits at most twice, so the message keeps its inner spaces. A line with fewer than
            // three fields is rejected.
            string[] parts = line.Split(new[] { ' ' }, 3);
            if (parts.Length < 3)
            {
                return false;
            }
            DateTime utc;
            // AssumeUniversal together with AdjustToUniversal returns the stamp as a UTC value
            // without shifting it to local time.
            if (!DateTime.TryParseExact(parts[0], Stamp, CultureInfo.InvariantCulture,
                                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out utc))
            {
                return false;
            }
            entry = new HistoryEntry { Utc = utc, Outcome = parts[1], Message = parts[2] };
            return true;
        }

        /// <summary>
        /// Unparseable lines are skipped silently. An empty outcome or text disables that filter.
        /// The text filter matches within either the message or the outcome, ignoring case.
        /// </summary>
        internal static List<HistoryEntry> Filter(IEnumerable<string> lines, string text, string outcome)
        {
            List<HistoryEntry> result = new List<HistoryEntry>();
            foreach (string line in lines ?? Enumerable.Empty<string>())
            {
                HistoryEntry entry;
                if (!TryParse(line, out entry))
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(outcome) && !string.Equals(entry.Outcome, outcome, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(text)
                    && entry.Message.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0
                    && entry.Outcome.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                result.Add(entry);
            }
            // Reversed so the last line read comes first in the result.
            result.Reverse();
            return result;
        }

        /// <summary>
        /// The first row is always the header, so an empty or null input still gives one row.
        /// Messages pass through Privacy.Redact with the given user name and profile before
        /// display.
        /// </summary>
        internal static List<IEnumerable<string>> ToRows(IEnumerable<HistoryEntry> entries, string userName, string userProfile)
        {
            List<IEnumerable<string>> rows = new List<IEnumerable<string>>();
            rows.Add(new[] { "Time (UTC)", "Outcome", "Operation" });
            foreach (HistoryEntry entry in entries ?? Enumerable.Empty<HistoryEntry>())
            {
                rows.Add(new[]
                {
                    entry.Utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    entry.Outcome,
                    Privacy.Redact(entry.Message, userName, userProfile)
                });
            }
            return rows;
        }

        internal static bool Clear(string path)
        {
            try
            {
                // Refuses any path whose file name is not history.log, so a wrong path or override
                // cannot delete an unrelated file.
                if (string.IsNullOrEmpty(path) || !string.Equals(Path.GetFileName(path), "history.log", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                // The ".1" file beside the log is removed as well. Missing files are not an error:
                // Clear still returns true.
                if (File.Exists(path + ".1"))
                {
                    File.Delete(path + ".1");
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
