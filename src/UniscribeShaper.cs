/*
 * Loads the bundled Devanagari font into the process as a private GDI font, selects it into a
 * memory device context and uses Uniscribe to turn a string into positioned glyphs that keep their
 * source characters. Shape splits the text into script items and passes each to ShapeItem, which
 * shapes it, places it, maps characters back to glyphs and appends to one shared output list. The
 * device context, font and Uniscribe cache live as long as the shaper and every call shares them,
 * so Dispose must run once shaping is finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PcMaintenance {
    /// <summary>Shapes Devanagari through Windows' own Unicode engine.</summary>
    internal sealed class UniscribeShaper : IPdfShaper, IDisposable {
        /// <summary>
        /// Name of the embedded resource that LoadBundledFont reads; the constructor expects those
        /// same bytes.
        /// </summary>
        internal const string ResourceName = "NotoSansDevanagari.ttf";
        internal const string FaceName = "Noto Sans Devanagari";

        /// <summary>
        /// HRESULT that ScriptShape returns when the glyph buffer is too small; ShapeItem answers
        /// it by growing the buffer.
        /// </summary>
        private const int EOutOfMemory = unchecked((int)0x8007000E);
        private const int ScriptNotInFont = unchecked((int)0x80040200);

        /// <summary>
        /// Handle from AddFontMemResourceEx that keeps the private font registered; it is released
        /// last in Dispose.
        /// </summary>
        private readonly IntPtr fontResource;
        private readonly IntPtr dc;
        private readonly IntPtr font;
        private readonly IntPtr oldFont;
        /// <summary>
        /// Uniscribe's per-font cache, filled by the first ScriptShape call and reused by every
        /// later ScriptShape and ScriptPlace call; it is not readonly because Uniscribe writes it
        /// through a ref parameter.
        /// </summary>
        private IntPtr cache;
        /// <summary>
        /// The raw font bytes, kept so the font file itself stays available to callers after
        /// construction.
        /// </summary>
        internal readonly byte[] FontFile;

        [DllImport("usp10.dll", EntryPoint = "ScriptItemize")]
        private static extern int ScriptItemize([MarshalAs(UnmanagedType.LPWStr)] string text, int length, int maxItems,
            IntPtr control, IntPtr state, [Out] ScriptItem[] items, out int count);

        [DllImport("usp10.dll", EntryPoint = "ScriptShape")]
        private static extern int ScriptShape(IntPtr hdc, ref IntPtr cache, [MarshalAs(UnmanagedType.LPWStr)] string chars,
            int charCount, int maxGlyphs, ref ScriptAnalysis analysis, [Out] ushort[] glyphs, [Out] ushort[] clusters, [Out] ushort[] visAttrs, out int glyphCount);

        [DllImport("usp10.dll", EntryPoint = "ScriptPlace")]
        private static extern int ScriptPlace(IntPtr hdc, ref IntPtr cache, ushort[] glyphs, int glyphCount, ushort[] visAttrs,
            ref ScriptAnalysis analysis, [Out] int[] advances, [Out] GlyphOffset[] offsets, out Abc abc);

        [DllImport("usp10.dll", EntryPoint = "ScriptFreeCache")]
        private static extern int ScriptFreeCache(ref IntPtr cache);

        [DllImport("gdi32.dll", EntryPoint = "AddFontMemResourceEx")]
        private static extern IntPtr AddFontMemResourceEx(byte[] font, uint length, IntPtr reserved, out uint installed);

        [DllImport("gdi32.dll", EntryPoint = "RemoveFontMemResourceEx")]
        private static extern bool RemoveFontMemResourceEx(IntPtr handle);

        [DllImport("gdi32.dll", EntryPoint = "CreateFontW", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFontW(int height, int width, int escapement, int orientation, int weight,
            uint italic, uint underline, uint strike, uint charset, uint outPrecision, uint clipPrecision, uint quality,
            uint pitch, string face);

        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
        private static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(IntPtr obj);

        [DllImport("gdi32.dll", EntryPoint = "GetFontData")]
        private static extern uint GetFontData(IntPtr hdc, uint table, uint offset, IntPtr buffer, uint length);

        [StructLayout(LayoutKind.Sequential)]
        private struct Abc {
            internal int A;
            internal uint B;
            internal int C;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct GlyphOffset {
            internal int Du;
            internal int Dv;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ScriptItem {
            internal int CharPos;
            internal ScriptAnalysis Analysis;
        }

        /// <summary>
        /// Two 16-bit words that hold Uniscribe's analysis bitfields; ShapeItem treats the low ten
        /// bits of Flags as the item's script.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ScriptAnalysis {
            internal ushort Flags;
            internal ushort State;
        }

        /// <summary>
        /// Registers the font privately, creates a font of that face in a memory DC, and rejects
        /// the setup if GDI picked some other face. On that failure it releases whatever it already
        /// created before throwing.
        /// </summary>
        internal UniscribeShaper(byte[] fontFile) {
            FontFile = fontFile;
            uint installed;
            fontResource = AddFontMemResourceEx(fontFile, (uint)fontFile.Length, IntPtr.Zero, out installed);
            if (fontResource == IntPtr.Zero) {
                throw new InvalidOperationException("Windows could not load the bundled Devanagari font.");
            }
            dc = CreateCompatibleDC(IntPtr.Zero);
            // A negative height asks for an em of 1000 logical units, so the advances and offsets
            // that ScriptPlace returns are in thousandths of the em.
            font = CreateFontW(-1000, 0, 0, 0, 400, 0, 0, 0, 1, 0, 0, 0, 0, FaceName);
            oldFont = SelectObject(dc, font);
            // With table 0 and no buffer, GetFontData returns the size of the whole font selected
            // in the DC. If that differs from the bundled file's length, the font name resolved to
            // a substitute.
            if (GetFontData(dc, 0, 0, IntPtr.Zero, 0) != (uint)fontFile.Length) {
                Dispose();
                throw new InvalidOperationException("Windows substituted a different font for Noto Sans Devanagari.");
            }
        }

        /// <summary>
        /// Returns null, not an exception, when the resource is absent, so callers must check the
        /// result before building a shaper.
        /// </summary>
        internal static byte[] LoadBundledFont() {
            using (Stream s = typeof(UniscribeShaper).Assembly.GetManifestResourceStream(ResourceName)) {
                if (s == null) {
                    return null;
                }
                using (MemoryStream ms = new MemoryStream()) {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Null or empty text yields an empty list without calling Uniscribe.
        /// </summary>
        public List<ShapedGlyph> Shape(string text) {
            List<ShapedGlyph> output = new List<ShapedGlyph>();
            if (string.IsNullOrEmpty(text)) {
                return output;
            }
            // ScriptItemize writes a closing entry after the last item, so the array is one larger
            // than the maxItems passed. For a 6-character string that is 8 entries with maxItems
            // 7.
            ScriptItem[] raw = new ScriptItem[text.Length + 2];
            int itemCount;
            Check(ScriptItemize(text, text.Length, raw.Length - 1, IntPtr.Zero, IntPtr.Zero, raw, out itemCount), "ScriptItemize");
            for (int i = 0; i < itemCount; i++) {
                int start = raw[i].CharPos;
                // The closing entry's CharPos is the text length, so this difference also works
                // for the last item.
                int length = raw[i + 1].CharPos - start;
                ShapeItem(text.Substring(start, length), raw[i].Analysis, output);
            }
            return output;
        }

        /// <summary>
        /// Shapes one run and appends one ShapedGlyph per glyph, each with its advance, offset and
        /// the characters whose cluster starts at that glyph.
        /// </summary>
        private void ShapeItem(string run, ScriptAnalysis analysis, List<ShapedGlyph> output) {
            // The first guess is 1.5 glyphs per character plus 16. A 10-character run starts at 31
            // slots, then doubles to 62, 124 and so on when Uniscribe reports it is too small.
            int glyphCapacity = run.Length * 3 / 2 + 16;
            ushort[] glyphs;
            // Uniscribe gives one cluster entry per character, so this array keeps its size across
            // retries. Only the glyph buffers are reallocated.
            ushort[] clusters = new ushort[run.Length];
            ushort[] visual;
            int glyphCount;
            bool fallbackTried = false;
            int hr;
            while (true) {
                glyphs = new ushort[glyphCapacity];
                visual = new ushort[glyphCapacity];
                hr = ScriptShape(dc, ref cache, run, run.Length, glyphCapacity, ref analysis, glyphs, clusters, visual, out glyphCount);
                // Doubling stops once capacity reaches 65536. The next out-of-memory result then
                // leaves the loop and Check turns it into an exception.
                if (hr == EOutOfMemory && glyphCapacity < 1 << 16) {
                    glyphCapacity *= 2;
                    continue;
                }
                // The fallbackTried flag allows only one retry of this kind. It clears the script
                // bits so that Uniscribe shapes the run without script-specific rules.
                if (hr == ScriptNotInFont && !fallbackTried) {
                    // A script tag the font lacks cannot be forced onto its glyphs.
                    fallbackTried = true;
                    analysis.Flags = (ushort)(analysis.Flags & unchecked((ushort)~0x03FF));
                    continue;
                }
                break;
            }
            // Any other failure, or a retry that failed too, throws here before ScriptPlace runs.
            Check(hr, "ScriptShape");
            int[] advances = new int[glyphCount];
            GlyphOffset[] offsets = new GlyphOffset[glyphCount];
            Abc unusedWidths;
            // ScriptPlace needs the same DC, cache, analysis and visual attributes that
            // ScriptShape used. The overall ABC widths it returns are ignored.
            Check(ScriptPlace(dc, ref cache, glyphs, glyphCount, visual, ref analysis, advances, offsets, out unusedWidths), "ScriptPlace");
            string[] text = new string[glyphCount];
            // clusters[i] is the first glyph of character i's cluster, so a cluster's characters
            // gather on that glyph. For a three-character conjunct shaped to one glyph, that
            // glyph's Text holds all three; other glyphs in a multi-glyph cluster get an empty
            // Text.
            for (int i = 0; i < run.Length; i++) {
                int glyph = clusters[i];
                if (glyph < glyphCount) {
                    text[glyph] = (text[glyph] ?? string.Empty) + run[i];
                }
            }
            for (int i = 0; i < glyphCount; i++) {
                output.Add(new ShapedGlyph {
                    Glyph = glyphs[i],
                    Advance = advances[i],
                    OffsetX = offsets[i].Du,
                    OffsetY = offsets[i].Dv,
                    Text = text[i] ?? string.Empty,
                });
            }
        }

        /// <summary>
        /// Any nonzero HRESULT, including positive success codes, is treated as failure. The
        /// message shows the call name and the code in eight hex digits.
        /// </summary>
        private static void Check(int hr, string call) {
            if (hr != 0) {
                throw new InvalidOperationException(call + " failed (0x" + hr.ToString("X8") + ").");
            }
        }

        /// <summary>
        /// Frees in reverse order of creation: the cache first, then the original font is put back
        /// so the DC can be deleted, then the font object, and the registered font last.
        /// </summary>
        public void Dispose() {
            if (cache != IntPtr.Zero) {
                ScriptFreeCache(ref cache);
            }
            if (dc != IntPtr.Zero) {
                if (oldFont != IntPtr.Zero) {
                    SelectObject(dc, oldFont);
                }
                DeleteDC(dc);
            }
            if (font != IntPtr.Zero) {
                DeleteObject(font);
            }
            if (fontResource != IntPtr.Zero) {
                RemoveFontMemResourceEx(fontResource);
            }
        }
    }
}
