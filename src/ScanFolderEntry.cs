/*
 * Declares ScanFolderEntry, a plain mutable record of one folder path with its label, two source
 * flags and a FolderProtectionState.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Forms;

namespace PcMaintenance
{
    internal sealed class ScanFolderEntry
    {
        internal string Path;
        internal string Label;
        internal bool IsCloudRclone;
        internal bool IsDriveFs;
        internal FolderProtectionState State;
    }
}
