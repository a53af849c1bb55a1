/*
 * Writes a report as a plain PDF 1.4 file: A4 pages with 40 pt margins, the title at 16 pt, section
 * headings at 12 pt and each table row as one wrapped 9 pt line of "cell | cell | ...". Text stays
 * text. Latin text uses the standard Courier font in WinAnsi encoding (every glyph 600/1000 wide, so
 * no metrics are needed and nothing is embedded). Devanagari runs go through the IPdfShaper once
 * each and are drawn glyph by glyph with the bundled TrueType font, embedded whole as a Type0 font
 * (Identity-H, CIDFontType2, FontFile2) whose ToUnicode map comes from each glyph's Text; each run
 * also carries its text as ActualText, so reordered vowel signs copy out in reading order. Streams
 * are uncompressed. Layout runs first, collecting pages and the glyphs used; Assemble then numbers
 * the objects and writes the cross-reference table from the byte offsets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PcMaintenance
{
    internal sealed class ReportPdf
    {
        private const double PageWidth = 595, PageHeight = 842, Margin = 40;
        private const int CourierAdvance = 600;
        /// <summary>Characters 0x80 to 0x9F of WinAnsiEncoding; '\0' marks an unused code.</summary>
        private const string WinAnsi80 = "\u20AC\0\u201A\u0192\u201E\u2026\u2020\u2021\u02C6\u2030\u0160\u2039\u0152\0\u017D\0"
            + "\0\u2018\u2019\u201C\u201D\u2022\u2013\u2014\u02DC\u2122\u0161\u203A\u0153\0\u017E\u0178";

        private readonly IPdfShaper shaper;
        private readonly byte[] fontFile;
        private readonly TrueTypeMetrics metrics;
        private readonly List<StringBuilder> pages = new List<StringBuilder>();
        /// <summary>Every glyph drawn, with its width from the font's hmtx table.</summary>
        private readonly SortedDictionary<ushort, int> widths = new SortedDictionary<ushort, int>();
        /// <summary>The first non-empty Text seen for each glyph; later ones are ignored.</summary>
        private readonly SortedDictionary<ushort, string> unicode = new SortedDictionary<ushort, string>();
        private StringBuilder page;
        private double y;

        /// <summary>
        /// A piece of a line that wrapping never splits: a Latin word with its trailing spaces, or
        /// the glyphs of a Devanagari word. Width is in thousandths of the font size.
        /// </summary>
        private sealed class Piece
        {
            internal string Latin;
            internal List<ShapedGlyph> Glyphs;
            internal int Width;
        }

        internal ReportPdf(IPdfShaper shaper, byte[] fontFile)
        {
            // Devanagari is shaped only when both the shaper and the font are there.
            if (shaper != null && fontFile != null)
            {
                this.shaper = shaper;
                this.fontFile = fontFile;
                metrics = new TrueTypeMetrics(fontFile);
            }
        }

        internal byte[] Write(string title, IEnumerable<KeyValuePair<string, IEnumerable<IEnumerable<string>>>> sections,
            string generatedLine, DateTime generatedUtc)
        {
            NewPage();
            Paragraph(title, 16, 0);
            Paragraph(generatedLine, 9, 4);
            foreach (var section in sections ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<IEnumerable<string>>>>())
            {
                Paragraph(section.Key, 12, 12);
                List<IEnumerable<string>> rows = (section.Value ?? Enumerable.Empty<IEnumerable<string>>()).ToList();
                if (rows.Count == 0)
                {
                    Paragraph("No records.", 9, 2);
                }
                for (int i = 0; i < rows.Count; i++)
                {
                    Paragraph(string.Join(" | ", (rows[i] ?? Enumerable.Empty<string>()).Select(c => c ?? "")), 9, i == 0 ? 2 : 0);
                }
            }
            return Assemble(title, generatedUtc);
        }

        /// <summary>
        /// Splits text into runs, true for Devanagari: a longest stretch of Devanagari characters
        /// (with ZWJ and ZWNJ) together with the spaces and punctuation between them. Spaces or
        /// punctuation before the first or after the last such character stay in the Latin runs;
        /// for example "ड्राइव स्थान (Drive space)" gives "ड्राइव स्थान" and " (Drive space)".
        /// </summary>
        internal static List<KeyValuePair<bool, string>> SplitRuns(string text)
        {
            var runs = new List<KeyValuePair<bool, string>>();
            text = text ?? "";
            int latinStart = 0;
            int i = 0;
            while (i < text.Length)
            {
                if (!IsDevanagari(text[i]))
                {
                    i++;
                    continue;
                }
                int end = i + 1;
                for (int j = i + 1; j < text.Length; j++)
                {
                    if (IsDevanagari(text[j]))
                    {
                        end = j + 1;
                    }
                    else if (!char.IsWhiteSpace(text[j]) && !char.IsPunctuation(text[j]))
                    {
                        break;
                    }
                }
                if (i > latinStart)
                {
                    runs.Add(new KeyValuePair<bool, string>(false, text.Substring(latinStart, i - latinStart)));
                }
                runs.Add(new KeyValuePair<bool, string>(true, text.Substring(i, end - i)));
                latinStart = i = end;
            }
            if (latinStart < text.Length)
            {
                runs.Add(new KeyValuePair<bool, string>(false, text.Substring(latinStart)));
            }
            return runs;
        }

        internal static bool IsDevanagari(char c)
        {
            return (c >= '\u0900' && c <= '\u097F') || (c >= '\uA8E0' && c <= '\uA8FF')
                || (c >= '\u1CD0' && c <= '\u1CFF') || c == '\u200C' || c == '\u200D';
        }

        private void NewPage()
        {
            page = new StringBuilder();
            pages.Add(page);
            y = PageHeight - Margin;
        }

        /// <summary>
        /// Lays out one paragraph at the given size, wrapping at the right margin and starting a
        /// new page at the bottom margin.
        /// </summary>
        private void Paragraph(string text, double size, double spaceBefore)
        {
            double lineHeight = size * 1.35;
            double limit = (PageWidth - 2 * Margin) * 1000 / size;
            y -= spaceBefore;
            var line = new List<Piece>();
            int used = 0;
            foreach (Piece piece in Pieces(text, (int)limit))
            {
                if (line.Count > 0 && used + piece.Width > limit)
                {
                    DrawLine(line, size, lineHeight);
                    line.Clear();
                    used = 0;
                }
                line.Add(piece);
                used += piece.Width;
            }
            DrawLine(line, size, lineHeight);
        }

        /// <summary>
        /// Breaks the text into unbreakable pieces. Line breaks and tabs count as spaces. A Latin
        /// word longer than a whole line is cut into line-long parts.
        /// </summary>
        private List<Piece> Pieces(string text, int limit)
        {
            var pieces = new List<Piece>();
            string flat = new string((text ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray());
            foreach (var run in SplitRuns(flat))
            {
                if (run.Key && shaper != null)
                {
                    var glyphs = new List<ShapedGlyph>();
                    foreach (ShapedGlyph glyph in shaper.Shape(run.Value))
                    {
                        glyphs.Add(glyph);
                        // A space glyph ends a word, so the line may break after it.
                        if (!string.IsNullOrEmpty(glyph.Text) && glyph.Text.Trim().Length == 0)
                        {
                            pieces.Add(new Piece { Glyphs = glyphs, Width = glyphs.Sum(g => g.Advance) });
                            glyphs = new List<ShapedGlyph>();
                        }
                    }
                    if (glyphs.Count > 0)
                    {
                        pieces.Add(new Piece { Glyphs = glyphs, Width = glyphs.Sum(g => g.Advance) });
                    }
                    continue;
                }
                int perLine = Math.Max(1, limit / CourierAdvance);
                int start = 0;
                while (start < run.Value.Length)
                {
                    int end = start;
                    while (end < run.Value.Length && run.Value[end] != ' ') end++;
                    while (end < run.Value.Length && run.Value[end] == ' ') end++;
                    for (int at = start; at < end; at += perLine)
                    {
                        string word = run.Value.Substring(at, Math.Min(perLine, end - at));
                        pieces.Add(new Piece { Latin = word, Width = word.Length * CourierAdvance });
                    }
                    start = end;
                }
            }
            return pieces;
        }

        private void DrawLine(List<Piece> line, double size, double lineHeight)
        {
            if (y - lineHeight < Margin)
            {
                NewPage();
            }
            y -= lineHeight;
            if (line.Count == 0)
            {
                return;
            }
            page.Append("BT\n");
            double x = Margin;
            for (int i = 0; i < line.Count; i++)
            {
                Piece piece = line[i];
                if (piece.Latin != null)
                {
                    // Neighbouring Latin pieces are shown as one string.
                    string latin = piece.Latin;
                    while (i + 1 < line.Count && line[i + 1].Latin != null)
                    {
                        latin += line[++i].Latin;
                    }
                    page.Append("/F1 ").Append(Num(size)).Append(" Tf 1 0 0 1 ").Append(Num(x)).Append(' ').Append(Num(y))
                        .Append(" Tm (").Append(LatinString(latin)).Append(") Tj\n");
                    x += latin.Length * CourierAdvance * size / 1000;
                    continue;
                }
                page.Append("/Span <</ActualText <FEFF").Append(Utf16Hex(string.Concat(piece.Glyphs.Select(g => g.Text))))
                    .Append(">>> BDC\n/F2 ").Append(Num(size)).Append(" Tf\n");
                int pen = 0;
                foreach (ShapedGlyph glyph in piece.Glyphs)
                {
                    // Offsets move the glyph from the pen position (dv taken as upward); only
                    // the advance moves the pen.
                    page.Append("1 0 0 1 ").Append(Num(x + (pen + glyph.OffsetX) * size / 1000)).Append(' ')
                        .Append(Num(y + glyph.OffsetY * size / 1000)).Append(" Tm <").Append(glyph.Glyph.ToString("X4")).Append("> Tj\n");
                    pen += glyph.Advance;
                    widths[glyph.Glyph] = metrics.Width(glyph.Glyph);
                    if (!string.IsNullOrEmpty(glyph.Text) && !unicode.ContainsKey(glyph.Glyph))
                    {
                        unicode[glyph.Glyph] = glyph.Text;
                    }
                }
                page.Append("EMC\n");
                x += piece.Width * size / 1000;
            }
            page.Append("ET\n");
        }

        /// <summary>
        /// Numbers the objects (catalog, page tree, info, fonts, then each page and its content)
        /// and writes them with a cross-reference table of their byte offsets.
        /// </summary>
        private byte[] Assemble(string title, DateTime generatedUtc)
        {
            var objects = new List<byte[]>();
            bool devanagari = widths.Count > 0;
            int firstPage = devanagari ? 10 : 5;
            var kids = Enumerable.Range(0, pages.Count).Select(i => (firstPage + 2 * i) + " 0 R");
            objects.Add(Ascii("<< /Type /Catalog /Pages 2 0 R >>"));
            objects.Add(Ascii("<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + pages.Count + " >>"));
            DateTime utc = generatedUtc.Kind == DateTimeKind.Local ? generatedUtc.ToUniversalTime() : generatedUtc;
            objects.Add(Ascii("<< /Title <FEFF" + Utf16Hex(title ?? "") + "> /Producer (PC Maintenance) /CreationDate (D:"
                + utc.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z) >>"));
            objects.Add(Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>"));
            string fonts = "/F1 4 0 R";
            if (devanagari)
            {
                string name = "/" + UniscribeShaper.FaceName.Replace(" ", "");
                objects.Add(Ascii("<< /Type /Font /Subtype /Type0 /BaseFont " + name + " /Encoding /Identity-H"
                    + " /DescendantFonts [6 0 R] /ToUnicode 9 0 R >>"));
                objects.Add(Ascii("<< /Type /Font /Subtype /CIDFontType2 /BaseFont " + name
                    + " /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> /FontDescriptor 7 0 R"
                    + " /DW 1000 /W [" + string.Join(" ", widths.Select(w => w.Key + " [" + w.Value + "]")) + "] /CIDToGIDMap /Identity >>"));
                objects.Add(Ascii("<< /Type /FontDescriptor /FontName " + name + " /Flags 4 /FontBBox [" + metrics.BoundingBox
                    + "] /ItalicAngle 0 /Ascent " + metrics.Ascent + " /Descent " + metrics.Descent + " /CapHeight " + metrics.Ascent
                    + " /StemV 80 /FontFile2 8 0 R >>"));
                objects.Add(Stream("/Length1 " + fontFile.Length, fontFile));
                objects.Add(Stream("", Ascii(ToUnicodeCMap())));
                fonts += " /F2 5 0 R";
            }
            for (int i = 0; i < pages.Count; i++)
            {
                objects.Add(Ascii("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << " + fonts
                    + " >> >> /Contents " + (firstPage + 2 * i + 1) + " 0 R >>"));
                objects.Add(Stream("", Ascii(pages[i].ToString())));
            }
            using (var output = new MemoryStream())
            {
                // The header's second line is a comment of four bytes above 0x7F, which marks the
                // file as binary.
                output.Write(new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D, 0x31, 0x2E, 0x34, 0x0A, 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A }, 0, 15);
                var offsets = new List<long>();
                for (int i = 0; i < objects.Count; i++)
                {
                    offsets.Add(output.Position);
                    Put(output, Ascii((i + 1) + " 0 obj\n"));
                    Put(output, objects[i]);
                    Put(output, Ascii("\nendobj\n"));
                }
                long xref = output.Position;
                var table = new StringBuilder();
                table.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
                foreach (long offset in offsets)
                {
                    table.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
                }
                table.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R /Info 3 0 R >>\nstartxref\n")
                    .Append(xref).Append("\n%%EOF\n");
                Put(output, Ascii(table.ToString()));
                return output.ToArray();
            }
        }

        private string ToUnicodeCMap()
        {
            var cmap = new StringBuilder();
            cmap.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n"
                + "/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n"
                + "/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
            var entries = unicode.ToList();
            // A bfchar block may hold at most 100 entries.
            for (int start = 0; start < entries.Count; start += 100)
            {
                var block = entries.Skip(start).Take(100).ToList();
                cmap.Append(block.Count).Append(" beginbfchar\n");
                foreach (var entry in block)
                {
                    cmap.Append('<').Append(entry.Key.ToString("X4")).Append("> <").Append(Utf16Hex(entry.Value)).Append(">\n");
                }
                cmap.Append("endbfchar\n");
            }
            cmap.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
            return cmap.ToString();
        }

        /// <summary>
        /// Courier's WinAnsi bytes as a PDF string body: parentheses and backslash escaped, bytes
        /// above 0x7E as octal, and any character WinAnsi lacks as "?".
        /// </summary>
        private static string LatinString(string text)
        {
            var body = new StringBuilder();
            foreach (char c in text)
            {
                int code = c >= ' ' && c <= '~' ? c : (c >= '\u00A0' && c <= '\u00FF' ? c : (c != '\0' && WinAnsi80.IndexOf(c) >= 0 ? 0x80 + WinAnsi80.IndexOf(c) : '?'));
                if (code == '(' || code == ')' || code == '\\')
                {
                    body.Append('\\').Append((char)code);
                }
                else if (code > 0x7E)
                {
                    body.Append('\\').Append(Convert.ToString(code, 8).PadLeft(3, '0'));
                }
                else
                {
                    body.Append((char)code);
                }
            }
            return body.ToString();
        }

        private static string Utf16Hex(string text)
        {
            return string.Concat((text ?? "").Select(c => ((int)c).ToString("X4")));
        }

        private static string Num(double value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static byte[] Ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        private static byte[] Stream(string extra, byte[] data)
        {
            byte[] head = Ascii("<< /Length " + data.Length + (extra.Length > 0 ? " " + extra : "") + " >>\nstream\n");
            return head.Concat(data).Concat(Ascii("\nendstream")).ToArray();
        }

        private static void Put(Stream output, byte[] data)
        {
            output.Write(data, 0, data.Length);
        }

        /// <summary>
        /// The few numbers the PDF needs from a TrueType file: its box, ascent and descent and the
        /// glyph widths, all scaled to thousandths of the em. Bytes that are not a readable font
        /// throw InvalidOperationException.
        /// </summary>
        private sealed class TrueTypeMetrics
        {
            private readonly byte[] data;
            private readonly int hmtx, metricCount;
            private readonly double scale;
            internal readonly string BoundingBox;
            internal readonly int Ascent, Descent;

            internal TrueTypeMetrics(byte[] font)
            {
                data = font;
                int head = Table("head"), hhea = Table("hhea");
                hmtx = Table("hmtx");
                scale = 1000.0 / Math.Max(1, U16(head + 18));
                BoundingBox = string.Join(" ", new[] { 36, 38, 40, 42 }.Select(o => Scaled(S16(head + o))));
                Ascent = Scaled(S16(hhea + 4));
                Descent = Scaled(S16(hhea + 6));
                metricCount = Math.Max(1, U16(hhea + 34));
            }

            /// <summary>Glyphs past the last full metric share its width, as TrueType defines.</summary>
            internal int Width(ushort glyph)
            {
                return Scaled(U16(hmtx + 4 * Math.Min(glyph, metricCount - 1)));
            }

            private int Table(string tag)
            {
                int count = U16(4);
                for (int i = 0; i < count; i++)
                {
                    int entry = 12 + 16 * i;
                    // Throws when the directory entry runs past the end of the file.
                    U16(entry + 14);
                    if (Encoding.ASCII.GetString(data, entry, 4) == tag)
                    {
                        return (int)((uint)U16(entry + 8) << 16 | (uint)U16(entry + 10));
                    }
                }
                throw new InvalidOperationException("The Devanagari font has no " + tag + " table.");
            }

            private int Scaled(int units)
            {
                return (int)Math.Round(units * scale);
            }

            private int U16(int at)
            {
                if (at < 0 || at + 1 >= data.Length)
                {
                    throw new InvalidOperationException("The Devanagari font file could not be read.");
                }
                return data[at] << 8 | data[at + 1];
            }

            private int S16(int at)
            {
                return (short)U16(at);
            }
        }
    }
}
