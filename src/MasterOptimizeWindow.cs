/*
 * Runs a one-pass tune-up as four parallel tasks and shows the results live in a window. The
 * window's ExecuteAsync starts MasterOptimizeRunner.Run on a pool thread and passes it an
 * IProgress that brings each report back to the UI thread. There each report moves the bar,
 * appends to the log and fills one of four summary cards chosen by its card key. Run takes
 * baseline readings, scores them, starts the tasks, waits for them (saying so when they take
 * longer than a few seconds), then rescores. It returns a result object that the window uses to
 * set the cards' final text.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PcMaintenance
{
    /// <summary>Runs the optimization routines in parallel and reports progress.</summary>
    internal static class MasterOptimizeRunner
    {
        /// <summary>
        /// Starts at 100 and subtracts one penalty per reading. RAM use of 90% or more costs 30,
        /// 82% or more costs 20 and 70% or more costs 8. Free space under 10 GiB costs 25 and under
        /// 25 GiB costs 12. A negative latency (failed ping) costs 15 and over 120 ms costs 8. A
        /// NaN reading is skipped and costs nothing. Example: 85% RAM, 20 GiB free and latency -1
        /// give 100-20-12-15 = 53. The worst case is 30, so the clamp to 10..100 leaves every
        /// reachable score unchanged.
        /// </summary>
        internal static int ComputeHealthScore(double ramPercent, double cFreeGiB, long latencyMs)
        {
            int s = 100;
            if (!double.IsNaN(ramPercent))
            {
                if (ramPercent >= 90) s -= 30;
                else if (ramPercent >= 82) s -= 20;
                else if (ramPercent >= 70) s -= 8;
            }
            if (!double.IsNaN(cFreeGiB))
            {
                if (cFreeGiB < 10) s -= 25;
                else if (cFreeGiB < 25) s -= 12;
            }
            if (latencyMs < 0) s -= 15;
            else if (latencyMs > 120) s -= 8;
            return Math.Max(10, Math.Min(100, s));
        }

        /// <summary>
        /// Returns free space on the drive holding the system directory in GiB (bytes / 1024³). It
        /// returns NaN when the drive is not ready or any call throws, which ComputeHealthScore
        /// treats as no penalty.
        /// </summary>
        private static double SystemDriveFreeGiB()
        {
            try
            {
                DriveInfo d = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
                return d.IsReady ? d.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0) : double.NaN;
            }
            catch { return double.NaN; }
        }

        /// <summary>
        /// The NET card: the latency and whether the DNS flush worked, or the flush alone when the
        /// ping failed.
        /// </summary>
        internal static string NetCardText(MasterOptimizeResult res)
        {
            return res.LatencyMs >= 0 ? (res.LatencyMs + (res.DnsFlushed ? " ms (DNS OK)" : " ms (DNS not flushed)")) : (res.DnsFlushed ? "DNS Flushed" : "DNS not flushed");
        }

        /// <summary>
        /// Sends one ping with a 2000 ms timeout and returns the round trip in ms. Any non-success
        /// status or exception gives -1, which the scorer and the NET card both read as offline.
        /// </summary>
        private static long QuickPingMs(string host)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    PingReply reply = ping.Send(host, 2000);
                    return reply != null && reply.Status == IPStatus.Success ? reply.RoundtripTime : -1L;
                }
            }
            catch { return -1L; }
        }

        internal static MasterOptimizeResult Run(IProgress<MasterOptimizeProgress> progress, CancellationToken ct)
        {
            Stopwatch sw = Stopwatch.StartNew();
            MasterOptimizeResult res = new MasterOptimizeResult();
            int completedSteps = 0;
            object sync = new object();
            // All four tasks share this delegate, so the lock keeps the step counter, the Logs
            // list and the order of progress reports consistent across threads. Only calls with a
            // card key count as a step, and the percent is 10 + 22 per step, capped at 98. The
            // three keyed steps give 32, 54 and 76, which leaves 100 to the final report.
            Action<string, string, string> report = delegate(string msg, string cardKey, string cardVal)
            {
                lock (sync)
                {
                    if (cardKey != null) completedSteps++;
                    int pct = Math.Min(98, 10 + (completedSteps * 22));
                    res.Logs.Add("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg);
                    if (progress != null)
                        progress.Report(new MasterOptimizeProgress { Percent = pct, Message = msg, CardKey = cardKey, CardValue = cardVal });
                }
            };

            double startFree = SystemDriveFreeGiB();
            res.BeforeRamPercent = Readings.MemoryPercent();
            // The baseline passes a fixed 30 ms latency, which falls in no penalty band, because
            // no ping has run yet.
            res.ScoreBefore = ComputeHealthScore(res.BeforeRamPercent, startFree, 30L);
            report("Starting parallel Master Optimize (Baseline RAM " + res.BeforeRamPercent.ToString("N1") + "%, C:\\ Free " + startFree.ToString("N1") + " GiB, Health " + res.ScoreBefore + "/100)...", null, null);

            Task ramTask = Task.Run(delegate
            {
                // Cancellation is checked only before each task starts its work; a task that is
                // already running finishes its call.
                if (ct.IsCancellationRequested) return;
                RamBoostResult r = OptimizationEngine.BoostRam(true);
                // The AfterRamPercent set here is overwritten by a fresh reading once the tasks
                // have been waited on.
                res.AfterRamPercent = r.AfterPercent;
                res.RamFreedBytes = r.FreedBytes;
                report("RAM Boost: " + r.Note, "RAM", Readings.FormatBytes(res.RamFreedBytes) + " (" + res.BeforeRamPercent.ToString("N0") + "%->" + res.AfterRamPercent.ToString("N0") + "%)");
            });

            Task diskTask = Task.Run(delegate
            {
                if (ct.IsCancellationRequested) return;
                DeepCleanResult r = OptimizationEngine.ExecuteDeepClean(true, null);
                res.DiskFreedBytes = r.TotalBytesFreed;
                res.JunkFilesRemoved = r.TotalFilesRemoved;
                report("Disk Cleanup: Removed " + r.TotalFilesRemoved.ToString("N0") + " junk files, recovered " + Readings.FormatBytes(r.TotalBytesFreed) + (r.RecycleBinEmptied ? " (Recycle Bin emptied)" : "") + ".", "DISK", Readings.FormatBytes(res.DiskFreedBytes) + " (" + res.JunkFilesRemoved.ToString("N0") + " files)");
            });

            Task networkTask = Task.Run(delegate
            {
                if (ct.IsCancellationRequested) return;
                string dns = BoosterChecks.FlushDns();
                // The flush counts as done only when the returned text contains "cleared",
                // compared case-insensitively.
                res.DnsFlushed = dns.IndexOf("cleared", StringComparison.OrdinalIgnoreCase) >= 0;
                string pingHost = OptimizationEngine.PingTarget("1.1.1.1");
                res.LatencyMs = MasterOptimizeRunner.QuickPingMs(pingHost);
                report("Network: " + dns + " Latency to " + pingHost + ": " + (res.LatencyMs >= 0 ? (res.LatencyMs + " ms") : "Offline/Timeout") + ".", "NET", NetCardText(res));
            });

            Task performanceTask = Task.Run(delegate
            {
                if (ct.IsCancellationRequested) return;
                PerfBoostResult r = OptimizationEngine.BoostPerformance();
                res.PowerPlan = r.ActivePowerPlan;
                res.SmartStatus = OptimizationEngine.CheckDiskSmartStatus();
                // This report has no card key, so it does not advance the percent.
                report("Performance & Health: " + r.Summary + " | SMART: " + res.SmartStatus, null, null);
            });

            // Blocks until all four tasks finish. A task still running after 5500 ms is reported as
            // such and waited for, so the after-readings, the summary and the history line below
            // count every result and no task reports after the final one.
            Task all = Task.WhenAll(ramTask, diskTask, networkTask, performanceTask);
            if (!all.Wait(5500))
            {
                report("Some tasks take longer than usual; waiting for them to finish...", null, null);
                all.Wait();
            }
            double endFree = SystemDriveFreeGiB();
            res.AfterRamPercent = Readings.MemoryPercent();
            // Taking the larger of the baseline and the new score means the reported health never
            // drops below the baseline.
            res.ScoreAfter = Math.Max(res.ScoreBefore, ComputeHealthScore(res.AfterRamPercent, endFree, res.LatencyMs));
            sw.Stop();
            res.ElapsedSeconds = sw.Elapsed.TotalSeconds;

            string summary = "Master Optimize complete in " + res.ElapsedSeconds.ToString("N1") + "s: RAM " + res.BeforeRamPercent.ToString("N1") + "%->" + res.AfterRamPercent.ToString("N1") + "% (" + Readings.FormatBytes(res.RamFreedBytes) + " freed), Disk " + Readings.FormatBytes(res.DiskFreedBytes) + " recovered (" + res.JunkFilesRemoved.ToString("N0") + " files), Health " + res.ScoreBefore + "->" + res.ScoreAfter + "/100.";
            // This report is sent after the tasks with SCORE as its key, so the bar reaches 100
            // and the score card is filled last.
            if (progress != null)
                progress.Report(new MasterOptimizeProgress { Percent = 100, Message = summary, CardKey = "SCORE", CardValue = res.ScoreBefore + " -> " + res.ScoreAfter + "/100" });
            res.Logs.Add("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + summary);
            // Each run is written to the history with the same summary text that the final report
            // and the log carry.
            History.RecordCurrentUser("1-Click Master Optimize", "OK", summary);
            return res;
        }
    }

    /// <summary>Visual 1-Click Master Optimize progress window with summary dashboard.</summary>
    internal sealed class MasterOptimizeWindow : Form
    {
        private readonly ProgressBar progressBar;
        private readonly Label statusLabel;
        private readonly TextBox logBox;
        private readonly Label ramCardVal, diskCardVal, netCardVal, scoreCardVal;
        private readonly Button rerunBtn, closeBtn;
        private CancellationTokenSource cts;
        /// <summary>
        /// A new cts is made on every run. The running flag stops ExecuteAsync from overlapping
        /// between the start on Shown and a Run Again click.
        /// </summary>
        private bool running;

        internal MasterOptimizeWindow()
        {
            Text = "EVRIVIK AI Maintenance — 1-Click Master Optimize";
            int dpi = SettingsWindow.DpiOf(this);
            ClientSize = new Size(Palette.ScaleForDpi(860, dpi), Palette.ScaleForDpi(600, dpi));
            MinimumSize = new Size(Palette.ScaleForDpi(700, dpi), Palette.ScaleForDpi(480, dpi));
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 10f);
            BackColor = Dashboard.Canvas;
            ForeColor = Dashboard.Ink;

            // Six rows from top to bottom: title, status, progress bar, cards, the log (which
            // takes the remaining height) and buttons. The fixed heights are scaled by the
            // window's DPI.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(Palette.ScaleForDpi(18, dpi)), ColumnCount = 1, RowCount = 6 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(42, dpi)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(28, dpi)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(26, dpi)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(96, dpi)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(44, dpi)));

            Label title = new Label { Text = "1-Click Master Optimize", Font = new Font("Segoe UI", 18f, FontStyle.Bold), ForeColor = Dashboard.Accent, Dock = DockStyle.Fill };
            root.Controls.Add(title, 0, 0);

            statusLabel = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Dashboard.Muted };
            root.Controls.Add(statusLabel, 0, 1);

            progressBar = new ProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100 };
            progressBar.AccessibleName = "Master optimization progress";
            root.Controls.Add(progressBar, 0, 2);

            TableLayoutPanel cards = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Padding = new Padding(0, 6, 0, 6) };
            for (int i = 0; i < 4; i++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            cards.Controls.Add(SummaryCard("RAM FREED", out ramCardVal), 0, 0);
            cards.Controls.Add(SummaryCard("DISK RECOVERED", out diskCardVal), 1, 0);
            cards.Controls.Add(SummaryCard("NETWORK LATENCY", out netCardVal), 2, 0);
            cards.Controls.Add(SummaryCard("HEALTH SCORE", out scoreCardVal), 3, 0);
            root.Controls.Add(cards, 0, 3);

            logBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Dashboard.PanelColor, ForeColor = Dashboard.Ink, BorderStyle = BorderStyle.FixedSingle, AccessibleName = "Optimization log" };
            root.Controls.Add(logBox, 0, 4);

            // With right-to-left flow, the first button added, Close, sits at the far right.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            rerunBtn = new Button { Text = "Run Again", AutoSize = true, Enabled = false };
            closeBtn = new Button { Text = "Close", AutoSize = true };
            closeBtn.DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(closeBtn);
            buttons.Controls.Add(rerunBtn);
            root.Controls.Add(buttons, 0, 5);

            Controls.Add(root);
            Dashboard.StyleButtons(this);
            // Esc presses Close, which cancels any run before closing.
            CancelButton = closeBtn;
            Dashboard.FitToScreen(this);

            rerunBtn.Click += async delegate { await ExecuteAsync(); };
            closeBtn.Click += delegate { if (cts != null) cts.Cancel(); Close(); };
            // Closing the window any other way also cancels a run that is still going.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (running && cts != null) cts.Cancel(); };

            // The first run starts as soon as the window is shown.
            Shown += async delegate { await ExecuteAsync(); };
        }

        /// <summary>
        /// Builds a caption-over-value card and hands back the value label for later updates. The
        /// caption is added after the value, so it docks first and takes the top strip, and the
        /// value fills what remains.
        /// </summary>
        private static Panel SummaryCard(string caption, out Label val)
        {
            Panel card = new Panel { BackColor = Dashboard.PanelColor, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 0), Padding = new Padding(10, 8, 10, 8) };
            Label cap = new Label { Text = caption, Dock = DockStyle.Top, Height = Dashboard.Px(20), ForeColor = Dashboard.Muted, Font = new Font("Segoe UI", 8.5f), AutoEllipsis = true };
            val = new Label { Text = "—", Dock = DockStyle.Fill, ForeColor = Dashboard.Accent, Font = new Font("Segoe UI", 12f, FontStyle.Bold), AutoEllipsis = true };
            card.Controls.Add(val);
            card.Controls.Add(cap);
            return card;
        }

        private async Task ExecuteAsync()
        {
            // Returns at once while a run is in progress, so a second start does nothing.
            if (running) return;
            running = true;
            rerunBtn.Enabled = false;
            progressBar.Value = 0;
            logBox.Clear();
            ramCardVal.Text = "Working...";
            diskCardVal.Text = "Working...";
            netCardVal.Text = "Working...";
            scoreCardVal.Text = "Working...";
            cts = new CancellationTokenSource();
            // The Progress<T> made here captures the UI thread's context, so this callback runs on
            // the UI thread even though Run reports from pool threads. The IsDisposed check drops
            // reports that arrive after the window has closed.
            Progress<MasterOptimizeProgress> progress = new Progress<MasterOptimizeProgress>(delegate(MasterOptimizeProgress p)
            {
                if (IsDisposed) return;
                progressBar.Value = Math.Max(0, Math.Min(100, p.Percent));
                statusLabel.Text = p.Message;
                logBox.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + p.Message + Environment.NewLine);

                if (p.CardKey == "RAM") ramCardVal.Text = p.CardValue;
                else if (p.CardKey == "DISK") diskCardVal.Text = p.CardValue;
                else if (p.CardKey == "NET") netCardVal.Text = p.CardValue;
                else if (p.CardKey == "SCORE") scoreCardVal.Text = p.CardValue;
            });

            try
            {
                // Run blocks until its tasks are done or timed out, so it runs on a pool thread to
                // keep the window responsive.
                MasterOptimizeResult res = await Task.Run(delegate { return MasterOptimizeRunner.Run(progress, cts.Token); });
                if (IsDisposed) return;
                // Dashboard cards are already updated via Progress; ensure final visuals are complete
                ramCardVal.Text = Readings.FormatBytes(res.RamFreedBytes) + " (" + res.BeforeRamPercent.ToString("N0") + "%->" + res.AfterRamPercent.ToString("N0") + "%)";
                diskCardVal.Text = Readings.FormatBytes(res.DiskFreedBytes) + " (" + res.JunkFilesRemoved.ToString("N0") + " files)";
                netCardVal.Text = MasterOptimizeRunner.NetCardText(res);
                scoreCardVal.Text = res.ScoreBefore + " -> " + res.ScoreAfter + "/100";
                statusLabel.Text = "Optimization complete in " + res.ElapsedSeconds.ToString("N1") + "s.";
            }
            catch (Exception ex)
            {
                if (!IsDisposed) statusLabel.Text = "Optimization error: " + ex.Message;
            }
            finally
            {
                running = false;
                // Run Again is re-enabled whatever the outcome, including after an error.
                if (!IsDisposed) rerunBtn.Enabled = true;
            }
        }
    }
}
