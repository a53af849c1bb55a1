/*
 * Contract for turning a text string into a list of shaped glyphs.
 */
using System.Collections.Generic;

namespace PcMaintenance
{
    internal interface IPdfShaper
    {
        List<ShapedGlyph> Shape(string text);
    }
}
