/*
 * Lets the user pick a folder and a minimum file age, scans that folder on a pool thread through
 * CleanupScanner.Scan, and keeps only the candidates that SafeCleanupRules.Eligibility accepts,
 * listing them largest first with a tick box per row. After a preview, row i of the grid and entry
 * i of shown describe the same file, and ticking, recycling and row removal all depend on that.
 * Recycling asks for a typed confirmation and re-plans against the folder and age captured at
 * preview time. It then moves files on a dedicated STA thread and removes the moved rows. Deep
 * clean runs OptimizationEngine.ExecuteDeepClean and replaces the grid with one report row per
 * category. SetBusy and the busy flag keep these actions from overlapping and keep the window from
 * closing mid-run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PcMaintenance
{
    internal sealed class SafeCleanupWindow : Form
    {
        /// <summary>
        /// Cap passed to the scan; when it is hit, the status line reads "Stopped at 50,000 files."
        /// </summary>
        internal const int ScanLimit = 50000;
        /// <summary>
        /// The age box lists these in the same order, so its SelectedIndex indexes straight back
        /// into this array: index 2 gives 30 days.
        /// </summary>
        private static readonly int[] AgeChoices = { 7, 14, 30, 90 };

        private readonly string language;
        private readonly TextBox pathBox;
        private readonly Button browse, preview, cancel;
        private readonly ComboBox ageBox;
        private readonly Button selectAll, selectNone, recycle, deepClean;
        private readonly ProgressBar progressBar;
        private readonly Label status;
        private readonly DataGridView grid;
        /// <summary>
        /// Candidates accepted by the last preview, in the same order as the grid rows; deep clean
        /// and a new preview empty it.
        /// </summary>
        private readonly List<CleanupCandidate> shown = new List<CleanupCandidate>();
        /// <summary>
        /// Set only when a preview completes, together with previewAge, so recycling is planned
        /// against what was previewed and not against whatever the path box or age box hold now;
        /// null until the first successful preview.
        /// </summary>
        private string previewRoot;
        private int previewAge;
        /// <summary>
        /// Exists only while a preview runs; otherwise null, which keeps the cancel button disabled
        /// during deep clean and recycling.
        /// </summary>
        private CancellationTokenSource source;
        /// <summary>
        /// Set through SetBusy; blocks re-entry, closing and selection-label updates while work is
        /// running.
        /// </summary>
        private bool busy;

        internal SafeCleanupWindow(string language)
        {
            this.language = language;
            // Sizes below are given at 96 DPI and scaled by this value.
            int dpi = SettingsWindow.DpiOf(this);
            Text = "PC Maintenance - " + Localization.Text(language, "nav.cleanup");
            ClientSize = new System.Drawing.Size(Palette.ScaleForDpi(960, dpi), Palette.ScaleForDpi(640, dpi));
            MinimumSize = new System.Drawing.Size(Palette.ScaleForDpi(760, dpi), Palette.ScaleForDpi(500, dpi));
            StartPosition = FormStartPosition.CenterParent;
            Font = new System.Drawing.Font("Segoe UI", 10F);
            BackColor = Dashboard.Canvas;
            ForeColor = Dashboard.Ink;

            pathBox = new TextBox { Dock = DockStyle.Fill };
            browse = new Button { Text = Localization.Text(language, "disk.choose"), AutoSize = true };
            preview = new Button { Text = Localization.Text(language, "cleanup.preview"), AutoSize = true };
            cancel = new Button { Text = Localization.Text(language, "disk.cancel"), AutoSize = true, Enabled = false };
            ageBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
            ageBox.Width = Palette.ScaleForDpi(140, dpi);
            foreach (int age in AgeChoices) ageBox.Items.Add(age.ToString() + " " + Localization.Text(language, "unit.days"));
            ageBox.SelectedIndex = 0;
            progressBar = new ProgressBar { Dock = DockStyle.Fill, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 0, Visible = false };
            pathBox.AccessibleName = "Folder to clean";
            ageBox.AccessibleName = "Minimum age of files to offer";
            progressBar.AccessibleName = "Working";
            selectAll = new Button { Text = Localization.Text(language, "cleanup.selectAll"), AutoSize = true, Enabled = false };
            selectNone = new Button { Text = Localization.Text(language, "cleanup.selectNone"), AutoSize = true, Enabled = false };
            recycle = new Button { Text = Localization.Text(language, "cleanup.recycle"), AutoSize = true, Enabled = false };
            deepClean = new Button { Text = "Deep Clean All Junk", AutoSize = true };

            // GetTempPath ends with a separator; trimming it shows a plain folder path.
            pathBox.Text = Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar);
            status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Dashboard.Muted, Text = Localization.Text(language, "cleanup.intro") };

            grid = Dashboard.Grid(new[] { Localization.Text(language, "col.file"), Localization.Text(language, "col.size"), Localization.Text(language, "col.modified") },
                new[] { 66f, 14f, 20f });
            // The grid must be editable for the tick column, so every other column is made
            // read-only again just below.
            grid.ReadOnly = false;
            grid.Dock = DockStyle.Fill;
            var selectColumn = new DataGridViewCheckBoxColumn { HeaderText = Localization.Text(language, "col.move"), FillWeight = 7f, SortMode = DataGridViewColumnSortMode.NotSortable };
            // Inserted at index 0, so Cells[0] is always the tick and rows are added as (tick,
            // path, size, modified).
            grid.Columns.Insert(0, selectColumn);
            for (int i = 1; i < grid.Columns.Count; i++) grid.Columns[i].ReadOnly = true;
            // Commits a tick as soon as it is clicked, so CellValueChanged fires at once and the
            // recycle label updates without leaving the cell.
            grid.CurrentCellDirtyStateChanged += (sender, e) => { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            grid.CellValueChanged += (sender, e) => UpdateSelectionText();

            var title = new Label
            {
                Text = Localization.Text(language, "nav.cleanup"), Font = new System.Drawing.Font("Segoe UI", 16F, System.Drawing.FontStyle.Bold),
                ForeColor = Dashboard.Accent, AutoSize = true
            };
            var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1 };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The path box takes the spare width; the four buttons and the age box size to their
            // content.
            for (int i = 0; i < 4; i++) top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.Controls.Add(pathBox, 0, 0);
            top.Controls.Add(browse, 1, 0);
            top.Controls.Add(ageBox, 2, 0);
            top.Controls.Add(preview, 3, 0);
            top.Controls.Add(cancel, 4, 0);

            var afterView = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            afterView.Controls.Add(selectAll);
            afterView.Controls.Add(selectNone);
            afterView.Controls.Add(recycle);
            afterView.Controls.Add(deepClean);
            recycle.BackColor = Dashboard.Accent;
            recycle.ForeColor = Dashboard.Canvas;
            recycle.FlatStyle = FlatStyle.Flat;
            recycle.FlatAppearance.BorderSize = 0;

            var statusRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 82F));
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18F));
            statusRow.Controls.Add(status, 0, 0);
            statusRow.Controls.Add(progressBar, 1, 0);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, RowCount = 5, ColumnCount = 1,
                Padding = new System.Windows.Forms.Padding(Palette.ScaleForDpi(16, dpi))
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(40, dpi)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(40, dpi)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(34, dpi)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(44, dpi)));
            root.Controls.Add(title, 0, 0);
            root.Controls.Add(top, 0, 1);
            root.Controls.Add(statusRow, 0, 2);
            root.Controls.Add(grid, 0, 3);
            root.Controls.Add(afterView, 0, 4);
            Controls.Add(root);
            Dashboard.StyleButtons(this);
            Dashboard.FitToScreen(this);

            FormClosing += (sender, e) =>
            {
                // Closing is refused while busy; during a preview a cancel is also requested, and
                // the user must close again once it stops. During deep clean or recycling there is
                // no source, so closing just waits.
                if (busy) { e.Cancel = true; if (source != null) source.Cancel(); }
            };

            browse.Click += (sender, e) =>
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Choose the folder to clean. Only old temporary files inside it are offered.", ShowNewFolderButton = false })
                    if (dialog.ShowDialog(this) == DialogResult.OK) pathBox.Text = dialog.SelectedPath;
            };
            preview.Click += async (sender, e) => await PreviewAsync();
            cancel.Click += (sender, e) => { if (source != null) source.Cancel(); };
            selectAll.Click += (sender, e) => SetAll(true);
            selectNone.Click += (sender, e) => SetAll(false);
            recycle.Click += async (sender, e) => await RecycleAsync();
            deepClean.Click += async (sender, e) => await DeepCleanAsync();
        }

        internal SafeCleanupWindow(string language, string root, bool previewOnOpen) : this(language)
        {
            pathBox.Text = root;
            // Runs the preview only once the window is on screen, so the user sees progress
            // instead of a blank form.
            if (previewOnOpen) Shown += async (sender, e) => await PreviewAsync();
        }

        /// <summary>
        /// Math.Max guards the -1 index the combo box reports when nothing is selected.
        /// </summary>
        private int SelectedAge { get { return AgeChoices[Math.Max(0, ageBox.SelectedIndex)]; } }

        private void SetBusy(bool value)
        {
            busy = value;
            preview.Enabled = browse.Enabled = ageBox.Enabled = pathBox.Enabled = deepClean.Enabled = !value;
            // The cancel button works only for a preview, because only PreviewAsync creates source
            // before calling SetBusy(true).
            cancel.Enabled = value && source != null;
            // Selection and recycle buttons need rows from a preview; after deep clean shown is
            // empty, so they stay disabled.
            selectAll.Enabled = selectNone.Enabled = !value && shown.Count > 0;
            recycle.Enabled = !value && shown.Count > 0;
            progressBar.Visible = value;
            progressBar.MarqueeAnimationSpeed = value ? 30 : 0;
        }

        private async Task DeepCleanAsync()
        {
            // Stops a second deep clean from starting while any other work is running.
            if (busy) return;
            if (MessageBox.Show(this, "Deep clean %TEMP%, Windows Temp, stale Prefetch, browser caches (without deleting cookies or logins), CrashDumps, Windows Update cache, and empty the Recycle Bin?", "Confirm Deep Clean", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            SetBusy(true);
            status.Text = "Deep cleaning system and browser caches...";
            try
            {
                // Progress created here on the UI thread posts each message back to it, so the
                // worker can update the status label.
                var reporter = new Progress<string>(msg => { if (!IsDisposed) status.Text = msg; });
                DeepCleanResult result = await Task.Run(() => OptimizationEngine.ExecuteDeepClean(true, reporter));
                // The window may have been disposed while awaiting; touching its controls then is
                // skipped.
                if (IsDisposed) return;
                // shown is cleared as well, so these report rows have no matching candidate;
                // Ticked stops at shown.Count and ignores them.
                grid.Rows.Clear(); shown.Clear();
                foreach (var cat in result.Categories)
                    grid.Rows.Add(false, cat.Category + " (" + cat.FilesRemoved + " removed, " + cat.SkippedLocked + " in-use)",
                        Readings.FormatBytes(cat.BytesFreed), cat.Path);
                string summary = "Deep Clean complete: " + result.TotalFilesRemoved.ToString("N0") + " files removed, " + Readings.FormatBytes(result.TotalBytesFreed) + " freed" + (result.RecycleBinEmptied ? ", Recycle Bin emptied" : "") + ".";
                status.Text = summary;
                History.RecordCurrentUser("Deep Clean", "OK", summary);
            }
            catch (Exception ex)
            {
                if (!IsDisposed) status.Text = "Deep clean failed: " + ex.Message;
                // History is written even if the window has gone.
                History.RecordCurrentUser("Deep Clean", "FAILED", ex.Message);
            }
            finally { if (!IsDisposed) SetBusy(false); }
        }

        private async Task PreviewAsync()
        {
            CleanupScan scan;
            // A null Text becomes an empty string before the root checks.
            string root = (pathBox.Text ?? "").Trim();
            // Returns a message describing why the folder is refused, or null when it may be
            // scanned.
            string rootProblem = SafeCleanupRules.RootProblem(root);
            if (rootProblem != null) { status.Text = rootProblem; return; }
            if (!Directory.Exists(root)) { status.Text = "Folder not found. Check the path and try again."; return; }
            int age = SelectedAge;
            // Old results are cleared before scanning, so a failed or cancelled preview never
            // leaves a stale list that could be recycled.
            shown.Clear();
            grid.Rows.Clear();
            // Created before SetBusy(true) so the cancel button is enabled for this run.
            source = new CancellationTokenSource();
            SetBusy(true);
            status.Text = "Reading file details in " + root + " ... Nothing is changed while previewing.";
            var token = source.Token;
            try
            {
                // A cancel is reported through scan.Cancelled and still returns a partial list.
                scan = await Task.Run(() => CleanupScanner.Scan(root, token, ScanLimit));
                // Read once so every candidate is judged against the same moment.
                DateTime now = DateTime.Now;
                // Counts rejected candidates per reason text: three candidates with the same
                // reason become one entry with value 3, shown as "3 " plus the reason in lower
                // case.
                var rejected = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (CleanupCandidate candidate in scan.Candidates)
                {
                    string rejection = SafeCleanupRules.Eligibility(candidate, root, now, age);
                    if (rejection == null) shown.Add(candidate);
                    else { int count; rejected.TryGetValue(rejection, out count); rejected[rejection] = count + 1; }
                }
                // Sorts by size, largest first; rows are then added in this order, keeping grid
                // and shown aligned.
                shown.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
                // Every eligible file starts ticked.
                foreach (CleanupCandidate candidate in shown) grid.Rows.Add(true, candidate.Path, Readings.FormatBytes(candidate.Bytes), candidate.Modified.ToString("g"));
                // Recorded only after a preview succeeds; RecycleAsync re-checks against these
                // values.
                previewRoot = root;
                previewAge = age;
                // Reasons are listed most frequent first, separated by semicolons.
                string keepNote = rejected.Count == 0 ? "" : " Kept: " +
                    string.Join("; ", rejected.OrderByDescending(p => p.Value).Select(p => p.Value + " " + p.Key.ToLowerInvariant())) + ".";
                status.Text = (scan.Cancelled ? "Preview canceled; partial list. " : "") +
                    (scan.LimitReached ? "Stopped at " + ScanLimit.ToString("N0") + " files. " : "") +
                    shown.Count + " files can be moved to the Recycle Bin." + keepNote +
                    (scan.Skipped > 0 ? " Unreadable: " + scan.Skipped + "." : "");
                History.RecordCurrentUser("Safe cleanup preview", scan.Cancelled ? "CANCELED" : "OK", shown.Count + " eligible of " + scan.Candidates.Count);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                status.Text = "Preview stopped: " + ex.Message;
                History.RecordCurrentUser("Safe cleanup preview", "FAILED", ex.Message);
            }
            finally
            {
                // Disposed and nulled before SetBusy(false), so the cancel button turns off.
                source.Dispose();
                source = null;
                SetBusy(false);
                // Called after SetBusy(false) because it does nothing while busy.
                UpdateSelectionText();
            }
        }

        /// <summary>
        /// Maps ticked rows back to candidates by index; the bound on both counts stops at the
        /// shorter list, so rows without a candidate are never returned.
        /// </summary>
        private List<CleanupCandidate> Ticked()
        {
            var checkedFiles = new List<CleanupCandidate>();
            for (int i = 0; i < grid.Rows.Count && i < shown.Count; i++)
                if (object.Equals(grid.Rows[i].Cells[0].Value, true)) checkedFiles.Add(shown[i]);
            return checkedFiles;
        }

        private void SetAll(bool value)
        {
            foreach (DataGridViewRow row in grid.Rows) row.Cells[0].Value = value;
            UpdateSelectionText();
        }

        private void UpdateSelectionText()
        {
            // When shown is empty, the recycle button stays as SetBusy left it.
            if (busy || shown.Count == 0) return;
            var ticked = Ticked();
            recycle.Enabled = ticked.Count > 0;
            // The label shows the ticked count and their total size, for example "(3, " plus the
            // formatted byte total ")".
            recycle.Text = Localization.Text(language, "cleanup.recycle") + " (" + ticked.Count + ", " +
                Readings.FormatBytes(ticked.Sum(c => c.Bytes)) + ")";
        }

        private async Task RecycleAsync()
        {
            var ticked = Ticked();
            // A null previewRoot means no preview has completed, so there is nothing to plan
            // against.
            if (ticked.Count == 0 || previewRoot == null) { status.Text = "Tick at least one file first."; return; }
            string typed;
            // The dialog is disposed after its typed text is read.
            using (var confirmation = new CleanupConfirmation(ticked.Count, ticked.Sum(c => c.Bytes)))
            {
                if (confirmation.ShowDialog(this) != DialogResult.OK) { status.Text = "Canceled. Nothing was moved."; return; }
                typed = confirmation.Typed;
            }

            // Re-checks the ticked files against the preview root and age at the current time,
            // together with the typed confirmation; if refused, only the reason is shown and
            // nothing moves.
            CleanupPlan plan = SafeCleanupRules.Plan(ticked, previewRoot, DateTime.Now, previewAge, typed);
            if (!plan.Allowed) { status.Text = plan.Reason; return; }
            // Maps approved paths back to their candidates, ignoring case; if two ticked entries
            // share a path, the first is kept.
            var byPath = ticked.GroupBy(c => c.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var approved = plan.Approved.Select(p => byPath[p]).ToList();
            // Read here on the UI thread, because the worker thread must not touch the form.
            IntPtr owner = Handle;
            SetBusy(true);
            status.Text = "Rechecking each file, then moving it to the Recycle Bin...";
            CleanupOutcome outcome;
            try
            {
                var operation = new TaskCompletionSource<CleanupOutcome>();
                // Recycle runs on its own single-threaded-apartment thread rather than a pool
                // thread, which is multithreaded-apartment; the TaskCompletionSource carries its
                // result or exception back to this await.
                Thread worker = new Thread(() =>
                {
                    try { operation.SetResult(CleanupScanner.Recycle(approved, owner)); }
                    catch (Exception ex) { operation.SetException(ex); }
                });
                worker.SetApartmentState(ApartmentState.STA);
                // A background thread does not keep the process alive if the app exits.
                worker.IsBackground = true;
                worker.Start();
                outcome = await operation.Task;
            }
            catch (Exception ex)
            {
                // A failure that Recycle does not count as a kept file ends the run here: it is
                // shown and recorded instead of escaping the click handler.
                status.Text = "Recycle stopped: " + ex.Message;
                History.RecordCurrentUser("Safe cleanup (Recycle Bin)", "FAILED", ex.Message);
                return;
            }
            finally { SetBusy(false); }
            var moved = new HashSet<string>(outcome.Moved, StringComparer.OrdinalIgnoreCase);
            // Walks backwards so RemoveAt does not shift indices still to be visited, removing
            // from shown and the grid together to keep them aligned.
            for (int i = shown.Count - 1; i >= 0; i--)
                if (moved.Contains(shown[i].Path)) { shown.RemoveAt(i); grid.Rows.RemoveAt(i); }
            status.Text = outcome.Moved.Count + " files (" + Readings.FormatBytes(outcome.MovedBytes) + ") moved to the Recycle Bin. " +
                (outcome.Kept.Count > 0 ? outcome.Kept.Count + " kept because they changed, disappeared or the move was canceled. " : "") +
                "You can restore them from the Recycle Bin.";
            // Logged as INFO rather than OK when any file was kept.
            History.RecordCurrentUser("Safe cleanup (Recycle Bin)", outcome.Kept.Count == 0 ? "OK" : "INFO",
                outcome.Moved.Count + " moved, " + outcome.Kept.Count + " kept");
            // Refreshes the recycle label and button for the rows that are left.
            UpdateSelectionText();
        }
    }
}
