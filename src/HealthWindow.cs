/*
 * Runs a read-only health check in a Windows Forms window and lists each finding as a grid row of
 * area, level, evidence and advice. RunAsync gathers readings on a worker thread through Collect,
 * passes them to HealthAdvisor.Analyze, then appends a disk SMART row. RunDismAsync runs DISM
 * CheckHealth, appends its own row and records the level in the history log. Both runs share the
 * running flag, so only one of them is active at a time. Both also check IsDisposed after each
 * wait, because the window can be closed while work is still in progress.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace PcMaintenance
{
    internal sealed class HealthWindow : Form
    {
        private readonly DataGridView grid;
        private readonly Button run;
        private readonly Button dismCheck;
        private readonly Label status;
        /// <summary>
        /// Shared by RunAsync and RunDismAsync. It is set on entry and cleared in their finally
        /// blocks, so a second click, or the Shown event during a DISM run, returns at once instead
        /// of starting overlapping work.
        /// </summary>
        private bool running;

        internal HealthWindow()
        {
            Text = "PC Maintenance - System health";
            // Every pixel size below is scaled by this DPI value, so the layout keeps its
            // proportions on high-DPI screens.
            int dpi = SettingsWindow.DpiOf(this);
            ClientSize = new Size(Palette.ScaleForDpi(900, dpi), Palette.ScaleForDpi(560, dpi));
            MinimumSize = new Size(Palette.ScaleForDpi(700, dpi), Palette.ScaleForDpi(420, dpi));
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 10f);
            BackColor = Dashboard.Canvas;
            ForeColor = Dashboard.Ink;

            grid = Dashboard.Grid(
                new[] { "Area", "Level", "Evidence", "Advice" },
                new float[] { 14f, 11f, 40f, 35f });

            var title = new Label
            {
                Text = "System health advisor",
                Font = new Font("Segoe UI", 16f, FontStyle.Bold),
                ForeColor = Dashboard.Accent,
                AutoSize = true
            };
            run = new Button { Text = "Run health check", AutoSize = true };
            dismCheck = new Button { Text = "Check System Files (DISM)", AutoSize = true };
            run.Click += async delegate { await RunAsync(); };
            dismCheck.Click += async (sender, e) => await RunDismAsync();
            status = new Label
            {
                Text = "Measures CPU, RAM, disk, free space and startup entries. Read-only: nothing is changed.",
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                ForeColor = Dashboard.Muted
            };
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 4,
                ColumnCount = 1,
                Padding = new Padding(Palette.ScaleForDpi(16, dpi))
            };
            // Fixed-height rows hold the title, the toolbar and the status line. The last row
            // takes all remaining height for the grid.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(40, dpi)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(40, dpi)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(30, dpi)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            toolbar.Controls.Add(run);
            toolbar.Controls.Add(dismCheck);
            root.Controls.Add(title, 0, 0);
            root.Controls.Add(toolbar, 0, 1);
            root.Controls.Add(status, 0, 2);
            grid.Dock = DockStyle.Fill;
            root.Controls.Add(grid, 0, 3);
            Controls.Add(root);
            Dashboard.FitToScreen(this);
            // The health check starts by itself as soon as the window first appears, so the user
            // does not have to click Run.
            Shown += async delegate { await RunAsync(); };
        }

        private async Task RunAsync()
        {
            if (running)
            {
                return;
            }
            running = true;
            run.Enabled = false;
            status.Text = "Measuring. This takes about three seconds...";
            try
            {
                // Collect blocks while it reads performance values, so it runs on the thread pool.
                // The await resumes on the UI thread, where the grid can be updated.
                HealthInput input = await Task.Run<HealthInput>(() => Collect());
                // The window may have been closed during the wait. Returning here still runs the
                // finally block, which clears running.
                if (IsDisposed)
                {
                    return;
                }
                // Each run replaces all previous rows, including any DISM row added earlier.
                grid.Rows.Clear();
                foreach (HealthFinding finding in HealthAdvisor.Analyze(input))
                {
                    grid.Rows.Add(finding.Area, finding.Level, finding.Evidence, finding.Advice);
                }
                // The SMART row always comes after the advisor's findings. Any text containing
                // "Healthy", in any letter case, is rated Good; everything else, including error
                // text, is rated Info.
                string smart = await Task.Run<string>(() => OptimizationEngine.CheckDiskSmartStatus());
                if (!IsDisposed)
                {
                    grid.Rows.Add(
                        "Disk SMART",
                        smart.IndexOf("Healthy", StringComparison.OrdinalIgnoreCase) >= 0 ? "Good" : "Info",
                        smart,
                        "Physical disk health reported by Windows Storage.");
                }
                status.Text = "Checked " + DateTime.Now.ToString("g")
                    + ". Unknown means Windows did not report the value; no conclusion was drawn.";
            }
            catch (Exception exception)
            {
                // An exception from Collect, Analyze or the SMART check ends up here. The grid
                // keeps whatever rows were already added, and only the status line reports the
                // failure.
                if (!IsDisposed)
                {
                    status.Text = "Health check could not finish. " + exception.Message;
                }
            }
            finally
            {
                running = false;
                if (!IsDisposed)
                {
                    run.Enabled = true;
                    dismCheck.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Converts a snapshot reading to a nullable number. NaN or infinity become null, which
        /// lets the advisor treat the value as unknown instead of as a measurement.
        /// </summary>
        private static double? Number(string text)
        {
            double value = BoosterChecks.ParseReading(text);
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return null;
            }
            return value;
        }

        /// <summary>
        /// Builds the advisor's input from several sources. A value that cannot be read is left at
        /// its default, so one missing reading does not stop the others.
        /// </summary>
        internal static HealthInput Collect()
        {
            HealthInput input = new HealthInput();
            BoosterSnapshot perf = BoosterChecks.Performance();
            // The code relies on the snapshot's row order: row 0 is CPU, rows 2 and 3 are disk
            // response and queue length, and column 1 holds the value. Row 1 is not read.
            input.CpuPercent = Number(perf.Rows[0][1]);
            input.DiskResponseMs = Number(perf.Rows[2][1]);
            input.DiskQueueLength = Number(perf.Rows[3][1]);
            // A NaN memory reading leaves RamUsedPercent unset instead of storing NaN.
            double memory = Readings.MemoryPercent();
            if (!double.IsNaN(memory))
            {
                input.RamUsedPercent = memory;
            }
            double available = Readings.AvailableGiB();
            if (!double.IsNaN(available))
            {
                input.RamAvailableGiB = available;
            }
            // The system drive is taken from the root of the system directory, for example "C:\"
            // for a system directory under C:.
            try
            {
                string root = Path.GetPathRoot(Environment.SystemDirectory);
                DriveInfo drive = new DriveInfo(root);
                input.SystemDrive = root;
                // A drive that is not ready, or reports zero size, gets no free-space value, which
                // avoids a division by zero. Example: 50 GiB free of 200 GiB gives 25.0.
                if (drive.IsReady && drive.TotalSize > 0)
                {
                    input.SystemDriveFreePercent = drive.AvailableFreeSpace * 100.0 / drive.TotalSize;
                }
            }
            catch (Exception)
            {
                // A system drive that cannot be read leaves both values at their defaults.
            }
            input.StartupItems = BoosterChecks.StartupEntryCount();
            return input;
        }

        /// <summary>
        /// Runs DISM's read-only CheckHealth and classifies its text output. Both buttons stay
        /// disabled until the finally block, so no other run can start meanwhile.
        /// </summary>
        private async Task RunDismAsync()
        {
            if (running)
            {
                return;
            }
            running = true;
            run.Enabled = false;
            dismCheck.Enabled = false;
            status.Text = "Running DISM /CheckHealth (non-destructive Windows component store check)...";
            try
            {
                string result = await Task.Run(() =>
                    OptimizationEngine.RunCommand("dism.exe", "/Online /Cleanup-Image /CheckHealth", 30000));
                if (IsDisposed)
                {
                    return;
                }
                // The clean message is checked first, so output that reports no corruption is Good
                // even if it also contains "740" or "elevated". Output that matches none of these
                // is Review.
                bool clean = result.IndexOf("No component store corruption", StringComparison.OrdinalIgnoreCase) >= 0;
                bool admin = result.IndexOf("740", StringComparison.OrdinalIgnoreCase) >= 0
                          || result.IndexOf("elevated", StringComparison.OrdinalIgnoreCase) >= 0;
                string level = clean ? "Good" : (admin ? "Info" : "Review");
                string advice = clean
                    ? "Windows component store is healthy."
                    : (admin
                        ? "Run as Administrator for DISM / SFC system file repair."
                        : "Run 'sfc /scannow' in an elevated terminal if issues persist.");
                // Unlike RunAsync, this appends a row without clearing the grid, so the DISM row
                // sits below the latest health findings. Line breaks are replaced by spaces so the
                // whole output fits in one cell. Empty or whitespace-only output shows as
                // Unavailable.
                grid.Rows.Add(
                    "Windows System Files (DISM)",
                    level,
                    string.IsNullOrWhiteSpace(result) ? "Unavailable" : result.Replace("\r", " ").Replace("\n", " "),
                    advice);
                status.Text = "DISM CheckHealth completed.";
                // Logs the operation as OK with the level as detail, so the history line reads
                // "System Health DISM: Good", "System Health DISM: Info" or "System Health DISM:
                // Review".
                History.RecordCurrentUser("System Health DISM", "OK", level);
            }
            catch (Exception exception)
            {
                if (!IsDisposed)
                {
                    status.Text = "DISM check failed: " + exception.Message;
                }
            }
            finally
            {
                running = false;
                if (!IsDisposed)
                {
                    run.Enabled = true;
                    dismCheck.Enabled = true;
                }
            }
        }
    }
}
