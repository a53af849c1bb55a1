/*
 * Where the maintenance history lives and how it is read back. DefaultPath names history.log in the
 * program's folder under the given local application data folder. ReadLines returns the rotated
 * ".1" backup's lines first and then the current file's, oldest first, read eagerly so that no file
 * error reaches the caller later; a missing or unreadable file simply adds no lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PcMaintenance
{
    internal static class MaintenanceHistory
    {
        /// <summary>Null for a blank folder, which callers take as "do not log".</summary>
        internal static string DefaultPath(string localAppData)
        {
            if (string.IsNullOrWhiteSpace(localAppData)) return null;
            return Path.Combine(localAppData, "PcMaintenance", "history.log");
        }

        internal static IEnumerable<string> ReadLines(string path)
        {
            List<string> lines = new List<string>();
            if (string.IsNullOrEmpty(path)) return lines;
            foreach (string file in new[] { path + ".1", path })
            {
                try
                {
                    if (!File.Exists(file)) continue;
                    // Shared access, because the watchdog may append while the history is read.
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null) lines.Add(line);
                    }
                }
                catch (Exception ex) when (DiskAnalyzer.IsAccessFailure(ex)) { }
            }
            return lines;
        }
    }
}
