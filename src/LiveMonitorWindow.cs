/*
 * Samples machine load on a background task and shows it in a window without changing anything.
 * The form's timer ticks on the UI thread, SampleAsync hands one LiveSampler.Take call to
 * Task.Run, and the returned LiveSnapshot is applied to the graphs, labels and both grids back on
 * the UI thread. LiveSampler keeps each process's processor time between calls, so a process's CPU
 * share covers only the time since the previous reading. The busy flag keeps at most one reading
 * in flight, and the closing flag decides whether the window or that reading disposes the sampler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PcMaintenance
{
    /// <summary>Everything the live monitor needs for one reading, gathered on the worker thread.</summary>
    internal sealed class LiveSnapshot
    {
        /// <summary>
        /// Raw numbers kept in the history window and graphs; Take always leaves DiskBusyPercent as
        /// NaN.
        /// </summary>
        internal ResourceSample Sample = new ResourceSample();
        /// <summary>
        /// Display strings: a NaN reading becomes "Measuring" for CPU and "Unknown" for the rest,
        /// so the labels never show NaN.
        /// </summary>
        internal string CpuText = "Measuring";
        internal string RamText = "Unknown";
        internal string AvailableText = "Unknown";
        internal string DiskResponse = "Unknown";
        internal string DiskQueue = "Unknown";
        internal List<ProcessSample> Top = new List<ProcessSample>();
    }

    /// <summary>
    /// Owns the live CPU meter, the per-instance disk meters and the per-process readings, so the
    /// elapsed wall time and processor time always come from the same call instead of being
    /// assembled by hand.
    /// </summary>
    internal sealed class LiveSampler : IDisposable
    {
        /// <summary>
        /// Row limit handed to ResourceRules.TopProcesses for the process grid.
        /// </summary>
        private const int TopCount = 8;

        private readonly CpuMeter cpu = new CpuMeter();
        private readonly DiskCounters disk = new DiskCounters();
        /// <summary>
        /// Processor time per PID from the previous pass, the baseline for the next percentage;
        /// entries for PIDs not seen in a pass are removed.
        /// </summary>
        private readonly Dictionary<int, TimeSpan> lastProcessCpu = new Dictionary<int, TimeSpan>();
        /// <summary>
        /// Never below 1, even if ProcessorCount reports zero.
        /// </summary>
        private readonly int cores = Math.Max(1, Environment.ProcessorCount);
        /// <summary>
        /// MinValue means no pass has run yet; Processes then uses zero wall seconds.
        /// </summary>
        private DateTime lastWallUtc = DateTime.MinValue;
        private bool disposed;

        /// <summary>Take one reading. An unreadable counter becomes "Unknown".</summary>
        internal LiveSnapshot Take()
        {
            // SampleAsync catches this when the window has already disposed the sampler.
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(LiveSampler));
            }

            // One timestamp serves both the sample time and the wall interval for the process
            // percentages.
            DateTime now = DateTime.UtcNow;
            LiveSnapshot snap = new LiveSnapshot();

            // Sample must run before Last is read, or Last still holds the previous reading.
            cpu.Sample();
            double cpuValue = cpu.Last;
            double ramPercent = Readings.MemoryPercent();
            double availableGiB = Readings.AvailableGiB();
            // Element 0 is the response text and element 1 the queue text; a shorter array leaves
            // the missing ones as "Unknown".
            string[] disks = disk.Sample();

            snap.Sample.Time = now;
            snap.Sample.CpuPercent = cpuValue;
            snap.Sample.RamPercent = ramPercent;
            snap.Sample.DiskBusyPercent = double.NaN;

            // Invariant culture keeps a dot as separator whatever the user's locale, e.g. 12.345
            // becomes "12.3%".
            snap.CpuText = double.IsNaN(cpuValue) ? "Measuring" : cpuValue.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            snap.RamText = double.IsNaN(ramPercent) ? "Unknown" : ramPercent.ToString("0.0", CultureInfo.InvariantCulture) + "% used";
            snap.AvailableText = double.IsNaN(availableGiB) ? "Unknown" : availableGiB.ToString("0.0", CultureInfo.InvariantCulture) + " GB free";
            snap.DiskResponse = disks.Length > 0 ? disks[0] : "Unknown";
            snap.DiskQueue = disks.Length > 1 ? disks[1] : "Unknown";

            // Processes runs on every Take, which keeps lastProcessCpu and lastWallUtc one
            // interval behind.
            snap.Top = ResourceRules.TopProcesses(Processes(now), TopCount);
            return snap;
        }

        /// <summary>Per-process CPU and memory, together with the run totals behind the percentage.</summary>
        private List<ProcessSample> Processes(DateTime now)
        {
            List<ProcessSample> all = new List<ProcessSample>();
            HashSet<int> seen = new HashSet<int>();

            // Zero on the first pass, so a process is never credited with its whole lifetime.
            double wallSeconds = lastWallUtc == DateTime.MinValue ? 0.0 : (now - lastWallUtc).TotalSeconds;

            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    int id = p.Id;
                    // The PID counts as seen before its times are read, so a process whose
                    // TotalProcessorTime throws keeps its old baseline instead of losing it.
                    seen.Add(id);

                    TimeSpan total = p.TotalProcessorTime;
                    // Stays NaN for a process seen for the first time, since there is no earlier
                    // total; the grid shows it as "Measuring".
                    double percent = double.NaN;
                    if (lastProcessCpu.TryGetValue(id, out TimeSpan previous))
                    {
                        percent = ResourceRules.ProcessPercent(previous, total, wallSeconds, cores);
                    }

                    // Stored even on first sight, so the next pass has a baseline.
                    lastProcessCpu[id] = total;
                    all.Add(new ProcessSample
                    {
                        Id = id,
                        Name = p.ProcessName,
                        CpuPercent = percent,
                        WorkingSetBytes = p.WorkingSet64,
                    });
                }
                catch (InvalidOperationException)
                {
                    // A process that exited or whose details are denied is left out of this pass's
                    // list.
                    continue;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    continue;
                }
                finally
                {
                    // Runs on every path, including the continue in the catch blocks, so no
                    // Process handle is left open.
                    p.Dispose();
                }
            }

            // Forget processes that exited, so memory does not grow forever.
            List<int> missing = new List<int>();
            // Stale IDs are gathered first because a Dictionary cannot be changed while its Keys
            // are being enumerated.
            foreach (int id in lastProcessCpu.Keys)
            {
                if (!seen.Contains(id)) { missing.Add(id); }
            }

            foreach (int id in missing)
            {
                lastProcessCpu.Remove(id);
            }

            // Updated only after the whole pass, so every process in this pass used the same
            // interval.
            lastWallUtc = now;
            return all;
        }

        /// <summary>
        /// A second call returns at once; after the first, Take throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            disk.Dispose();
            lastProcessCpu.Clear();
        }
    }

    /// <summary>
    /// Live resource monitor. A warning needs five consecutive high readings.
    /// Nothing is changed on the computer.
    /// </summary>
    internal sealed class LiveMonitorWindow : Form
    {
        /// <summary>
        /// Readings kept for ResourceRules.Recommend; adding the 121st drops the oldest.
        /// </summary>
        private const int HistoryCapacity = 120;

        /// <summary>
        /// Disposed once, either by FormClosed or by the reading still running when the window
        /// closed.
        /// </summary>
        private readonly LiveSampler sampler = new LiveSampler();
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so its handler may touch controls
        /// directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private readonly List<ResourceSample> history = new List<ResourceSample>();
        /// <summary>
        /// Same order as the combo box items, so SelectedIndex indexes straight into this array.
        /// </summary>
        private static readonly int[] IntervalSeconds = SettingsRules.IntervalChoices;

        private readonly HistoryGraph cpuGraph = new HistoryGraph(Dashboard.Accent);
        private readonly HistoryGraph ramGraph = new HistoryGraph(Color.FromArgb(120, 180, 255));
        private readonly Label cpuLabel = new Label { AutoSize = true, ForeColor = Dashboard.Ink, Padding = new Padding(0, 6, 24, 0) };
        private readonly Label ramLabel = new Label { AutoSize = true, ForeColor = Dashboard.Ink, Padding = new Padding(0, 6, 24, 0) };
        private readonly Label diskLabel = new Label { AutoSize = true, ForeColor = Dashboard.Ink, Padding = new Padding(0, 6, 24, 0) };
        private readonly ComboBox intervalBox;
        private readonly Button pauseButton;
        private readonly Label status;
        private readonly DataGridView processGrid;
        private readonly DataGridView findingGrid;

        /// <summary>
        /// True while Take runs on the worker; ticks arriving meanwhile are dropped, not queued.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set in FormClosing; stops new readings and tells a finishing reading to dispose the
        /// sampler.
        /// </summary>
        private bool closing;
        private bool paused;

        /// <summary>
        /// Opens with a preferred interval of 2 seconds.
        /// </summary>
        internal LiveMonitorWindow()
            : this(2)
        {
        }

        /// <summary>
        /// Opens with the given refresh interval.
        /// </summary>
        internal LiveMonitorWindow(int preferredSeconds)
        {
            Text = "PC Maintenance - Live resource monitor";
            int dpi = SettingsWindow.DpiOf(this);
            ClientSize = new Size(Palette.ScaleForDpi(1000, dpi), Palette.ScaleForDpi(700, dpi));
            MinimumSize = new Size(Palette.ScaleForDpi(760, dpi), Palette.ScaleForDpi(540, dpi));
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 10f);
            BackColor = Dashboard.Canvas;
            ForeColor = Dashboard.Ink;

            Label title = new Label
            {
                Text = "Live resource monitor",
                Font = new Font("Segoe UI", 16f, FontStyle.Bold),
                ForeColor = Dashboard.Accent,
                AutoSize = true,
            };

            intervalBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Palette.ScaleForDpi(130, dpi) };
            foreach (int seconds in IntervalSeconds)
            {
                intervalBox.Items.Add(SettingsRules.IntervalLabel(seconds));
            }

            // The preference is normalized before lookup; a value still not in the list selects
            // the second entry.
            int selected = Array.IndexOf(IntervalSeconds, SettingsRules.NormalizeInterval(preferredSeconds));
            intervalBox.SelectedIndex = selected < 0 ? 1 : selected;
            // Attached after the initial selection, so setting SelectedIndex above raises nothing;
            // ApplyInterval is called explicitly below.
            intervalBox.SelectedIndexChanged += (sender, e) => ApplyInterval();
            intervalBox.AccessibleName = "Refresh interval";

            pauseButton = new Button { Text = "Pause", AutoSize = true };
            pauseButton.Click += (sender, e) => TogglePause();

            FlowLayoutPanel controls = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            controls.Controls.Add(new Label { Text = "Refresh every", AutoSize = true, Padding = new Padding(0, 8, 0, 0) });
            controls.Controls.Add(intervalBox);
            controls.Controls.Add(pauseButton);

            status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Dashboard.Muted, Text = "Sampling starts now. Nothing is changed and no process is stopped." };

            TableLayoutPanel metrics = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            metrics.Controls.Add(HistoryGraph.Wrap("CPU, last 60 readings", cpuGraph), 0, 0);
            metrics.Controls.Add(HistoryGraph.Wrap("Memory used, last 60 readings", ramGraph), 1, 0);

            FlowLayoutPanel labels = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
            labels.Controls.Add(cpuLabel);
            labels.Controls.Add(ramLabel);
            labels.Controls.Add(diskLabel);

            processGrid = Dashboard.Grid(new[] { "Application", "PID", "CPU", "Memory" }, new[] { 42f, 14f, 18f, 26f });
            findingGrid = Dashboard.Grid(new[] { "Area", "Level", "Evidence", "Advice" }, new[] { 14f, 11f, 37f, 38f });
            processGrid.Dock = DockStyle.Fill;
            findingGrid.Dock = DockStyle.Fill;

            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 7, ColumnCount = 1, Padding = new Padding(Palette.ScaleForDpi(16, dpi)) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(40, dpi)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(44, dpi)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(26, dpi)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 34f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(40, dpi)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 33f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 33f));
            layout.Controls.Add(title, 0, 0);
            layout.Controls.Add(controls, 0, 1);
            layout.Controls.Add(status, 0, 2);
            layout.Controls.Add(metrics, 0, 3);
            layout.Controls.Add(labels, 0, 4);
            layout.Controls.Add(processGrid, 0, 5);
            layout.Controls.Add(findingGrid, 0, 6);
            Controls.Add(layout);
            Dashboard.StyleButtons(this);
            Dashboard.FitToScreen(this);

            timer.Tick += async (sender, e) => await SampleAsync();
            // Sets the interval before Shown can start the timer.
            ApplyInterval();

            // Takes the first reading at once instead of waiting a full interval; honours a pause
            // chosen before the window appeared.
            Shown += async (sender, e) =>
            {
                if (!paused) { timer.Start(); }
                await SampleAsync();
            };

            // Runs before FormClosed, so a reading still in flight sees closing set when it
            // returns.
            FormClosing += (sender, e) =>
            {
                closing = true;
                timer.Stop();
            };

            FormClosed += (sender, e) =>
            {
                timer.Dispose();

                // A reading still on the worker thread owns the sampler. Dispose it when that
                // reading comes back instead, so the worker is not left sampling freed counters.
                if (!busy) { sampler.Dispose(); }
            };
        }

        /// <summary>
        /// Falls back to 2 seconds when nothing valid is selected.
        /// </summary>
        private int SelectedSeconds()
        {
            int index = intervalBox.SelectedIndex;
            if (index < 0 || index >= IntervalSeconds.Length)
            {
                return 2;
            }

            return IntervalSeconds[index];
        }

        private void ApplyInterval()
        {
            // Seconds to milliseconds, e.g. 5 becomes 5000.
            timer.Interval = SelectedSeconds() * 1000;
        }

        private void TogglePause()
        {
            paused = !paused;
            if (paused)
            {
                timer.Stop();
                pauseButton.Text = "Resume";
                status.Text = "Paused. No readings are taken until you resume.";
            }
            else
            {
                // The "Paused" status text stays until the next applied reading replaces it.
                timer.Start();
                pauseButton.Text = "Pause";
            }
        }

        /// <summary>
        /// Takes one reading off the UI thread and applies it; skipped while another reading is
        /// running or the window is closing.
        /// </summary>
        private async Task SampleAsync()
        {
            if (busy || closing) { return; }

            busy = true;
            LiveSnapshot snap = null;
            try
            {
                // Every reading comes from the sampler, which is the one place allowed to
                // assemble processor time and wall time together.
                snap = await Task.Run(() => sampler.Take());
                // Execution resumes on the UI thread after the await, so Apply may update
                // controls; a window that closed meanwhile is not touched.
                if (!closing)
                {
                    Apply(snap);
                }
            }
            catch (ObjectDisposedException)
            {
                // The window closed between the request and the worker finishing.
            }
            catch (Exception ex)
            {
                // Any other failure is shown in the status line and the timer carries on with the
                // next tick.
                if (!closing) { status.Text = "Sampling failed: " + ex.Message; }
            }
            finally
            {
                // Cleared before the closing check so the next tick can sample again.
                busy = false;

                // The window is closing and left the sampler to this reading to dispose.
                if (closing) { sampler.Dispose(); }
            }
        }

        private void Apply(LiveSnapshot snap)
        {
            // History grows only when a reading is applied, never while paused or after a failure.
            history.Add(snap.Sample);
            if (history.Count > HistoryCapacity)
            {
                history.RemoveAt(0);
            }

            // Raw values go to the graphs, NaN included.
            cpuGraph.Add(snap.Sample.CpuPercent);
            ramGraph.Add(snap.Sample.RamPercent);
            cpuLabel.Text = "CPU: " + snap.CpuText;
            ramLabel.Text = "Memory: " + snap.RamText + ", " + snap.AvailableText;
            diskLabel.Text = "Disk response: " + snap.DiskResponse + ", queue: " + snap.DiskQueue;

            // The grid is rebuilt each reading from the newest top list.
            processGrid.Rows.Clear();
            foreach (ProcessSample process in snap.Top)
            {
                string cpuText = double.IsNaN(process.CpuPercent)
                    ? "Measuring"
                    : process.CpuPercent.ToString("0.0", CultureInfo.InvariantCulture) + "%";
                processGrid.Rows.Add(
                    process.Name,
                    process.Id.ToString(CultureInfo.InvariantCulture),
                    cpuText,
                    ResourceRules.FormatBytes(process.WorkingSetBytes));
            }

            findingGrid.Rows.Clear();
            // Advice is worked out from the whole history plus this reading's top processes.
            foreach (HealthFinding finding in ResourceRules.Recommend(history, snap.Top))
            {
                findingGrid.Rows.Add(finding.Area, finding.Level, finding.Evidence, finding.Advice);
            }

            // Local clock time in 24-hour form, e.g. 14:05:09.
            status.Text = "Updated " + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ". A warning needs five consecutive high readings. Nothing is changed.";
        }
    }
}
