/*
 * Lists the programs Windows starts at sign-in and switches them on or off the way Task Manager
 * does. Load reads the Run keys (current user; all users in the 64-bit and the 32-bit registry
 * view) and the user's and the common Startup folders; a source that is absent or unreadable is
 * skipped on its own. Each entry is enabled unless its value under Explorer\StartupApproved says
 * otherwise (first byte with the low bit set). SetEnabled writes only that StartupApproved value,
 * so the Run value or the shortcut itself is never edited or deleted and the change can be
 * reversed. StartupPolicy and StartupRules hold the string rules the window applies to a selected
 * entry; they touch neither the registry nor the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.Win32;

namespace PcMaintenance
{
    internal sealed class StartupEntry
    {
        internal string Name, Command, Scope, Publisher;
        internal bool Enabled;
        /// <summary>
        /// Where SetEnabled finds the entry again: the hive and the subkey of StartupApproved
        /// ("Run", "Run32" or "StartupFolder") holding its state, and the value name there (the Run
        /// value's name, or the file name in the Startup folder).
        /// </summary>
        internal RegistryHive Hive;
        internal string ApprovedKey, ValueName;
    }

    internal static class StartupManager
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ApprovedRoot = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

        /// <summary>
        /// Never null, never throws for an unreadable source. Publisher is left for the caller.
        /// </summary>
        internal static List<StartupEntry> Load()
        {
            var entries = new List<StartupEntry>();
            ReadRun(entries, RegistryHive.CurrentUser, RegistryView.Default, "Run", "Run (current user)");
            ReadRun(entries, RegistryHive.LocalMachine, RegistryView.Registry64, "Run", "Run (all users)");
            // A 32-bit Windows has one view only, which the line above has read already.
            if (Environment.Is64BitOperatingSystem)
                ReadRun(entries, RegistryHive.LocalMachine, RegistryView.Registry32, "Run32", "Run (all users, 32-bit)");
            ReadFolder(entries, Environment.GetFolderPath(Environment.SpecialFolder.Startup), RegistryHive.CurrentUser, "Startup folder (current user)");
            ReadFolder(entries, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), RegistryHive.LocalMachine, "Startup folder (all users)");
            return entries;
        }

        /// <summary>
        /// Null on success, otherwise a one-line reason for the status label. Never throws.
        /// </summary>
        internal static string SetEnabled(StartupEntry entry, bool enabled)
        {
            if (entry == null || string.IsNullOrEmpty(entry.ApprovedKey) || string.IsNullOrEmpty(entry.ValueName))
                return "This entry cannot be changed here.";
            if (StartupPolicy.IsProtected(entry))
                return "\"" + entry.Name + "\" is protected. Change it in Windows settings instead.";
            // Task Manager's format: 02 and eleven zero bytes when enabled; 03 00 00 00 and the
            // time of the change as a UTC FILETIME when disabled.
            var data = new byte[12];
            if (enabled) {
                data[0] = 0x02;
            } else {
                data[0] = 0x03;
                BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);
            }
            try {
                using (RegistryKey root = RegistryKey.OpenBaseKey(entry.Hive, RegistryView.Registry64))
                using (RegistryKey key = root.CreateSubKey(ApprovedRoot + "\\" + entry.ApprovedKey)) {
                    key.SetValue(entry.ValueName, data, RegistryValueKind.Binary);
                }
                return null;
            } catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException) {
                return entry.Hive == RegistryHive.LocalMachine
                    ? "Entries for all users need administrator rights, which PC Maintenance does not request. Change it in Windows settings instead."
                    : "Windows refused the change to \"" + entry.Name + "\": " + OptimizationEngine.OneLine(ex.Message);
            } catch (Exception ex) {
                return "Could not change \"" + entry.Name + "\": " + OptimizationEngine.OneLine(ex.Message);
            }
        }

        private static void ReadRun(List<StartupEntry> entries, RegistryHive hive, RegistryView view, string approvedKey, string scope)
        {
            try {
                Dictionary<string, byte[]> approved = Approved(hive, approvedKey);
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey run = root.OpenSubKey(RunKey)) {
                    if (run == null) return;
                    foreach (string name in run.GetValueNames()) {
                        // The unnamed default value and non-text values start nothing.
                        if (name.Length == 0 || !(run.GetValue(name) is string command)) continue;
                        entries.Add(new StartupEntry {
                            Name = name, Command = command, Scope = scope,
                            Enabled = IsEnabled(approved, name),
                            Hive = hive, ApprovedKey = approvedKey, ValueName = name
                        });
                    }
                }
            } catch (Exception ex) when (IsReadFailure(ex)) {
                // Skipped on its own; the other sources are still read.
            }
        }

        private static void ReadFolder(List<StartupEntry> entries, string folder, RegistryHive hive, string scope)
        {
            // GetFolderPath gives "" when the folder is not defined.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
            try {
                Dictionary<string, byte[]> approved = Approved(hive, "StartupFolder");
                foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase)) {
                    string fileName = Path.GetFileName(file);
                    if (string.Equals(fileName, "desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    // A shortcut's target would need the shell's COM objects, so the shortcut's
                    // own path is shown as the command.
                    entries.Add(new StartupEntry {
                        Name = Path.GetFileNameWithoutExtension(file), Command = file, Scope = scope,
                        Enabled = IsEnabled(approved, fileName),
                        Hive = hive, ApprovedKey = "StartupFolder", ValueName = fileName
                    });
                }
            } catch (Exception ex) when (IsReadFailure(ex)) {
            }
        }

        /// <summary>
        /// The StartupApproved values of one subkey by name; empty when the key is absent or
        /// unreadable, so every entry then counts as enabled, as Windows treats it.
        /// </summary>
        private static Dictionary<string, byte[]> Approved(RegistryHive hive, string approvedKey)
        {
            var values = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            try {
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (RegistryKey key = root.OpenSubKey(ApprovedRoot + "\\" + approvedKey)) {
                    if (key == null) return values;
                    foreach (string name in key.GetValueNames())
                        if (key.GetValue(name) is byte[] data) values[name] = data;
                }
            } catch (Exception ex) when (IsReadFailure(ex)) {
            }
            return values;
        }

        private static bool IsEnabled(Dictionary<string, byte[]> approved, string name)
        {
            // 02 or 06 first means enabled, 03 or 07 disabled; no value means enabled.
            return !approved.TryGetValue(name, out byte[] data) || data.Length == 0 || (data[0] & 1) == 0;
        }

        private static bool IsReadFailure(Exception ex)
        {
            return ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException;
        }
    }

    internal static class StartupPolicy
    {
        /// <summary>
        /// Matched anywhere in the lowercased name, command and program file name.
        /// </summary>
        private static readonly string[] ProtectedWords = {
            "securityhealth", "defender", "msmpeng", "msascui", "antivirus",
            "narrator", "magnify", "atbroker",
            "ctfmon", "tabtip", "synaptics", "wacom",
            "rtkaud", "ravcpl", "rthdvcpl", "realtek", "igfx", "nvidia", "radeon", "driver"
        };
        /// <summary>
        /// Short names only matched at the start of a word, so "ime" does not match "runtime".
        /// </summary>
        private static readonly string[] ProtectedPrefixes = { "osk", "ime", "etd", "amd" };
        /// <summary>
        /// Characters Windows allows in no path, besides control characters.
        /// </summary>
        private const string InvalidChars = "\"<>|*?";

        /// <summary>
        /// The program file inside a command line, environment variables expanded: the quoted part
        /// when the command starts with a quote, otherwise everything up to and including the
        /// first ".exe", otherwise the first word. "" when there is none, or when it is not a
        /// rooted path or holds invalid characters. Never throws.
        /// </summary>
        internal static string ExecutablePath(string command)
        {
            try {
                string text = Environment.ExpandEnvironmentVariables(command ?? "").Trim();
                string path;
                if (text.StartsWith("\"", StringComparison.Ordinal)) {
                    int close = text.IndexOf('"', 1);
                    path = close < 0 ? text.Substring(1) : text.Substring(1, close - 1);
                } else {
                    int exe = ExeEnd(text);
                    if (exe > 0) {
                        path = text.Substring(0, exe);
                    } else {
                        int space = text.IndexOfAny(new[] { ' ', '\t' });
                        path = space < 0 ? text : text.Substring(0, space);
                    }
                }
                path = path.Trim();
                if (path.Length == 0 || path.Any(c => c < ' ' || InvalidChars.IndexOf(c) >= 0) || !Path.IsPathRooted(path)) return "";
                return path;
            } catch (Exception ex) when (ex is ArgumentException || ex is SecurityException) {
                return "";
            }
        }

        /// <summary>
        /// Looks like a security, accessibility, input or driver component. Pure string rules, no
        /// I/O: it runs on every selection.
        /// </summary>
        internal static bool IsProtected(StartupEntry entry)
        {
            if (entry == null) return false;
            string text = ((entry.Name ?? "") + " " + (entry.Command ?? "") + " " + FileName(ExecutablePath(entry.Command))).ToLowerInvariant();
            if (ProtectedWords.Any(w => text.Contains(w))) return true;
            string[] words = text.Split(new[] { ' ', '\t', '\\', '/', '.', '"', '-', '_', ',' }, StringSplitOptions.RemoveEmptyEntries);
            return words.Any(word => ProtectedPrefixes.Any(p => word.StartsWith(p, StringComparison.Ordinal)));
        }

        /// <summary>
        /// The index just after the first ".exe" that ends a word, or -1.
        /// </summary>
        private static int ExeEnd(string text)
        {
            int at = 0;
            while ((at = text.IndexOf(".exe", at, StringComparison.OrdinalIgnoreCase)) >= 0) {
                int end = at + 4;
                if (end == text.Length || char.IsWhiteSpace(text[end])) return end;
                at = end;
            }
            return -1;
        }

        private static string FileName(string path)
        {
            int slash = path.LastIndexOfAny(new[] { '\\', '/' });
            return slash < 0 ? path : path.Substring(slash + 1);
        }
    }

    internal static class StartupRules
    {
        /// <summary>
        /// One line for the status label of the selected entry; never null.
        /// </summary>
        internal static string Advice(StartupEntry entry)
        {
            if (entry == null) return "";
            string publisher = string.IsNullOrWhiteSpace(entry.Publisher) ? "Unknown" : entry.Publisher.Trim();
            bool unknown = string.Equals(publisher, "Unknown", StringComparison.OrdinalIgnoreCase);
            if (!entry.Enabled)
                return "\"" + entry.Name + "\" is disabled at sign-in. Enable it again if something stopped working." + (unknown ? " Its publisher is unknown." : "");
            // The status label has one line, so the caution replaces the publisher's name.
            if (unknown)
                return "\"" + entry.Name + "\" starts at sign-in, but its publisher is unknown: check what it is before you trust it. You can disable it and reverse this here.";
            return "\"" + entry.Name + "\" (" + publisher + ") starts at sign-in. Disable it if you don't need it right away; you can reverse this here.";
        }
    }
}
