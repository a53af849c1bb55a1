// Skeleton: filled by issue "Build, start and the main window".
using System;
using System.Collections.Generic;
namespace PcMaintenance
{
    internal static class MaintenanceHistory
    {
        internal static string DefaultPath(string localAppData) { throw new NotImplementedException("Build, start and the main window"); }
        internal static IEnumerable<string> ReadLines(string path) { throw new NotImplementedException("Build, start and the main window"); }
    }
}
