/*
 * Shared by the tests: they change process-wide state (environment variables, the history path,
 * files under LocalApplicationData), so they run one at a time, each in a scratch folder of its own.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PcMaintenance.Tests
{
    internal static class Scratch
    {
        // Earlier tests leave a few pool threads blocked in process and socket reads, and Mono adds
        // pool threads slowly while the CPU is busy, so the windows' Task.Run work could wait for
        // a long time on a loaded machine.
        static Scratch() { System.Threading.ThreadPool.SetMinThreads(16, 16); }

        internal static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "pcm-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
