/*
 * Appends timestamped, redacted lines to one log file and keeps it bounded by rotating it to a
 * single ".1" backup once it reaches maxBytes. Each Write creates the folder if needed, rotates,
 * then appends. Only IO and access failures are swallowed, so the log can never stop the calling
 * operation.
 */
using System;
using System.IO;

namespace PcMaintenance
{
    internal sealed class DiagnosticLog
    {
        private readonly string path;
        private readonly long maxBytes;
        private readonly string userName;
        private readonly string userProfile;

        internal DiagnosticLog(string path, long maxBytes, string userName, string userProfile)
        {
            this.path = path;
            this.maxBytes = maxBytes;
            this.userName = userName;
            this.userProfile = userProfile;
        }

        internal void Write(string level, string message)
        {
            try
            {
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // The size is checked before appending, so the file can pass maxBytes by one
                // entry. With maxBytes 1000 and a 990-byte log, a 50-byte entry is still appended,
                // and the next Write rotates the file.
                if (File.Exists(path) && new FileInfo(path).Length >= maxBytes)
                {
                    // Only one backup is kept: an older ".1" is deleted before the move, so at
                    // most two files exist.
                    var previous = path + ".1";
                    if (File.Exists(previous))
                    {
                        File.Delete(previous);
                    }
                    File.Move(path, previous);
                }
                // Timestamps are UTC with a literal Z suffix. The message goes through
                // Privacy.Redact with the user name and profile before it is written.
                var entry = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)
                    + " " + level + " " + Privacy.Redact(message, userName, userProfile)
                    + Environment.NewLine;
                File.AppendAllText(path, entry);
            }
            catch (IOException)
            {
                // Logging must never break cleanup, scanning, or administration.
            }
            catch (UnauthorizedAccessException)
            {
                // Logging must never break cleanup, scanning, or administration.
            }
        }
    }
}
