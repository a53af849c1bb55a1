/*
 * Plain data holders with no behaviour of their own. BoosterSnapshot pairs a summary line with
 * table rows, each row an array of cell strings. RamApp carries the fields describing one running
 * application.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PcMaintenance
{
    /// <summary>
    /// One local, in-memory snapshot: a summary line and its table rows.
    /// </summary>
    internal sealed class BoosterSnapshot
    {
        internal string Summary;
        internal readonly List<string[]> Rows = new List<string[]>();
    }

    /// <summary>
    /// A running application: process id, start time, main window, memory use,
    /// executable name and window title.
    /// </summary>
    internal sealed class RamApp
    {
        internal int Id;
        internal DateTime Started;
        internal IntPtr Window;
        internal long Bytes;
        internal string Name;
        internal string Title;
    }
}
