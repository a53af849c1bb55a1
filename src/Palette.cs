/*
 * Theme colours and DPI scaling shared by every window. Get returns the four colours of a theme as
 * "#RRGGBB" text keyed Background, Surface, Text and Accent; Dark is the main window's starting
 * look, Light is chosen by name in any case, and anything else falls back to Dark. ScaleForDpi
 * turns a size designed at 96 DPI into the size for the given DPI.
 */
using System;
using System.Collections.Generic;

namespace PcMaintenance
{
    internal static class Palette
    {
        /// <summary>
        /// Linear and rounded to the nearest pixel, so 1060 at 144 DPI becomes 1590; a DPI of zero
        /// or less is taken as 96.
        /// </summary>
        internal static int ScaleForDpi(int value, int dpi)
        {
            if (dpi <= 0) dpi = 96;
            return (int)Math.Round(value * (double)dpi / 96.0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// A new dictionary on each call, so callers may keep or change it. The Light colours stay
        /// apart from its fixed Muted (74,86,112), and its background is light enough that windows
        /// testing the red channel treat it as a light theme.
        /// </summary>
        internal static Dictionary<string, string> Get(string theme)
        {
            if (string.Equals(theme, "Light", StringComparison.OrdinalIgnoreCase))
                return new Dictionary<string, string> {
                    { "Background", "#F4F1E8" }, { "Surface", "#FFFFFF" }, { "Text", "#14213D" }, { "Accent", "#7A5A00" } };
            return new Dictionary<string, string> {
                { "Background", "#0B1A3A" }, { "Surface", "#142850" }, { "Text", "#F6F4EC" }, { "Accent", "#D4AF37" } };
        }
    }
}
