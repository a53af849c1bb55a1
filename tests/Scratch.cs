/*
 * Shared by the tests: they change process-wide state (environment variables, the history path,
 * files under LocalApplicationData), so they run one at a time, each in a scratch folder of its own.
 * Windows are built and pumped on one thread: Mono posts every WinForms continuation to the thread
 * that first made a control, so a window made on another test thread would never see its awaits
 * finish.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PcMaintenance.Tests
{
    internal static class Scratch
    {
        private static readonly BlockingCollection<Action> windowWork = new BlockingCollection<Action>();

        static Scratch()
        {
            Thread windowThread = new Thread(() => { foreach (Action work in windowWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            windowThread.SetApartmentState(ApartmentState.STA);
            windowThread.Start();
        }

        internal static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "pcm-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        internal static void OnWindowThread(Action body)
        {
            ExceptionDispatchInfo failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                windowWork.Add(() =>
                {
                    try { body(); }
                    catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (failure != null) failure.Throw();
        }

        /// <summary>Pumps the window thread's messages until done() holds or the seconds pass.</summary>
        internal static void PumpUntil(Func<bool> done, int seconds)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until && !done()) Application.DoEvents();
        }
    }
}
