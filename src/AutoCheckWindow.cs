/*
 * Builds and runs the Auto check settings window. The constructor lays out the controls, loads the
 * saved settings and last findings through LoadState, and only then attaches event handlers. The
 * user can save a schedule, start a check, or re-verify saved duplicates. The `running` field
 * holds the active CancellationTokenSource and is non-null whenever a check or verification is in
 * progress. It blocks a second start, is what Cancel and closing the window cancel, and lets
 * SetRunning and ShowFindings disable conflicting buttons. Results reach the user only through the
 * review windows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PcMaintenance {
    /// <summary>
    /// Auto check: when it runs, what it looks at, and the results from last time. Nothing is
    /// removed without the person reviewing the list first.
    /// </summary>
    internal sealed class AutoCheckWindow : Form {
        private readonly string language;
        private readonly Label summary;
        private readonly Label status;
        private readonly TextBox details;
        private readonly Button reviewDuplicates;
        private readonly Button reviewJunk;
        private readonly Button runNow;
        private readonly Button cancelRun;
        private readonly Button save;
        private readonly Button addFolder;
        private readonly Button removeFolder;
        private readonly CheckBox enabled;
        private readonly CheckBox junk;
        private readonly ComboBox frequency;
        private readonly ComboBox day;
        private readonly NumericUpDown hour;
        private readonly NumericUpDown minute;
        private readonly ListBox folders;
        /// <summary>
        /// Non-null only between the start and the finally block of RunNowAsync or
        /// ReviewDuplicatesAsync; both methods return at once if it is already set.
        /// </summary>
        private CancellationTokenSource running;
        /// <summary>
        /// Last loaded or produced findings; null means no check has run yet, which ShowFindings
        /// and both review actions treat as nothing to show.
        /// </summary>
        private AutoCheckFindings findings;

        internal AutoCheckWindow(string language) {
            this.language = language;
            Text = "PC Maintenance — Auto check";
            StartPosition = FormStartPosition.CenterParent;
            int dpi = SettingsWindow.DpiOf(this);
            ClientSize = new Size(Palette.ScaleForDpi(900, dpi), Palette.ScaleForDpi(640, dpi));
            MinimumSize = new Size(Palette.ScaleForDpi(720, dpi), Palette.ScaleForDpi(560, dpi));
            Font = new Font("Segoe UI", 10f);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Dashboard.Canvas;
            ForeColor = Dashboard.Ink;

            var root = new TableLayoutPanel {
                Dock = DockStyle.Fill, Padding = new Padding(24, 18, 24, 18),
                ColumnCount = 1, RowCount = 8
            };
            // Four fixed rows (header, summary, actions, schedule) and two fixed rows at the
            // bottom (save, status); the details box and folder list split the remaining height 55
            // to 45.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(72, dpi)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(54, dpi)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(46, dpi)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(46, dpi)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(40, dpi)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(30, dpi)));
            Controls.Add(root);

            var header = new Panel { Dock = DockStyle.Fill };
            header.Controls.Add(Dashboard.LabelFor("Auto check", 23, Dashboard.Ink, 0, 0));
            header.Controls.Add(Dashboard.LabelFor("Regularly finds duplicate copies and old temporary files. Nothing is removed until you review and approve.", 10, Dashboard.Muted, 2, 42));
            root.Controls.Add(header, 0, 0);

            summary = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Dashboard.Ink, TextAlign = ContentAlignment.MiddleLeft };
            root.Controls.Add(summary, 0, 1);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            reviewDuplicates = ActionButton("Review duplicates…", true);
            reviewJunk = ActionButton("Review junk files…", false);
            runNow = ActionButton("Run check now", false);
            cancelRun = ActionButton("Cancel check", false);
            cancelRun.Enabled = false;
            actions.Controls.AddRange(new Control[] { reviewDuplicates, reviewJunk, runNow, cancelRun });
            root.Controls.Add(actions, 0, 2);

            var schedule = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            enabled = new CheckBox { Text = "Check automatically", AutoSize = true, ForeColor = Dashboard.Ink, Margin = new Padding(0, 8, 12, 0) };
            frequency = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Palette.ScaleForDpi(110, dpi), AccessibleName = "How often" };
            frequency.Items.AddRange(new object[] { "Weekly", "Daily" });
            day = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Palette.ScaleForDpi(130, dpi), AccessibleName = "Day of the week" };
            foreach (string d in AutoCheckSettings.Days) day.Items.Add(AutoCheckSettings.DayName(d));
            var at = new Label { Text = "at", AutoSize = true, ForeColor = Dashboard.Ink, Margin = new Padding(8, 8, 4, 0) };
            hour = new NumericUpDown { Minimum = 0, Maximum = 23, Width = Palette.ScaleForDpi(60, dpi), AccessibleName = "Hour (0 to 23)" };
            minute = new NumericUpDown { Minimum = 0, Maximum = 59, Width = Palette.ScaleForDpi(60, dpi), AccessibleName = "Minute" };
            junk = new CheckBox { Text = "Also look for old temporary files", AutoSize = true, ForeColor = Dashboard.Ink, Margin = new Padding(16, 8, 0, 0) };
            // Copies each spinner's accessible name onto its inner child controls so the editable
            // part is announced with the same name.
            foreach (NumericUpDown n in new[] { hour, minute }) {
                foreach (Control c in n.Controls) c.AccessibleName = n.AccessibleName;
            }
            schedule.Controls.AddRange(new Control[] { enabled, frequency, day, at, hour, minute, junk });
            root.Controls.Add(schedule, 0, 3);

            details = new TextBox {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                WordWrap = true, BackColor = Dashboard.PanelColor, ForeColor = Dashboard.Ink, BorderStyle = BorderStyle.None,
                AccessibleName = "Details of the last check", Margin = new Padding(0, 0, 0, 8)
            };
            root.Controls.Add(details, 0, 4);

            var folderRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            folders = new ListBox {
                Dock = DockStyle.Fill, BackColor = Dashboard.PanelColor, ForeColor = Dashboard.Ink,
                BorderStyle = BorderStyle.None, AccessibleName = "Folders checked for duplicates", IntegralHeight = false
            };
            var folderButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            addFolder = new Button { Text = "Add folder…", AutoSize = true };
            removeFolder = new Button { Text = "Remove folder", AutoSize = true };
            folderButtons.Controls.AddRange(new Control[] { addFolder, removeFolder });
            folderRow.Controls.Add(folders, 0, 0);
            folderRow.Controls.Add(folderButtons, 1, 0);
            root.Controls.Add(folderRow, 0, 5);

            var saveRow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            save = ActionButton("Save schedule", true);
            saveRow.Controls.Add(save);
            root.Controls.Add(saveRow, 0, 6);

            status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Dashboard.Muted };
            root.Controls.Add(status, 0, 7);

            Dashboard.StyleButtons(this);
            Dashboard.FitToScreen(this);
            // Runs before the handlers below are attached, so filling the controls does not
            // trigger them; that is why LoadState sets day.Enabled itself.
            LoadState();

            // Index 0 is Weekly, the only frequency where a weekday applies.
            frequency.SelectedIndexChanged += (s, e) => day.Enabled = frequency.SelectedIndex == 0;
            // Also requires no check in progress, matching the rule SetRunning applies.
            folders.SelectedIndexChanged += (s, e) => removeFolder.Enabled = folders.SelectedIndex >= 0 && running == null;
            addFolder.Click += (s, e) => AddFolder();
            removeFolder.Click += (s, e) => { if (folders.SelectedIndex >= 0) folders.Items.RemoveAt(folders.SelectedIndex); };
            save.Click += (s, e) => SaveSchedule();
            // Awaiting inside the async lambda keeps exceptions not caught by RunNowAsync on the
            // UI thread rather than losing them in an unobserved task.
            runNow.Click += async (s, e) => await RunNowAsync();
            cancelRun.Click += (s, e) => { if (running != null) running.Cancel(); };
            reviewDuplicates.Click += async (s, e) => await ReviewDuplicatesAsync();
            reviewJunk.Click += (s, e) => ReviewJunk();
            // Closing only requests cancellation; the pending await still finishes, which is why
            // the run methods check IsDisposed before touching controls.
            FormClosing += (s, e) => { if (running != null) running.Cancel(); };
        }

        /// <summary>
        /// Primary buttons get the accent background with canvas-coloured text; others use the
        /// panel colour with ink text. Borders are removed for a flat look.
        /// </summary>
        private static Button ActionButton(string label, bool primary) {
            var button = new Button {
                Text = label, AutoSize = true, Height = Dashboard.Px(36), FlatStyle = FlatStyle.Flat,
                Padding = new Padding(9, 0, 9, 0),
                BackColor = primary ? Dashboard.Accent : Dashboard.PanelColor,
                ForeColor = primary ? Dashboard.Canvas : Dashboard.Ink
            };
            button.FlatAppearance.BorderSize = 0;
            return button;
        }

        /// <summary>
        /// Copies saved settings into the controls, replaces the folder list, then loads and
        /// displays the last findings. Any Frequency other than "Daily" shows as Weekly. A Day not
        /// found in AutoCheckSettings.Days gives IndexOf -1, which Math.Max turns into the first
        /// day. The stored Hour must lie in 0 to 23 and Minute in 0 to 59, because NumericUpDown
        /// rejects values outside its Minimum and Maximum.
        /// </summary>
        private void LoadState() {
            AutoCheckSettings settings = AutoCheckStore.LoadSettings();
            enabled.Checked = settings.Enabled;
            frequency.SelectedIndex = settings.Frequency == "Daily" ? 1 : 0;
            day.SelectedIndex = Math.Max(0, Array.IndexOf(AutoCheckSettings.Days, settings.Day));
            day.Enabled = frequency.SelectedIndex == 0;
            hour.Value = settings.Hour;
            minute.Value = settings.Minute;
            junk.Checked = settings.CheckJunk;
            folders.Items.Clear();
            foreach (string path in settings.DuplicateFolders) folders.Items.Add(path);
            // Nothing is selected after the list is refilled, so removing a folder starts
            // disabled.
            removeFolder.Enabled = false;
            findings = AutoCheckStore.LoadFindings();
            ShowFindings();
            status.Text = settings.Enabled
                ? "Scheduled: " + settings.ScheduleText() + ". Runs while you are signed in to Windows."
                : "Automatic checks are off.";
        }

        /// <summary>
        /// Refreshes the summary, details and review buttons from `findings` and `running`, so it
        /// is called again whenever either changes.
        /// </summary>
        private void ShowFindings() {
            if (findings == null) {
                summary.Text = "No Auto check has run yet. Use Run check now, or turn on automatic checks.";
            } else {
                // The stale warning is judged against the current UTC time, matching ScannedUtc,
                // which is converted to local time only for display.
                string stale = AutoCheckRules.IsStale(findings, DateTime.UtcNow) ? " These results are old; run the check again before removing anything." : "";
                summary.Text = "Last check " + findings.ScannedUtc.ToLocalTime().ToString("g") + ": " + AutoCheckRules.Summary(findings) + stale;
            }
            details.Text = findings == null ? "Details appear here after the first check." : AutoCheckRules.Details(findings);
            // A review button is enabled only when there is something to review and no check or
            // verification is running; zero extra copies or zero junk files leave it disabled.
            reviewDuplicates.Enabled = running == null && findings != null && findings.ExtraCopies > 0;
            reviewJunk.Enabled = running == null && findings != null && findings.JunkFiles > 0;
            // The duplicates button loses its primary colours while disabled and regains them when
            // enabled.
            reviewDuplicates.BackColor = reviewDuplicates.Enabled ? Dashboard.Accent : Dashboard.PanelColor;
            reviewDuplicates.ForeColor = reviewDuplicates.Enabled ? Dashboard.Canvas : Dashboard.Ink;
        }

        /// <summary>
        /// Builds a new settings object from the controls, including unsaved edits. Frequency maps
        /// index 1 to Daily and anything else to Weekly. A day index of -1 falls back to the first
        /// entry of Days. The folder list is copied into a new list, so later edits to the ListBox
        /// do not change it.
        /// </summary>
        private AutoCheckSettings ReadForm() {
            return new AutoCheckSettings {
                Enabled = enabled.Checked,
                Frequency = frequency.SelectedIndex == 1 ? "Daily" : "Weekly",
                Day = AutoCheckSettings.Days[Math.Max(0, day.SelectedIndex)],
                Hour = (int)hour.Value,
                Minute = (int)minute.Value,
                CheckJunk = junk.Checked,
                DuplicateFolders = folders.Items.Cast<string>().ToList()
            };
        }

        /// <summary>
        /// Adds a chosen folder only if AutoCheckRunner.IsScannable accepts it and it is not
        /// already listed. The duplicate test ignores case, so "C:\Photos" and "c:\photos" count as
        /// one entry.
        /// </summary>
        private void AddFolder() {
            using (var dialog = new FolderBrowserDialog { Description = "Choose a folder or drive to check for duplicate files", ShowNewFolderButton = false }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string path = dialog.SelectedPath;
                if (!AutoCheckRunner.IsScannable(path)) {
                    MessageBox.Show(this, "Choose an accessible local folder outside Windows-managed and protected locations.", "Choose another folder",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (!folders.Items.Cast<string>().Any(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase))) {
                    folders.Items.Add(path);
                }
            }
        }

        /// <summary>
        /// Refuses to turn on automatic checks when nothing would be scanned. The refusal applies
        /// when no listed folder passes IsScannable and the junk check is off. Settings are written
        /// first and the Windows schedule is applied second. A rejected schedule therefore leaves
        /// the new settings saved, and the message says so. Both outcomes are recorded in History.
        /// </summary>
        private void SaveSchedule() {
            AutoCheckSettings settings = ReadForm();
            // ScanRoots is given a filter that excludes paths IsScannable rejects, so a list
            // containing only unusable folders counts as empty.
            if (settings.Enabled && AutoCheckRules.ScanRoots(settings.DuplicateFolders, path => !AutoCheckRunner.IsScannable(path)).Count == 0 && !settings.CheckJunk) {
                status.Text = "Add at least one folder, or turn on the temporary-file check, before turning on automatic checks.";
                return;
            }
            try {
                AutoCheckStore.SaveSettings(settings);
                AutoCheckScheduler.Outcome result = AutoCheckScheduler.Apply(settings, Application.ExecutablePath);
                if (!result.Ok) {
                    status.Text = "The settings were saved, but Windows did not accept the schedule: " + result.Output;
                    History.RecordCurrentUser("Auto check schedule", "FAILED", result.Output);
                    return;
                }
                status.Text = settings.Enabled
                    ? "Saved. Scheduled: " + settings.ScheduleText() + ". Runs while you are signed in to Windows."
                    : "Saved. Automatic checks are off.";
                History.RecordCurrentUser("Auto check schedule", "OK", settings.Enabled ? settings.ScheduleText() : "off");
            } catch (Exception ex) when (Readings.IsFileAccessFailure(ex) || ex is Win32Exception) {
                status.Text = "The schedule could not be saved: " + ex.Message;
            }
        }

        /// <summary>
        /// Disables starting, saving and folder edits while work runs, and enables Cancel. The
        /// Remove button still depends on a selection. ShowFindings then re-evaluates the review
        /// buttons against `running`, so callers must set or clear `running` before calling this.
        /// </summary>
        private void SetRunning(bool value) {
            runNow.Enabled = save.Enabled = addFolder.Enabled = !value;
            removeFolder.Enabled = !value && folders.SelectedIndex >= 0;
            cancelRun.Enabled = value;
            ShowFindings();
        }

        /// <summary>
        /// Runs a full check on a worker thread using the settings currently in the form, not the
        /// saved ones. On success the findings are saved, then shown, then recorded. On
        /// cancellation the previous findings stay in place. On a file-access or Win32 failure, a
        /// failed findings record replaces them and is saved if possible.
        /// </summary>
        private async Task RunNowAsync() {
            if (running != null) return;
            AutoCheckSettings settings = ReadForm();
            var cancel = new CancellationTokenSource();
            running = cancel;
            SetRunning(true);
            // Progress is created on the UI thread, so its callback runs there. Messages are
            // posted asynchronously and can arrive after the run ends; the `running == cancel`
            // test drops such late messages so they cannot overwrite the final status.
            var progress = new Progress<string>(message => {
                if (!IsDisposed && running == cancel) status.Text = message;
            });
            status.Text = "Checking… Nothing is changed while checking.";
            try {
                AutoCheckFindings result = await Task.Run(() => AutoCheckRunner.Run(settings, progress, cancel.Token));
                // Saving before assigning means a save failure leaves the previous findings shown,
                // and the error is handled by the catch below.
                AutoCheckStore.SaveFindings(result);
                findings = result;
                History.RecordCurrentUser("Auto check", "OK", AutoCheckRules.Summary(findings));
                if (!IsDisposed) status.Text = "Check finished: " + findings.Status.ToLowerInvariant() + ". See the details above.";
            } catch (OperationCanceledException) {
                History.RecordCurrentUser("Auto check", "CANCELED", "stopped by user");
                if (!IsDisposed) status.Text = "Check canceled. No files were changed.";
            } catch (Exception ex) when (Readings.IsFileAccessFailure(ex) || ex is Win32Exception) {
                History.RecordCurrentUser("Auto check", "FAILED", ex.Message);
                findings = AutoCheckBackground.Failed(ex);
                // A failure to store the failure record is ignored when it is a file-access error,
                // so the original error message still reaches the status line.
                try { AutoCheckStore.SaveFindings(findings); } catch (Exception saveEx) when (Readings.IsFileAccessFailure(saveEx)) { }
                if (!IsDisposed) status.Text = "The check stopped: " + ex.Message;
            } finally {
                // `running` is cleared before SetRunning(false) so ShowFindings sees no run in
                // progress and can re-enable the review buttons. The token source is disposed
                // after the worker has finished with it.
                running = null;
                cancel.Dispose();
                if (!IsDisposed) SetRunning(false);
            }
        }

        /// <summary>
        /// Re-checks the saved duplicates on a worker thread before showing them. It uses the same
        /// `running` slot as a check, so Cancel stops it and other actions stay disabled meanwhile.
        /// A cancelled verification ends silently. An empty result asks the user to run the check
        /// again instead of opening the review window.
        /// </summary>
        private async Task ReviewDuplicatesAsync() {
            if (findings == null || running != null) return;
            var cancel = new CancellationTokenSource();
            running = cancel;
            SetRunning(true);
            status.Text = "Re-checking the saved duplicates before showing them…";
            List<DuplicateFile> verified;
            try {
                verified = await Task.Run(() => AutoCheckRunner.Verify(findings, cancel.Token));
            } catch (OperationCanceledException) {
                verified = null;
            } finally {
                running = null;
                cancel.Dispose();
                if (!IsDisposed) SetRunning(false);
            }
            // The window may have closed during the await, and a null result means the
            // verification was cancelled; in either case nothing more is shown.
            if (IsDisposed || verified == null) return;
            if (verified.Count == 0) {
                status.Text = "None of the saved duplicates are still unchanged. Run the check again.";
                return;
            }
            status.Text = "";
            // The review window receives only the freshly verified list, and the saved findings
            // are not edited here.
            using (var review = new DuplicateWindow(verified, "From the Auto check of " + findings.ScannedUtc.ToLocalTime().ToString("g")
                                                    + ". Every copy was re-checked just now. Tick the copies to remove; one copy of each file is always kept.")) {
                // The dialog is translated to the window's language and closes on Escape before it
                // is shown modally.
                Dashboard.Translate(review, language);
                Dashboard.CloseOnEscape(review);
                review.ShowDialog(this);
            }
        }

        /// <summary>
        /// Opens the cleanup window for the root of the first junk entry only, and does nothing
        /// when there are no findings or no junk entries.
        /// </summary>
        private void ReviewJunk() {
            if (findings == null || findings.Junk.Count == 0) return;
            using (SafeCleanupWindow window = new SafeCleanupWindow(language, findings.Junk[0].Root, true)) {
                Dashboard.Translate(window, language);
                Dashboard.CloseOnEscape(window);
                window.ShowDialog(this);
            }
        }
    }
}
