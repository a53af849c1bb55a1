// Skeleton: filled by issue "Reports, history export and the update centre".
using System;
using System.Collections.Generic;
using System.Windows.Forms;
namespace PcMaintenance
{
    internal static class ReportExport
    {
        const string Issue = "Reports, history export and the update centre";
        internal static byte[] ToCsvFileBytes(IEnumerable<IEnumerable<string>> rows) { throw new NotImplementedException(Issue); }
        internal static string ToHtml(string title, IEnumerable<KeyValuePair<string, IEnumerable<IEnumerable<string>>>> sections, DateTime generatedUtc) { throw new NotImplementedException(Issue); }
    }

    internal sealed class ShapedGlyph
    {
        internal ushort Glyph;
        internal int Advance, OffsetX, OffsetY;
        internal string Text;
    }

    internal static class ReportSessionState
    {
        internal static NetworkInput LastNetwork;
    }

    internal sealed class ReportCenterWindow : Form
    {
        internal ReportCenterWindow(string language) { throw new NotImplementedException("Reports, history export and the update centre"); }
    }
}
