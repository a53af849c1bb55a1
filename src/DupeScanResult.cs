/*
 * Plain data holders: the first is filled by DataContract JSON deserialization, one instance per
 * listed object, and the second collects a finished duplicate scan's totals and items for the
 * form.
 */
using System.Drawing;
using System.Windows.Forms;

using System.IO;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;
using System.Security.Principal;

namespace PcMaintenance
{
	// ---- Rclone JSON model (one object per file from `rclone lsjson -R`) ----

	[DataContract]
	sealed class RcloneJsonEntry
	{
		[DataMember] internal string                    Path;
		[DataMember] internal string                    Name;
		[DataMember] internal long                      Size;
		/// <summary>
		/// Kept as text, so parsing to a date and handling the empty case fall to the reader.
		/// </summary>
		[DataMember] internal string                    ModTime;   // RFC3339 or empty
		[DataMember] internal bool                      IsDir;
		/// <summary>
		/// Null when the listing omits hashes, since missing members keep their default.
		/// </summary>
		[DataMember] internal Dictionary<string,string> Hashes;
		// rclone JSON may also carry MimeType, ID, Tier etc. but extra
		// unknown fields are silently skipped by the tolerant deserializer.
	}

	

	// ---- Scan result passed from BackgroundWorker.RunWorkerCompleted to the UI ----

	sealed class DupeScanResult
	{
		internal int    GroupCount;
		internal int    DuplicateCount;
		internal long   ReclaimableBytes;
		internal int    FilesScanned;
		internal int    SkippedCount;
		internal bool   Cancelled;
		internal string Summary;
		/// <summary>
		/// Readonly and created with the object, so it is never null; callers add to it rather than
		/// replace it.
		/// </summary>
		internal readonly List<DupeItem> Items = new List<DupeItem>();
	}
}
