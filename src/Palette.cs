// Skeleton: filled by issue "Build, start and the main window".
using System;
using System.Collections.Generic;
namespace PcMaintenance
{
    internal static class Palette
    {
        internal static int ScaleForDpi(int value, int dpi) { throw new NotImplementedException("Build, start and the main window"); }
        internal static Dictionary<string, string> Get(string theme) { throw new NotImplementedException("Build, start and the main window"); }
    }
}
