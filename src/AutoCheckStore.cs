/*
 * Keeps the Auto check settings and the last check's findings in two UTF-8 files under
 * LocalApplicationData\PcMaintenance, beside settings.ini. The text forms come from
 * AutoCheckSettings.Serialize/Parse and AutoCheckRules.Serialize/Parse. Loading never throws: a
 * missing or unreadable settings file gives the defaults over the user's personal folders, and a
 * missing, unreadable or damaged findings file gives null, which callers show as "no check yet".
 * Saving goes through SettingsStore.WriteReplacing (a sibling .tmp file swapped into place) and
 * lets file-access errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PcMaintenance
{
    internal static class AutoCheckStore
    {
        private const string SettingsFile = "autocheck.ini";
        private const string FindingsFile = "autocheck-findings.txt";

        private static string Folder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PcMaintenance");
        }

        internal static AutoCheckSettings LoadSettings()
        {
            try
            {
                string path = Path.Combine(Folder(), SettingsFile);
                string text = File.Exists(path) ? File.ReadAllText(path) : null;
                return text == null ? AutoCheckSettings.Defaults(PersonalFolders()) : AutoCheckSettings.Parse(text, PersonalFolders());
            }
            catch (Exception)
            {
                // The window's constructor calls this with no try around it.
                return AutoCheckSettings.Defaults(PersonalFolders());
            }
        }

        internal static void SaveSettings(AutoCheckSettings settings)
        {
            Write(SettingsFile, settings.Serialize());
        }

        /// <summary>Null means no check has run yet, or its record could not be read back.</summary>
        internal static AutoCheckFindings LoadFindings()
        {
            try
            {
                string path = Path.Combine(Folder(), FindingsFile);
                return File.Exists(path) ? AutoCheckRules.Parse(File.ReadAllText(path)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static void SaveFindings(AutoCheckFindings findings)
        {
            Write(FindingsFile, AutoCheckRules.Serialize(findings));
        }

        /// <summary>
        /// The folders a first check looks at: Documents, Pictures, Music, Videos, Desktop and
        /// Downloads, where they exist.
        /// </summary>
        internal static List<string> PersonalFolders()
        {
            var folders = new List<string>();
            foreach (var special in new[] { Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.MyPictures,
                Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.DesktopDirectory })
                folders.Add(Environment.GetFolderPath(special));
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (profile.Length > 0) folders.Add(Path.Combine(profile, "Downloads"));
            return folders.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f)).ToList();
        }

        private static void Write(string name, string text)
        {
            SettingsStore.WriteReplacing(Path.Combine(Folder(), name), text);
        }
    }
}
