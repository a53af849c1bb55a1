/*
 * Holds the application preferences, reads and writes them as key=value text, and supplies the
 * pure rules that the settings form uses. Parse starts from the field defaults and overwrites a
 * field only when its line is recognised and valid, so unknown keys, bad numbers and unlisted
 * values leave the defaults in place. Serialize writes every key in a fixed order, in a form that
 * Parse reads back as the same values. SettingsStore falls back to defaults on I/O or permission
 * errors when loading, and when saving it writes a temp file first and then moves or swaps it into
 * place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PcMaintenance {
/// <summary>Key=value settings, one per line; lines starting with # are ignored.</summary>
internal sealed class AppSettings {
    /// <summary>
    /// Seconds between monitor refreshes; Parse clamps this value to the range 1 to 60.
    /// </summary>
    internal int MonitorIntervalSeconds = 2;
    internal string Theme = "Dark";
    internal string Language = "English";
    /// <summary>
    /// Parse keeps only rooted paths here; Serialize joins the entries with '|'.
    /// </summary>
    internal List<string> ScanExclusions = new List<string>();
    /// <summary>
    /// Empty means no folder was chosen; Parse turns any non-rooted value into an empty string.
    /// </summary>
    internal string ReportFolder = "";
    internal bool UpdateCheckOnStartup;
    internal bool ExternalAssistantEnabled;
    internal bool AutoHealRamEnabled = true;
    /// <summary>
    /// Parse clamps this value to the range 60 to 95.
    /// </summary>
    internal int AutoHealRamThresholdPercent = 82;
    internal bool AutoHealDiskEnabled = true;
    internal string AutoHealInterval = "Every1Hour";
    internal bool MinimizeToTray = true;

    internal static AppSettings Defaults() { return new AppSettings(); }

    internal static AppSettings Parse(string text) {
        var settings = Defaults();
        if (string.IsNullOrWhiteSpace(text)) return settings;
        // Splitting on both CR and LF and dropping empty entries handles CRLF line endings, LF
        // line endings and blank lines in the same way.
        foreach (var rawLine in text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            int split = line.IndexOf('=');
            // Drops lines that have no '=' and lines that start with '=' (an empty key). Only the
            // first '=' splits the line, so a value may itself contain '='.
            if (split <= 0) continue;
            string key = line.Substring(0, split).Trim();
            string value = line.Substring(split + 1).Trim();
            switch (key) {
                case "MonitorIntervalSeconds": {
                    int seconds;
                    // For example, 90 becomes 60 and 0 or -5 becomes 1; a value that is not a
                    // number leaves the current setting unchanged.
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds))
                        settings.MonitorIntervalSeconds = Math.Max(1, Math.Min(60, seconds));
                    break; }
                case "Theme": if (value == "Dark" || value == "Light") settings.Theme = value; break;
                case "Language": if (value == "English" || value == "Hindi") settings.Language = value; break;
                case "ScanExclusions":
                    // For example, "C:\Temp| relative |D:\" yields C:\Temp and D:\; the blank and
                    // non-rooted entries are dropped.
                    settings.ScanExclusions = value.Split(new char[] { '|' }).Select(item => item.Trim())
                        .Where(item => item.Length > 0 && Path.IsPathRooted(item)).ToList();
                    break;
                case "ReportFolder": settings.ReportFolder = Path.IsPathRooted(value) ? value : ""; break;
                // These two flags are true only for an exact lowercase "true", while the
                // default-on flags below are false only for an exact "false". So "TRUE" or "yes"
                // leaves every flag at its default.
                case "UpdateCheckOnStartup": settings.UpdateCheckOnStartup = value == "true"; break;
                case "ExternalAssistantEnabled": settings.ExternalAssistantEnabled = value == "true"; break;
                case "AutoHealRamEnabled": settings.AutoHealRamEnabled = value != "false"; break;
                case "AutoHealRamThresholdPercent": {
                    int threshold;
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out threshold))
                        settings.AutoHealRamThresholdPercent = Math.Max(60, Math.Min(95, threshold));
                    break; }
                case "AutoHealDiskEnabled": settings.AutoHealDiskEnabled = value != "false"; break;
                case "AutoHealInterval":
                    if (value == "Every1Hour" || value == "Every6Hours" || value == "Daily" || value == "Startup")
                        settings.AutoHealInterval = value;
                    break;
                case "MinimizeToTray": settings.MinimizeToTray = value != "false"; break;
            }
        }
        return settings;
    }

    internal string Serialize() {
        const string newline = "\r\n";
        // Ends with a trailing CRLF, which Parse skips as an empty entry.
        return string.Join(newline, new string[] {
            "MonitorIntervalSeconds=" + MonitorIntervalSeconds.ToString(CultureInfo.InvariantCulture),
            "Theme=" + Theme,
            "Language=" + Language,
            "ScanExclusions=" + string.Join("|", ScanExclusions),
            "ReportFolder=" + ReportFolder,
            "UpdateCheckOnStartup=" + (UpdateCheckOnStartup ? "true" : "false"),
            "ExternalAssistantEnabled=" + (ExternalAssistantEnabled ? "true" : "false"),
            "AutoHealRamEnabled=" + (AutoHealRamEnabled ? "true" : "false"),
            "AutoHealRamThresholdPercent=" + AutoHealRamThresholdPercent.ToString(CultureInfo.InvariantCulture),
            "AutoHealDiskEnabled=" + (AutoHealDiskEnabled ? "true" : "false"),
            "AutoHealInterval=" + AutoHealInterval,
            "MinimizeToTray=" + (MinimizeToTray ? "true" : "false")
        }) + newline;
    }
}

internal static class SettingsStore {
    internal static AppSettings Load(string path) {
        // A missing file also yields defaults. Only IOException and UnauthorizedAccessException
        // are caught here; any other exception propagates.
        try { return File.Exists(path) ? AppSettings.Parse(File.ReadAllText(path)) : AppSettings.Defaults(); }
        catch (IOException) { return AppSettings.Defaults(); }
        catch (UnauthorizedAccessException) { return AppSettings.Defaults(); }
    }

    /// <summary>settings.ini in the program's folder under LocalApplicationData.</summary>
    internal static string DefaultPath() {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PcMaintenance", "settings.ini");
    }

    internal static void Save(string path, AppSettings settings) {
        WriteReplacing(path, settings.Serialize());
    }

    /// <summary>Also saves the Auto check files and the duplicate ignore list.</summary>
    internal static void WriteReplacing(string path, string text) {
        string directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // The full text goes to a sibling .tmp file first, so a failed write leaves the existing
        // settings file as it was. File.Move is used only when no target exists, because Move
        // throws if the destination already exists.
        string temp = path + ".tmp";
        File.WriteAllText(temp, text);
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }

    /// <summary>
    /// Returns whether a file was deleted; after a deletion, Load yields defaults because the file
    /// is missing.
    /// </summary>
    internal static bool RestoreDefaults(string path) {
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }
}

/// <summary>Pure rules for the settings window, kept testable without a form.</summary>
internal static class SettingsRules {
    internal static readonly int[] IntervalChoices = { 1, 2, 5, 10, 30 };

    /// <summary>
    /// Picks the nearest entry in IntervalChoices, and the strict comparison makes a tie keep the
    /// smaller choice. For example, 3 gives 2 (distance 1, against 2 for 5), 20 gives 10 (a tie
    /// between 10 and 30), and 0 or a negative number gives 1.
    /// </summary>
    internal static int NormalizeInterval(int seconds) {
        int best = IntervalChoices[0];
        foreach (int choice in IntervalChoices) if (Math.Abs(choice - seconds) < Math.Abs(best - seconds)) best = choice;
        return best;
    }

    internal static string IntervalLabel(int seconds) { int n = NormalizeInterval(seconds); return n + (n == 1 ? " second" : " seconds"); }
    internal static int IntervalMilliseconds(int seconds) { return NormalizeInterval(seconds) * 1000; }

    internal static string NormalizeLanguage(string value) {
        // Accepts "Hindi" or "hi" in any case; null and every other value fall back to English.
        return (string.Equals(value, "Hindi", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "hi", StringComparison.OrdinalIgnoreCase)) ? "Hindi" : "English";
    }
    internal static string NormalizeTheme(string value) { return string.Equals(value, "Light", StringComparison.OrdinalIgnoreCase) ? "Light" : "Dark"; }

    /// <summary>An empty folder is allowed: it means "use Windows' default Documents".</summary>
    internal static bool ValidReportFolder(string folder) {
        if (string.IsNullOrWhiteSpace(folder)) return true;
        // The invalid-character test runs first, so Path.IsPathRooted only ever sees strings
        // without invalid path characters. "Reports" fails this check and "D:\Reports" passes.
        return folder.IndexOfAny(Path.GetInvalidPathChars()) < 0 && Path.IsPathRooted(folder);
    }

    internal static string ReportFolderOrDefault(string preferred, string fallback) {
        string trimmed = (preferred ?? "").Trim();
        // Blank input returns the fallback because of the length check, even though
        // ValidReportFolder accepts a blank value.
        return trimmed.Length > 0 && ValidReportFolder(trimmed) ? trimmed : fallback;
    }

    /// <summary>
    /// Copies the settings field by field and gives the copy its own exclusions list, so edits to
    /// the copy's list do not reach the source. Any field added to AppSettings must also be added
    /// here, or the copy will hold that field's default.
    /// </summary>
    internal static AppSettings Copy(AppSettings source) {
        return new AppSettings {
            MonitorIntervalSeconds = source.MonitorIntervalSeconds,
            Theme = source.Theme, Language = source.Language,
            ScanExclusions = new List<string>(source.ScanExclusions), ReportFolder = source.ReportFolder,
            UpdateCheckOnStartup = source.UpdateCheckOnStartup, ExternalAssistantEnabled = source.ExternalAssistantEnabled,
            AutoHealRamEnabled = source.AutoHealRamEnabled, AutoHealRamThresholdPercent = source.AutoHealRamThresholdPercent,
            AutoHealDiskEnabled = source.AutoHealDiskEnabled, AutoHealInterval = source.AutoHealInterval,
            MinimizeToTray = source.MinimizeToTray
        };
    }
}
}
