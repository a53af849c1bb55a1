/*
 * Declares DupeItem, a mutable record for one entry of a duplicate group: the group number, path
 * parts, size and UTC modified time, a Hash and a PerceptualHash, and flags for folders,
 * references, locked references and checked state.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Resources;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Windows.Forms;

namespace PcMaintenance
{
    internal sealed class DupeItem
    {
        internal int GroupId;
        internal string Path;
        internal string Name;
        internal string Folder;
        internal string Extension;
        internal long Size;
        internal DateTime ModifiedUtc;
        internal string Hash;
        internal ulong PerceptualHash;
        internal string ExtraInfo;
        internal bool IsCloudRclone;
        internal bool IsFolder;
        internal bool IsReference;
        internal bool IsLockedReference;
        internal bool Checked;
        /// <summary>
        /// These start as empty strings and at 100, so an item has usable values before any
        /// comparison sets them.
        /// </summary>
        internal string SizeDelta = "";
        internal string TimeDelta = "";
        internal int MatchPercent = 100;
    }
}
