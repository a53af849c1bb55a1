/*
 * Turns tables of already redacted strings into the files the program saves: CSV bytes with a
 * UTF-8 byte-order mark (RFC 4180 quoting, CRLF line ends), a self-contained HTML page with every
 * string HTML-encoded, and a PDF with the same content (written by ReportPdf). A report is a title,
 * a generation time and a list of sections; each section is a heading and rows, the first row being
 * the header. Nothing here translates or redacts: callers pass finished text. Also holds the glyph
 * record that IPdfShaper returns and the per-session state that other windows leave for the report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace PcMaintenance
{
    internal static class ReportExport
    {
        /// <summary>
        /// The whole file: the UTF-8 byte-order mark, then one CRLF-terminated line per row, so
        /// Excel opens Hindi text correctly. Null rows and null cells are written empty.
        /// </summary>
        internal static byte[] ToCsvFileBytes(IEnumerable<IEnumerable<string>> rows)
        {
            var text = new StringBuilder();
            foreach (IEnumerable<string> row in rows ?? Enumerable.Empty<IEnumerable<string>>())
            {
                text.Append(string.Join(",", (row ?? Enumerable.Empty<string>()).Select(CsvCell)));
                text.Append("\r\n");
            }
            return new UTF8Encoding(true).GetPreamble().Concat(new UTF8Encoding(false).GetBytes(text.ToString())).ToArray();
        }

        /// <summary>
        /// Quotes a cell that holds a comma, a quote, CR or LF, or starts or ends with a space,
        /// doubling inner quotes; for example a"b becomes "a""b".
        /// </summary>
        internal static string CsvCell(string cell)
        {
            if (string.IsNullOrEmpty(cell))
            {
                return "";
            }
            bool quote = cell.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
                || char.IsWhiteSpace(cell[0]) || char.IsWhiteSpace(cell[cell.Length - 1]);
            return quote ? "\"" + cell.Replace("\"", "\"\"") + "\"" : cell;
        }

        /// <summary>
        /// A complete page that needs no other file: inline style, no script. The output depends
        /// only on the arguments. language only chooses the "Generated" label and the page's lang.
        /// </summary>
        internal static string ToHtml(string title, IEnumerable<KeyValuePair<string, IEnumerable<IEnumerable<string>>>> sections,
            DateTime generatedUtc, string language = null)
        {
            var html = new StringBuilder();
            html.Append("<!DOCTYPE html>\n<html lang=\"").Append(Localization.IsHindi(language) ? "hi" : "en").Append("\">\n<head>\n");
            html.Append("<meta charset=\"utf-8\">\n<title>").Append(Encode(title)).Append("</title>\n");
            html.Append("<style>body{font-family:'Segoe UI','Nirmala UI',sans-serif;margin:24px;color:#1b1b1b}"
                + "h1{font-size:22px}h2{font-size:17px;margin-top:26px}"
                + "table{border-collapse:collapse;width:100%}th,td{border:1px solid #bbb;padding:4px 8px;text-align:left;vertical-align:top}"
                + "th{background:#eef1f6}.generated{color:#555}</style>\n");
            html.Append("</head>\n<body>\n<h1>").Append(Encode(title)).Append("</h1>\n");
            html.Append("<p class=\"generated\">").Append(Encode(GeneratedLine(generatedUtc, language))).Append("</p>\n");
            foreach (var section in sections ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<IEnumerable<string>>>>())
            {
                html.Append("<h2>").Append(Encode(section.Key)).Append("</h2>\n");
                List<IEnumerable<string>> rows = (section.Value ?? Enumerable.Empty<IEnumerable<string>>()).ToList();
                if (rows.Count == 0)
                {
                    html.Append("<p>No records.</p>\n");
                    continue;
                }
                html.Append("<table>\n<thead><tr>");
                foreach (string cell in rows[0] ?? Enumerable.Empty<string>())
                {
                    html.Append("<th>").Append(Encode(cell)).Append("</th>");
                }
                html.Append("</tr></thead>\n<tbody>\n");
                foreach (IEnumerable<string> row in rows.Skip(1))
                {
                    html.Append("<tr>");
                    foreach (string cell in row ?? Enumerable.Empty<string>())
                    {
                        html.Append("<td>").Append(Encode(cell)).Append("</td>");
                    }
                    html.Append("</tr>\n");
                }
                html.Append("</tbody>\n</table>\n");
            }
            html.Append("</body>\n</html>\n");
            return html.ToString();
        }

        /// <summary>
        /// The PDF form of the same report. shaper and devanagariFont are both null for an English
        /// report; then any Devanagari character is written as "?" in the Latin font.
        /// </summary>
        internal static byte[] ToPdf(string title, IEnumerable<KeyValuePair<string, IEnumerable<IEnumerable<string>>>> sections,
            DateTime generatedUtc, IPdfShaper shaper, byte[] devanagariFont, string language = null)
        {
            return new ReportPdf(shaper, devanagariFont).Write(title, sections, GeneratedLine(generatedUtc, language), generatedUtc);
        }

        /// <summary>
        /// "Generated: 2024-05-01 14:05:00 UTC" in invariant digits; a local time is converted
        /// first, so the line always states UTC.
        /// </summary>
        internal static string GeneratedLine(DateTime generatedUtc, string language)
        {
            DateTime utc = generatedUtc.Kind == DateTimeKind.Local ? generatedUtc.ToUniversalTime() : generatedUtc;
            return Localization.ReportHeading(language, "Generated") + ": "
                + utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";
        }

        private static string Encode(string text)
        {
            return WebUtility.HtmlEncode(text ?? "");
        }
    }

    /// <summary>One glyph as UniscribeShaper fills it; sizes are in thousandths of the em.</summary>
    internal sealed class ShapedGlyph
    {
        internal ushort Glyph;
        internal int Advance;
        internal int OffsetX;
        internal int OffsetY;
        /// <summary>The characters whose cluster starts at this glyph; "" for its other glyphs.</summary>
        internal string Text;
    }

    /// <summary>
    /// Results that other windows leave for the report during this run of the program only. Set
    /// and read on the UI thread.
    /// </summary>
    internal static class ReportSessionState
    {
        internal static NetworkInput LastNetwork;
    }
}
