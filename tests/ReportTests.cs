/*
 * Reports, history export and the update centre: the CSV and HTML that HistoryWindow saves, the PDF
 * writer (Latin text, and Devanagari through a test shaper that maps one glyph per character with
 * the bundled font's cmap), the Export report window under Xvfb, and an update check against the
 * update-server stand-in. Then the rules: CSV quoting and Devanagari run splitting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PcMaintenance.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Wraps a heading and its rows in the pair shape that ToHtml and ToPdf take. Calling it
        /// with no rows gives an empty section.
        /// </summary>
        private static KeyValuePair<string, IEnumerable<IEnumerable<string>>> Section(string heading, params string[][] rows)
        {
            return new KeyValuePair<string, IEnumerable<IEnumerable<string>>>(heading, rows);
        }

        /// <summary>
        /// History log lines made of an ISO UTC time, an outcome word and the operation text. The
        /// second line holds quotes and a comma to exercise escaping.
        /// </summary>
        private static readonly string[] Lines =
        {
            "2024-05-01T10:00:00Z OK Disk analysis: 12 files, 3 MB",
            "2024-05-02T11:30:00Z FAILED Cleanup: \"Temp\", locked",
        };

        [Fact]
        public void HistoryCsvIsBomPlusRfc4180Rows()
        {
            var data = History.ToRows(History.Filter(Lines, "", ""), "nobody-here", null);
            byte[] bytes = ReportExport.ToCsvFileBytes(data);
            // The file starts with the UTF-8 byte order mark EF BB BF.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            // Rows come out newest first. The time loses its "T" and "Z", and every line ends with
            // CRLF. Cells containing a comma or quote are quoted, with inner quotes doubled, while
            // "FAILED" and "OK" stay bare.
            Assert.Equal("Time (UTC),Outcome,Operation\r\n"
                + "2024-05-02 11:30:00,FAILED,\"Cleanup: \"\"Temp\"\", locked\"\r\n"
                + "2024-05-01 10:00:00,OK,\"Disk analysis: 12 files, 3 MB\"\r\n",
                Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
        }

        [Fact]
        public void HtmlIsSelfContainedAndEncodesEveryString()
        {
            // A third line carrying a script tag and an ampersand checks that row text is
            // entity-encoded.
            var data = History.ToRows(History.Filter(Lines.Concat(new[] { "2024-05-03T09:00:00Z INFO <script>x</script> & more" }), "", ""), "nobody-here", null);
            string html = ReportExport.ToHtml("History <1>", new[]
            {
                new KeyValuePair<string, IEnumerable<IEnumerable<string>>>("History", data),
                Section("Empty & none")
            }, new DateTime(2024, 5, 3, 9, 5, 0, DateTimeKind.Utc));
            Assert.StartsWith("<!DOCTYPE html>", html);
            Assert.Contains("<html lang=\"en\">", html);
            Assert.Contains("<meta charset=\"utf-8\">", html);
            Assert.Contains("<title>History &lt;1&gt;</title>", html);
            Assert.Contains("<h1>History &lt;1&gt;</h1>", html);
            // The stamp is formatted from the fixed DateTime passed in, not from the clock.
            Assert.Contains("Generated: 2024-05-03 09:05:00 UTC", html);
            Assert.Contains("<thead><tr><th>Time (UTC)</th><th>Outcome</th><th>Operation</th></tr></thead>", html);
            Assert.Contains("<td>&lt;script&gt;x&lt;/script&gt; &amp; more</td>", html);
            Assert.Contains("<td>Cleanup: &quot;Temp&quot;, locked</td>", html);
            // An empty section writes "No records." right after its encoded heading.
            Assert.Contains("<h2>Empty &amp; none</h2>\n<p>No records.</p>", html);
            // With no script element and no src attribute, the page pulls in nothing from outside.
            Assert.DoesNotContain("<script", html);
            Assert.DoesNotContain("src=", html);

            // The fourth argument selects Hindi, which changes the lang attribute and the
            // Generated label. The output is decoded before searching in case the Devanagari is
            // written as character references.
            string hindi = ReportExport.ToHtml("t", new KeyValuePair<string, IEnumerable<IEnumerable<string>>>[0], DateTime.UtcNow, "Hindi");
            Assert.Contains("<html lang=\"hi\">", hindi);
            Assert.Contains("बनाया गया (Generated): ", System.Net.WebUtility.HtmlDecode(hindi));
        }

        [Fact]
        public void EnglishPdfHoldsTheTextInCourierWithAValidXref()
        {
            byte[] pdf = ReportExport.ToPdf("Report — (draft)", new[]
            {
                Section("Drive space", new[] { "Drive", "Free" }, new[] { "C:\\", "12 GB" }),
                Section("Maintenance history", Enumerable.Range(0, 120).Select(i => new[] { "row " + i, "OK" }).ToArray())
            }, new DateTime(2024, 5, 3, 9, 5, 0, DateTimeKind.Utc), null, null);
            string text = CheckXref(pdf);
            Assert.Contains("/BaseFont /Courier /Encoding /WinAnsiEncoding", text);
            Assert.DoesNotContain("/Type0", text);
            // The em dash becomes octal \227, which is 0x97 in WinAnsi, and both parentheses are
            // backslash-escaped as PDF literal strings require.
            Assert.Contains("(Report \\227 \\(draft\\)) Tj", text);
            Assert.Contains("(Drive space) Tj", text);
            // The backslash in "C:\" is doubled inside the PDF string, and the cells of a row are
            // joined with " | ".
            Assert.Contains("(C:\\\\ | 12 GB) Tj", text);
            Assert.Contains("(row 119 | OK) Tj", text);
            // The 120 history rows plus the drive table fill three pages.
            Assert.Contains("/Count 3", text);
        }

        [Fact]
        public void DevanagariPdfEmbedsTheFontAndMapsGlyphsBackToText()
        {
            byte[] font = UniscribeShaper.LoadBundledFont();
            Assert.NotNull(font);
            var shaper = new CmapShaper(font);
            // Gives the Devanagari heading followed by " (Drive space)", which the lines below
            // check as separate runs.
            string heading = Localization.ReportHeading("hi", "Drive space");
            byte[] pdf = ReportExport.ToPdf("Report", new[] { Section(heading, new[] { "ड्राइव", "C:" }) },
                DateTime.UtcNow, shaper, font, "hi");
            string text = CheckXref(pdf);
            // Only Devanagari runs reach the shaper, in order: the Generated label, the heading's
            // Devanagari part, then the cell. "Report", "C:" and " (Drive space)" are written as
            // plain strings.
            Assert.Equal(new[] { "बनाया गया", "ड्राइव स्थान", "ड्राइव" }, shaper.Runs);
            Assert.Contains("/Subtype /Type0 /BaseFont /NotoSansDevanagari /Encoding /Identity-H", text);
            Assert.Contains("/Subtype /CIDFontType2", text);
            Assert.Contains("/CIDToGIDMap /Identity", text);
            // /Length and /Length1 both equal the font's byte count, so the font is embedded whole
            // and uncompressed.
            Assert.Contains("/Length " + font.Length + " /Length1 " + font.Length + " >>", text);
            // The font file and the ToUnicode CMap are expected as objects 8 and 9.
            Assert.Contains("/FontFile2 8 0 R", text);
            Assert.Contains("/ToUnicode 9 0 R", text);
            Assert.Contains("( \\(Drive space\\)) Tj", text);
            ushort ddaGlyph = shaper.Glyph('ड');
            // The ToUnicode CMap maps the shaped glyph for ड back to U+0921. The same glyph is
            // shown as a four-hex-digit Identity-H code.
            Assert.Contains("<" + ddaGlyph.ToString("X4") + "> <0921>", text);
            Assert.Contains("<" + ddaGlyph.ToString("X4") + "> Tj", text);
            // ActualText is UTF-16BE behind the FEFF mark. It holds the cell's six code points
            // (0921 094D 0930 093E 0907 0935) and then a space, 0020.
            Assert.Contains("/ActualText <FEFF0921094D0930093E090709350020>", text);
        }

        [Fact]
        public void UnreadableFontBytesFailAsInvalidOperation()
        {
            byte[] font = UniscribeShaper.LoadBundledFont();
            // Twenty zero bytes cannot be read as a font. The test requires
            // InvalidOperationException rather than any other exception type.
            Assert.Throws<InvalidOperationException>(() => ReportExport.ToPdf("t", new[] { Section("क", new[] { "ख" }) },
                DateTime.UtcNow, new CmapShaper(font), new byte[20]));
        }

        [Theory]
        [InlineData("English", "System information", "Drive space", "Internet diagnostics")]
        [InlineData("Hindi", "सिस्टम जानकारी (System information)", "ड्राइव स्थान (Drive space)", "इंटरनेट जाँच (Internet diagnostics)")]
        public void ReportWindowPreviewsEverySectionRedactedAndSaves(string language, string first, string second, string last)
        {
            string folder = Scratch.NewFolder();
            string user = Environment.UserName;
            // The log is redirected to the scratch folder and cleared in finally. LastNetwork is
            // set to null so the internet section reports "Not run in this session."
            History.PathOverride = Path.Combine(folder, "history.log");
            ReportSessionState.LastNetwork = null;
            try
            {
                File.WriteAllLines(History.PathOverride, new[]
                {
                    "2024-05-01T10:00:00Z OK Duplicate Finder (scan): 2 groups in " + user + "-photos",
                    "2024-05-02T10:00:00Z OK Disk analysis: 40 files, 1 MB",
                });
                // The window is built on the shared window thread, whose continuations the pump
                // below lets run.
                Scratch.OnWindowThread(() =>
                {
                    using (var window = new ReportCenterWindow(language))
                    {
                        Dashboard.Translate(window, language);
                        window.Show();
                        // The preview fills in asynchronously, so messages are pumped for up to 60
                        // seconds until text appears.
                        Scratch.PumpUntil(() => window.Preview.Text.Length > 0, 60);
                        string preview = window.Preview.Text;
                        int a = preview.IndexOf(first, StringComparison.Ordinal), b = preview.IndexOf(second, StringComparison.Ordinal);
                        // a > 0 also requires the first heading not to start the text. The preview
                        // is the assertion message, which shows the text when ordering fails.
                        Assert.True(a > 0 && b > a && preview.IndexOf(last, StringComparison.Ordinal) > b, preview);
                        foreach (string heading in new[] { "Health recommendations", "Storage analysis", "Duplicate scan results", "Maintenance history" })
                        {
                            Assert.Contains(Localization.ReportHeading(language, heading), preview);
                        }
                        Assert.Contains("Disk analysis: 40 files, 1 MB", preview);
                        Assert.Contains("<user>-photos", preview);
                        // The account name inside the history line has to be replaced by "<user>"
                        // in the preview.
                        Assert.DoesNotContain(user + "-photos", preview);
                        Assert.Contains("Not run in this session.", preview);
                        Assert.DoesNotContain("Could not be read", preview);
                        string htmlPath = Path.Combine(folder, "r.html");
                        Assert.Equal("Saved: " + htmlPath, window.Save("html", htmlPath));
                        // In the HTML file the redacted marker is written entity-encoded.
                        Assert.Contains("<user>-photos".Replace("<", "&lt;").Replace(">", "&gt;"), File.ReadAllText(htmlPath));
                        Assert.Equal("Saved: " + Path.Combine(folder, "r.csv"), window.Save("csv", Path.Combine(folder, "r.csv")));
                        // Under Mono the Hindi PDF stops at GDI/Uniscribe, and says so; English needs neither.
                        string pdfStatus = window.Save("pdf", Path.Combine(folder, "r.pdf"));
                        // English has to save. Hindi may save or may fail with the PDF message
                        // that suggests HTML instead.
                        if (language == "English")
                            Assert.Equal("Saved: " + Path.Combine(folder, "r.pdf"), pdfStatus);
                        else
                            Assert.True(pdfStatus.StartsWith("Saved: ") || (pdfStatus.StartsWith("PDF could not be created: ") && pdfStatus.EndsWith(" Save as HTML instead.")), pdfStatus);
                    }
                });
            }
            finally
            {
                History.PathOverride = null;
            }
        }

        [Fact]
        public void UpdateCheckFindsTheStandInsNewerVersion()
        {
            // Walks up from the test output folder until it finds one that holds
            // stubs/update-server.py.
            string repoRoot = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(repoRoot, "stubs", "update-server.py")))
                repoRoot = Path.GetDirectoryName(repoRoot);
            // With --port 0 the server picks its own port and prints its root URL as the first
            // output line, which is read below.
            var start = new ProcessStartInfo("python3", "\"" + Path.Combine(repoRoot, "stubs", "update-server.py") + "\" --port 0 --version 2.3.4 --folder \"" + Scratch.NewFolder() + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // Root is saved so the finally block can restore it for other tests.
            string saved = UpdateRelease.Root;
            using (Process server = Process.Start(start))
            {
                try
                {
                    UpdateRelease.Root = server.StandardOutput.ReadLine();
                    Assert.Matches("^http://127\\.0\\.0\\.1:[0-9]+/$", UpdateRelease.Root);
                    UpdateRelease release = UpdateRelease.Check(CancellationToken.None);
                    Assert.Equal(new Version(2, 3, 4), release.Version);
                    // The served 2.3.4 must count as newer than the version of the assembly that
                    // defines UpdateRelease.
                    Assert.True(UpdateCore.IsNewer(release.Version, typeof(UpdateRelease).Assembly.GetName().Version));
                    Assert.Equal("PcMaintenanceSetup-2.3.4.exe", release.Installer);
                }
                finally
                {
                    UpdateRelease.Root = saved;
                    // The server is killed, then given up to five seconds to exit.
                    server.Kill();
                    server.WaitForExit(5000);
                }
            }
        }

        [Theory]
        [InlineData("plain", "plain")]
        [InlineData("a,b", "\"a,b\"")]
        [InlineData("say \"hi\"", "\"say \"\"hi\"\"\"")]
        [InlineData("two\nlines", "\"two\nlines\"")]
        [InlineData("cr\rhere", "\"cr\rhere\"")]
        [InlineData(" lead", "\" lead\"")]
        [InlineData("trail ", "\"trail \"")]
        [InlineData("in side", "in side")]
        [InlineData("", "")]
        [InlineData(null, "")]
        [InlineData("हिंदी…", "हिंदी…")]
        public void CsvQuotesOnlyWhatRfc4180Needs(string cell, string expected)
        {
            // The empty second row gives a bare CRLF. Decoding starts at byte 3 to skip the BOM.
            byte[] bytes = ReportExport.ToCsvFileBytes(new[] { new[] { cell, "x" }, new string[0] });
            Assert.Equal(expected + ",x\r\n\r\n", Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
        }

        [Theory]
        [InlineData("ड्राइव स्थान (Drive space)", "D:ड्राइव स्थान|L: (Drive space)")]
        [InlineData("CPU, पिछली 60 रीडिंग", "L:CPU, |D:पिछली|L: 60 |D:रीडिंग")]
        [InlineData("(स्टोरेज, विश्लेषण।) ok", "L:(|D:स्टोरेज, विश्लेषण।|L:) ok")]
        [InlineData("क्\u200Dष x", "D:क्\u200Dष|L: x")]
        [InlineData("Latin only", "L:Latin only")]
        [InlineData("", "")]
        public void DevanagariRunsTakeInnerSpacesAndPunctuationOnly(string text, string expected)
        {
            // Runs are flagged D for Devanagari. Spaces and punctuation between Devanagari words
            // stay in the D run, while those at its edges, and digits such as " 60 ", go to Latin
            // runs. A joiner (U+200D) stays inside the D run, and empty text gives no runs.
            Assert.Equal(expected, string.Join("|", ReportPdf.SplitRuns(text).Select(r => (r.Key ? "D:" : "L:") + r.Value)));
        }

        /// <summary>
        /// Checks the trailer's startxref, that every xref entry points at its own "N 0 obj", and
        /// returns the file as Latin-1 text.
        /// </summary>
        private static string CheckXref(byte[] pdf)
        {
            // Mapping each byte to one char keeps string indexes equal to byte offsets, so xref
            // offsets can index the text directly.
            string text = new string(pdf.Select(b => (char)b).ToArray());
            Assert.StartsWith("%PDF-1.4\n", text);
            Assert.EndsWith("%%EOF\n", text);
            // startxref holds the byte offset of the "xref" keyword, the last value before %%EOF.
            int xref = int.Parse(Regex.Match(text, "startxref\n([0-9]+)\n%%EOF\n$").Groups[1].Value);
            // Expects one subsection starting at object 0, the free entry, then fixed-width in-use
            // entries with 10-digit offsets, and a trailer whose Root is object 1.
            Match table = Regex.Match(text.Substring(xref), "^xref\n0 ([0-9]+)\n0000000000 65535 f \n((?:[0-9]{10} 00000 n \n)+)trailer\n<< /Size ([0-9]+) /Root 1 0 R");
            Assert.True(table.Success);
            string[] entries = table.Groups[2].Value.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The subsection count includes the free entry 0, so it is one more than the in-use
            // entries. It must also match /Size.
            Assert.Equal(int.Parse(table.Groups[1].Value) - 1, entries.Length);
            Assert.Equal(table.Groups[1].Value, table.Groups[3].Value);
            for (int i = 0; i < entries.Length; i++)
            {
                // Entry i gives the offset of object i + 1, which must start with its own "N 0
                // obj" header.
                Assert.StartsWith((i + 1) + " 0 obj\n", text.Substring(int.Parse(entries[i].Substring(0, 10))));
            }
            return text;
        }

        /// <summary>
        /// A shaper that gives one glyph per character from the font's format 4 cmap, 500/1000
        /// wide, and records the runs it was given.
        /// </summary>
        private sealed class CmapShaper : IPdfShaper
        {
            private readonly byte[] font;
            internal readonly List<string> Runs = new List<string>();

            internal CmapShaper(byte[] font) { this.font = font; }

            /// <summary>
            /// Records each run, then returns one glyph per char with a fixed advance of 500 and
            /// that char as its text.
            /// </summary>
            public List<ShapedGlyph> Shape(string text)
            {
                Runs.Add(text);
                return text.Select(c => new ShapedGlyph { Glyph = Glyph(c), Advance = 500, Text = c.ToString() }).ToList();
            }

            /// <summary>
            /// Reads a big-endian 16-bit value, as TrueType stores numbers.
            /// </summary>
            private int U16(int at) { return font[at] << 8 | font[at + 1]; }

            internal ushort Glyph(char c)
            {
                int cmap = 0;
                // The table count is at byte 4, and 16-byte table records start at byte 12. The
                // cmap record's 32-bit offset is at +8, read as two halves.
                for (int i = 0; i < U16(4); i++)
                    if (Encoding.ASCII.GetString(font, 12 + 16 * i, 4) == "cmap")
                        cmap = U16(12 + 16 * i + 8) << 16 | U16(12 + 16 * i + 10);
                // The cmap header's subtable count is at +2. Each 8-byte encoding record from +4
                // ends in its subtable offset, so it is read at cmap + 8 + 8i.
                for (int i = 0; i < U16(cmap + 2); i++)
                {
                    int sub = cmap + (U16(cmap + 8 + 8 * i) << 16 | U16(cmap + 10 + 8 * i));
                    // Only format 4 subtables are searched.
                    if (U16(sub) != 4) continue;
                    int segs = U16(sub + 6) / 2;
                    // Format 4 layout: endCode at +14, a 2-byte pad, then the startCode, idDelta
                    // and idRangeOffset arrays, each segs entries long.
                    int ends = sub + 14, starts = ends + 2 * segs + 2, deltas = starts + 2 * segs, ranges = deltas + 2 * segs;
                    for (int s = 0; s < segs; s++)
                    {
                        if (c > U16(ends + 2 * s) || c < U16(starts + 2 * s)) continue;
                        int range = U16(ranges + 2 * s);
                        // With idRangeOffset 0 the glyph is c plus delta. Otherwise the offset
                        // counts from its own slot: for example, range 8 at segment s with c two
                        // past start reads the slot at ranges + 2s + 8 + 4.
                        int glyph = range == 0 ? c : U16(ranges + 2 * s + range + 2 * (c - U16(starts + 2 * s)));
                        // A zero from the glyph array means no glyph, and the delta is not added.
                        if (range != 0 && glyph == 0) return 0;
                        // The ushort cast makes the delta addition wrap modulo 65536.
                        return (ushort)(glyph + U16(deltas + 2 * s));
                    }
                }
                // Characters that no segment covers map to glyph 0.
                return 0;
            }
        }
    }
}
