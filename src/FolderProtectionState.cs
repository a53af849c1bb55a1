/*
 * Three protection states for a folder, with fixed numeric values.
 */
namespace PcMaintenance
{
    internal enum FolderProtectionState
    {
        Normal = 0,
        Reference = 1,
        Excluded = 2,
    }
}
