/*
 * Five duplicate-scan modes, numbered explicitly from zero to four.
 */
namespace PcMaintenance
{
    internal enum DupeScanMode
    {
        StandardContents = 0,
        StandardFilename = 1,
        StandardFolders = 2,
        PictureFuzzy = 3,
        MusicAudio = 4,
    }
}
