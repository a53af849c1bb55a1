/*
 * Runs a read-only folder analysis from a Windows Forms window and shows the results in four
 * grids. The Analyze button checks the path, starts DiskAnalyzer.Scan on a worker task with a
 * cancellation token and a progress callback, and stores the returned StorageScan in lastResult.
 * ShowResult redraws every grid from that stored scan, and the name and category filters call it
 * again without rescanning. DiskInsights supplies the filter tests, the share percentages and the
 * fixed order of the age buckets. The running flag and the token source tie the Cancel button and
 * window closing to the scan in progress.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PcMaintenance
{
    internal sealed class DiskAnalyzerWindow : Form
    {
        private readonly TextBox pathBox;
        private readonly Button browse;
        private readonly Button scan;
        private readonly Button cancel;
        private readonly TextBox filterBox;
        private readonly ComboBox categoryBox;
        private readonly ProgressBar progressBar;
        private readonly Label status;
        private readonly DataGridView folders;
        private readonly DataGridView largest;
        private readonly DataGridView categories;
        private readonly DataGridView ages;
        /// <summary>
        /// Exists only while a scan runs: it is created just before the worker starts, then
        /// disposed and set to null in the finally block of StartScanAsync, which is why the Cancel
        /// handler checks it for null.
        /// </summary>
        private CancellationTokenSource source;
        /// <summary>
        /// The last scan that returned, complete or partial; filter changes redraw from it, and it
        /// stays null until the first scan returns.
        /// </summary>
        private StorageScan lastResult;
        /// <summary>
        /// True from the moment the path checks pass until the scan ends; FormClosing uses it to
        /// keep the window open while the worker runs.
        /// </summary>
        private bool running;

        /// <summary>
        /// The parameterless form uses the English texts.
        /// </summary>
        internal DiskAnalyzerWindow()
            : this("English")
        {
        }

        internal DiskAnalyzerWindow(string language)
        {
            int dpi = SettingsWindow.DpiOf(this);
            Text = "PC Maintenance - " + Localization.Text(language, "nav.disk");
            ClientSize = new Size(Palette.ScaleForDpi(1000, dpi), Palette.ScaleForDpi(700, dpi));
            MinimumSize = new Size(Palette.ScaleForDpi(780, dpi), Palette.ScaleForDpi(560, dpi));
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 10F);
            BackColor = Dashboard.Canvas;
            ForeColor = Dashboard.Ink;

            // Shortcut for looking up the localized column headers of the four grids.
            Func<string, string> tr = delegate(string key) { return Localization.Text(language, key); };
            pathBox = new TextBox { Dock = DockStyle.Fill };
            browse = new Button { Text = "Choose folder", AutoSize = true };
            scan = new Button { Text = "Analyze folder", AutoSize = true };
            cancel = new Button { Text = "Cancel scan", AutoSize = true, Enabled = false };
            filterBox = new TextBox { Dock = DockStyle.Fill };
            categoryBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            // Marquee with speed 0 and hidden while idle; StartScanAsync sets speed 30 and shows
            // it only during a scan.
            progressBar = new ProgressBar { Dock = DockStyle.Fill, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 0, Visible = false };
            status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Dashboard.Muted };
            // Each grid takes its header texts and one number per column, and each set of numbers
            // sums to 100.
            folders = Dashboard.Grid(new[] { tr("col.folder"), tr("col.size"), tr("col.share"), tr("col.files") }, new[] { 58F, 16F, 10F, 16F });
            largest = Dashboard.Grid(new[] { tr("col.largest"), tr("col.category"), tr("col.size"), tr("col.modified") }, new[] { 52F, 16F, 14F, 18F });
            categories = Dashboard.Grid(new[] { tr("col.category"), tr("col.size"), tr("col.share") }, new[] { 52F, 28F, 20F });
            ages = Dashboard.Grid(new[] { tr("col.modified"), tr("col.size"), tr("col.share") }, new[] { 52F, 28F, 20F });
            foreach (DataGridView view in new[] { folders, largest, categories, ages })
            {
                view.Dock = DockStyle.Fill;
            }

            pathBox.Text = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            status.Text = "Choose a folder to analyze. Analysis is read-only: nothing is deleted or moved.";
            // The localized texts replace the English button captions set above.
            browse.Text = Localization.Text(language, "disk.choose");
            scan.Text = Localization.Text(language, "disk.analyze");
            cancel.Text = Localization.Text(language, "disk.cancel");
            // Index 0 is the same text as DiskInsights.AllCategories, which Matches treats as no
            // category filter. The other names filter only if they equal a file's Category
            // exactly, because Matches compares them ordinally.
            categoryBox.Items.Add("All categories");
            foreach (string category in new[] { "Documents", "Pictures", "Video", "Audio", "Archives", "Programs and installers", "Other" })
            {
                categoryBox.Items.Add(category);
            }
            // Selecting index 0 means the first render applies no category filter.
            categoryBox.SelectedIndex = 0;
            pathBox.AccessibleName = "Folder to analyze";
            filterBox.AccessibleName = "Filter results by name";
            categoryBox.AccessibleName = "Filter results by category";
            progressBar.AccessibleName = "Scan in progress";

            Label title = new Label { Text = Localization.Text(language, "nav.disk"), Font = new Font("Segoe UI", 16F, FontStyle.Bold), ForeColor = Dashboard.Accent, AutoSize = true };
            TableLayoutPanel top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.Controls.Add(pathBox, 0, 0); top.Controls.Add(browse, 1, 0); top.Controls.Add(scan, 2, 0); top.Controls.Add(cancel, 3, 0);
            TableLayoutPanel filters = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
            filters.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F)); filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F)); filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15F));
            filters.Controls.Add(new Label { Text = Localization.Text(language, "disk.filter"), AutoSize = true, Padding = new Padding(0, 6, 6, 0) }, 0, 0);
            filters.Controls.Add(filterBox, 1, 0); filters.Controls.Add(categoryBox, 2, 0); filters.Controls.Add(progressBar, 3, 0);
            TableLayoutPanel right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 55F)); right.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
            right.Controls.Add(categories, 0, 0); right.Controls.Add(ages, 0, 1);
            TableLayoutPanel middle = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            middle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64F)); middle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36F));
            middle.Controls.Add(folders, 0, 0); middle.Controls.Add(right, 1, 0);
            // The six rows, from the top, are the title, the path bar, the filters, the status
            // line, the folders and breakdowns area, and the largest-files grid; the last two
            // split the remaining height 52 to 48.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 6, ColumnCount = 1, Padding = new Padding(Palette.ScaleForDpi(16, dpi)) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(40, dpi)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(40, dpi)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(36, dpi)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(30, dpi)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 52F)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 48F));
            root.Controls.Add(title, 0, 0); root.Controls.Add(top, 0, 1); root.Controls.Add(filters, 0, 2); root.Controls.Add(status, 0, 3); root.Controls.Add(middle, 0, 4); root.Controls.Add(largest, 0, 5);
            Controls.Add(root);
            Dashboard.StyleButtons(this);
            Dashboard.FitToScreen(this);

            browse.Click += delegate(object sender, EventArgs e)
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Choose a folder to analyze. Nothing is deleted.", ShowNewFolderButton = false })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK) pathBox.Text = dialog.SelectedPath;
                }
            };
            // The handler awaits StartScanAsync, so the UI thread stays free during the scan;
            // errors are caught inside StartScanAsync.
            scan.Click += async delegate
            {
                await StartScanAsync();
            };
            // Only requests cancellation; StartScanAsync resets the buttons and the status once
            // the worker returns or throws.
            cancel.Click += delegate
            {
                if (source != null) source.Cancel();
                status.Text = "Stopping the scan. No files were changed.";
            };
            // The filters redraw the stored result on each keystroke or selection and never
            // rescan; before the first scan they do nothing.
            filterBox.TextChanged += delegate { if (lastResult != null) ShowResult(lastResult); };
            categoryBox.SelectedIndexChanged += delegate { if (lastResult != null) ShowResult(lastResult); };
            // While a scan runs, the first close attempt is refused and cancels the scan, and the
            // user closes again once it has stopped. source is not null here, because running is
            // set and source is created in one synchronous step on the UI thread.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (running)
                {
                    e.Cancel = true;
                    source.Cancel();
                    status.Text = "Stopping the scan before closing. No files were changed.";
                }
            };
        }

        /// <summary>
        /// Checks the path, locks the buttons, runs the scan on a thread-pool task, then shows and
        /// logs the outcome. A blank or missing folder returns with only a status message and
        /// changes no state. Every exit after the checks passes through the finally block, which
        /// clears running, restores the controls and disposes the token source.
        /// </summary>
        private async System.Threading.Tasks.Task StartScanAsync()
        {
            string root = (pathBox.Text ?? "").Trim();
            if (root.Length == 0) { status.Text = "Choose a folder first."; return; }
            if (!Directory.Exists(root)) { status.Text = "Folder not found. Check the path and try again."; return; }
            running = true;
            scan.Enabled = false; browse.Enabled = false; cancel.Enabled = true;
            progressBar.Visible = true; progressBar.MarqueeAnimationSpeed = 30;
            source = new CancellationTokenSource();
            CancellationToken token = source.Token;
            // Progress<int> is created on the UI thread, so its callback runs there and may set
            // the label; the IsDisposed check covers reports that arrive after the window is gone.
            Progress<int> progress = new Progress<int>(delegate(int count)
            {
                if (!IsDisposed) status.Text = "Scanning... " + count.ToString("N0") + " files counted so far. Cancel is available.";
            });
            status.Text = "Scanning " + root + " ...";
            StorageScan result = null;
            try
            {
                // The scan runs off the UI thread; the code after the await resumes on the UI
                // thread, so it can fill the grids directly.
                result = await System.Threading.Tasks.Task.Run(delegate { return DiskAnalyzer.Scan(root, 100, token, progress); });
                if (!IsDisposed) { lastResult = result; ShowResult(result); }
                // A scan stopped by the token can still return normally with Cancelled set; its
                // partial results are shown and logged as CANCELED. A thrown
                // OperationCanceledException goes to the handler below, shows no results and
                // leaves lastResult unchanged.
                History.RecordCurrentUser("Disk analysis", result.Cancelled ? "CANCELED" : "OK", result.FileCount + " files, " + Readings.FormatBytes(result.TotalBytes));
            }
            catch (OperationCanceledException)
            {
                if (!IsDisposed) status.Text = "Scan canceled. Nothing was changed.";
                History.RecordCurrentUser("Disk analysis", "CANCELED", "");
            }
            catch (Exception ex)
            {
                // Any other failure is shown with its message and logged as FAILED; lastResult
                // keeps the previous scan.
                if (!IsDisposed) status.Text = "Scan stopped: " + ex.Message;
                History.RecordCurrentUser("Disk analysis", "FAILED", ex.Message);
            }
            finally
            {
                running = false;
                if (!IsDisposed) { scan.Enabled = true; browse.Enabled = true; cancel.Enabled = false; progressBar.MarqueeAnimationSpeed = 0; progressBar.Visible = false; }
                // Setting source to null after disposal makes the Cancel handler skip it between
                // scans.
                source.Dispose(); source = null;
            }
        }

        /// <summary>
        /// Rebuilds all four grids from one scan, using the current filter text and category. The
        /// name filter applies to folders and largest files, and the category filter only to
        /// largest files; the category and age breakdowns always show the whole scan. Every share
        /// is taken against the total bytes of the scan, so filtering never changes a percentage.
        /// </summary>
        private void ShowResult(StorageScan result)
        {
            string text = filterBox.Text;
            string category = categoryBox.SelectedItem as string;
            folders.Rows.Clear();
            largest.Rows.Clear();
            categories.Rows.Clear();
            ages.Rows.Clear();
            // At most the first 50 matching folders, in the order the scan returned them.
            foreach (StorageFolder f in result.Folders.Where(delegate(StorageFolder f) { return DiskInsights.FolderMatches(f, text); }).Take(50))
            {
                folders.Rows.Add(f.Path, Readings.FormatBytes(f.Bytes), DiskInsights.Percent(f.Bytes, result.TotalBytes) + "%", f.Files.ToString("N0"));
            }
            // Kept as a list so its count can be compared with the unfiltered list for the status
            // line.
            List<StorageFile> shown = result.LargestFiles.Where(delegate(StorageFile f) { return DiskInsights.Matches(f, text, category); }).ToList();
            foreach (StorageFile f in shown)
            {
                largest.Rows.Add(f.Path, f.Category, Readings.FormatBytes(f.Bytes), f.Modified.ToString("g"));
            }
            // Largest category first.
            foreach (var pair in result.CategoryBytes.OrderByDescending(delegate(KeyValuePair<string, long> p) { return p.Value; }))
            {
                categories.Rows.Add(pair.Key, Readings.FormatBytes(pair.Value), DiskInsights.Percent(pair.Value, result.TotalBytes) + "%");
            }
            // Rows follow the fixed order of AgeOrder. A bucket missing from AgeBytes gets 0 from
            // TryGetValue and still shows as a row with 0%.
            foreach (string bucket in DiskInsights.AgeOrder)
            {
                long bytes; result.AgeBytes.TryGetValue(bucket, out bytes);
                ages.Rows.Add(bucket, Readings.FormatBytes(bytes), DiskInsights.Percent(bytes, result.TotalBytes) + "%");
            }
            string prefix = result.Cancelled ? "Partial results (scan canceled). " : "";
            // Example: a filter that leaves 12 of 100 largest files appends " Showing 12 of 100
            // largest files."; when the filters hide none, this text is empty.
            string truncated = shown.Count < result.LargestFiles.Count ? " Showing " + shown.Count + " of " + result.LargestFiles.Count + " largest files." : "";
            status.Text = prefix + result.FileCount.ToString("N0") + " files, " + Readings.FormatBytes(result.TotalBytes) + " in " + result.Root + ". Skipped: " + result.SkippedEntries.ToString("N0") + "." + truncated + " Nothing was deleted or moved.";
        }
    }

    // Backing logic for the name and category filters, the share percentages
    // and the age buckets of the Disk Analysis lists. This class only interprets
    // an already-finished StorageScan; it never reads a folder or writes a file.
    internal static class DiskInsights
    {
        /// <summary>
        /// The bucket labels serve both as dictionary keys and as the row texts shown, so changing
        /// one label changes both.
        /// </summary>
        internal const string Recent = "Last 30 days";
        internal const string SixMonths = "30 days to 6 months";
        internal const string OneYear = "6 to 12 months";
        internal const string Older = "Over 1 year";
        internal const string AllCategories = "All categories";
        /// <summary>
        /// Buckets by elapsed days from the modified time to now: under 30, under 182, under 365,
        /// otherwise Older. Example: 200 days gives "6 to 12 months", and exactly 30 days gives "30
        /// days to 6 months". A modified time later than now gives negative days and lands in "Last
        /// 30 days".
        /// </summary>
        internal static string AgeBucket(DateTime modified, DateTime now)
        {
            double days = (now - modified).TotalDays;
            if (days < 30) return Recent;
            if (days < 182) return SixMonths;
            if (days < 365) return OneYear;
            return Older;
        }

        /// <summary>
        /// Sums file sizes per age bucket. Every bucket is seeded with 0 first, so the result
        /// always has four entries in AgeOrder order, even for null or empty input.
        /// </summary>
        internal static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, long>> AgeBreakdown(
            System.Collections.Generic.IEnumerable<StorageFile> files, DateTime now)
        {
            var buckets = new System.Collections.Generic.Dictionary<string, long>(System.StringComparer.Ordinal);
            foreach (string name in AgeOrder) buckets[name] = 0L;
            if (files != null)
            {
                foreach (StorageFile file in files)
                {
                    string bucket = AgeBucket(file.Modified, now);
                    buckets[bucket] = buckets[bucket] + file.Bytes;
                }
            }
            var breakdown = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, long>>();
            foreach (string name in AgeOrder) breakdown.Add(new System.Collections.Generic.KeyValuePair<string, long>(name, buckets[name]));
            return breakdown;
        }

        /// <summary>
        /// The order in which the buckets are shown and iterated; AgeBreakdown and ShowResult both
        /// need it to list every label that AgeBucket can return.
        /// </summary>
        internal static readonly string[] AgeOrder = new[] { Recent, SixMonths, OneYear, Older };

        /// <summary>
        /// True when the trimmed text is empty or occurs in the path ignoring case, and the
        /// category is empty, the all-categories label, or the file's category by case-sensitive
        /// comparison. Example: text " photo " matches a path containing "Photos", but category
        /// "video" does not match "Video". A null file never matches.
        /// </summary>
        internal static bool Matches(StorageFile file, string text, string category)
        {
            if (file == null) return false;
            string needle = (text ?? string.Empty).Trim();
            if (needle.Length > 0 && (file.Path ?? string.Empty).IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0) return false;
            return string.IsNullOrEmpty(category) || category == AllCategories || string.Equals(file.Category, category, StringComparison.Ordinal);
        }

        /// <summary>
        /// Same name rule as Matches, without a category test; a null folder never matches, and a
        /// null path passes only an empty filter.
        /// </summary>
        internal static bool FolderMatches(StorageFolder folder, string text)
        {
            if (folder == null) return false;
            string needle = (text ?? string.Empty).Trim();
            return needle.Length == 0 || (folder.Path ?? string.Empty).IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns a whole-number share from 0 to 100. A zero or negative total or part gives 0,
        /// and a part at or above the total gives 100. Otherwise the product is computed in double,
        /// which avoids long overflow, and rounded half away from zero: 1,500 of 4,000 is 37.5 and
        /// becomes 38.
        /// </summary>
        internal static int Percent(long part, long total)
        {
            if (total <= 0 || part <= 0) return 0;
            if (part >= total) return 100;
            return (int)Math.Round((part * 100d) / total, MidpointRounding.AwayFromZero);
        }
    }
}
