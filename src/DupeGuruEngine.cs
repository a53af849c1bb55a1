// Skeleton: filled by issue "Duplicate finder".
using System;
using System.Collections.Generic;
using System.Threading;
namespace PcMaintenance
{
    internal sealed class DuplicateFile
    {
        internal int Group;
        internal string Path;
        internal long Length;
    }

    internal static class DupeGuruEngine
    {
        const string Issue = "Duplicate finder";
        internal static DupeScanResult Scan(List<ScanFolderEntry> folders, DupeScanMode mode, int hardness, bool mixKind, IProgress<string> progress, CancellationToken token) { throw new NotImplementedException(Issue); }
        internal static List<ScanFolderEntry> DetectAllSources() { throw new NotImplementedException(Issue); }
        internal static void SwapReference(List<DupeItem> items, DupeItem newReference) { throw new NotImplementedException(Issue); }
        internal static bool ReplaceWithHardlink(DupeItem duplicate, DupeItem reference, out string error) { throw new NotImplementedException(Issue); }
        internal static bool DeleteItemSafely(DupeItem item, bool permanent) { throw new NotImplementedException(Issue); }
        internal static void AddIgnoredPair(string referencePath, string duplicatePath) { throw new NotImplementedException(Issue); }
        internal static void ClearIgnoreList() { throw new NotImplementedException(Issue); }
    }
}
