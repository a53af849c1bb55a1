/*
 * Shows the current user's maintenance history in a grid that reloads from the history path
 * whenever any filter changes. Rows() is the single query: it reads every line, passes them to
 * History.Filter with the search text and outcome, then keeps only entries inside the chosen
 * local-date window. LoadRows renders that result with messages redacted, and Export runs the same
 * query, so the saved file follows the current filters. ClearHistory deletes the record after a
 * Yes confirmation and then reloads. The only state shared between methods is the path fixed at
 * construction and the values held by the filter controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace PcMaintenance
{
    internal sealed class HistoryWindow : Form
    {
        /// <summary>
        /// Resolved once in the constructor; every reload, export and clear works on this same
        /// path.
        /// </summary>
        private readonly string path;
        private readonly TextBox search = new TextBox();
        private readonly ComboBox outcome = new ComboBox();
        private readonly DateTimePicker from = new DateTimePicker();
        private readonly DateTimePicker to = new DateTimePicker();
        private readonly DataGridView grid = new DataGridView();
        private readonly Label status = new Label();

        internal HistoryWindow()
        {
            path = History.CurrentUserPath();
            Text = "Maintenance history";
            int dpi = SettingsWindow.DpiOf(this);
            ClientSize = new Size(Palette.ScaleForDpi(900, dpi), Palette.ScaleForDpi(560, dpi));
            MinimumSize = new Size(Palette.ScaleForDpi(700, dpi), Palette.ScaleForDpi(420, dpi));
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9F);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), RowCount = 3, ColumnCount = 1 };
            // Three rows: a fixed-height strip of filters, the grid taking all remaining height,
            // and a fixed-height status line.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(70, dpi)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(34, dpi)));
            Controls.Add(layout);

            var filters = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoScroll = true };
            filters.Controls.Add(new Label { Text = "Search", AutoSize = true, Padding = new Padding(0, 7, 4, 0) });
            search.Width = Palette.ScaleForDpi(170, dpi);
            filters.Controls.Add(search);
            filters.Controls.Add(new Label { Text = "Outcome", AutoSize = true, Padding = new Padding(10, 7, 4, 0) });
            outcome.DropDownStyle = ComboBoxStyle.DropDownList;
            outcome.Items.AddRange(new object[] { "All", "OK", "FAILED", "CANCELED", "INFO" });
            // Index 0 ("All") means no outcome filter; Rows() turns any index of 0 or less into an
            // empty outcome string.
            outcome.SelectedIndex = 0;
            outcome.Width = 100;
            filters.Controls.Add(outcome);
            filters.Controls.Add(new Label { Text = "From", AutoSize = true, Padding = new Padding(10, 7, 4, 0) });
            from.Format = DateTimePickerFormat.Short;
            // Opens on a window that starts 30 days back and ends today; for example, with today
            // on the 31st, From shows the 1st.
            from.Value = DateTime.Today.AddDays(-30);
            filters.Controls.Add(from);
            filters.Controls.Add(new Label { Text = "To", AutoSize = true, Padding = new Padding(10, 7, 4, 0) });
            to.Format = DateTimePickerFormat.Short;
            to.Value = DateTime.Today;
            filters.Controls.Add(to);
            var refresh = new Button { Text = "Refresh", AutoSize = true }; refresh.Click += delegate { LoadRows(); }; filters.Controls.Add(refresh);
            var csv = new Button { Text = "Export CSV", AutoSize = true }; csv.Click += delegate { Export("csv"); }; filters.Controls.Add(csv);
            var html = new Button { Text = "Export HTML", AutoSize = true }; html.Click += delegate { Export("html"); }; filters.Controls.Add(html);
            var clear = new Button { Text = "Clear history", AutoSize = true }; clear.Click += ClearHistory; filters.Controls.Add(clear);
            layout.Controls.Add(filters, 0, 0);
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.StandardTab = true;
            grid.Columns.Add("time", "Time (UTC)");
            grid.Columns.Add("outcome", "Outcome");
            grid.Columns.Add("message", "Operation / details");
            layout.Controls.Add(grid, 0, 1);
            status.Dock = DockStyle.Fill;
            status.TextAlign = ContentAlignment.MiddleLeft;
            layout.Controls.Add(status, 0, 2);
            // Handlers are attached only after the initial values are set, so setting
            // SelectedIndex and the dates above never calls LoadRows before the grid has its
            // columns. Each keystroke in the search box rereads the whole history.
            search.TextChanged += delegate { LoadRows(); };
            outcome.SelectedIndexChanged += delegate { LoadRows(); };
            from.ValueChanged += delegate { LoadRows(); };
            to.ValueChanged += delegate { LoadRows(); };
            // No handler has fired yet, so the first fill is done here.
            LoadRows();
            outcome.Width = Palette.ScaleForDpi(100, dpi);
            Dashboard.FitToScreen(this);
            search.AccessibleName = "Search history";
            outcome.AccessibleName = "Filter by outcome";
            from.AccessibleName = "From date";
            to.AccessibleName = "To date";
            grid.AccessibleName = "Maintenance history";
        }

        /// <summary>
        /// Rebuilds the filtered list from the history path on every call, so it reflects the
        /// file's current contents.
        /// </summary>
        private List<HistoryEntry> Rows()
        {
            var filtered = History.Filter(
                MaintenanceHistory.ReadLines(path),
                search.Text,
                outcome.SelectedIndex <= 0 ? "" : outcome.SelectedItem.ToString());
            var start = from.Value.Date;
            // The end bound is midnight at the start of the day after To and is compared with <,
            // which makes To inclusive; if From is later than To, no entry matches.
            var end = to.Value.Date.AddDays(1);
            // Bounds are local midnights converted to UTC before comparing; for example, at UTC+2
            // a From of the 1st starts at 22:00 UTC on the day before.
            return filtered.Where(e => e.Utc >= start.ToUniversalTime() && e.Utc < end.ToUniversalTime()).ToList();
        }

        private void LoadRows()
        {
            grid.Rows.Clear();
            var rows = Rows();
            // The user name and profile folder are handed to Privacy.Redact, which receives them
            // together with each message.
            string user = Environment.UserName;
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (var entry in rows)
            {
                grid.Rows.Add(
                    entry.Utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    entry.Outcome,
                    Privacy.Redact(entry.Message, user, profile));
            }
            // Counts the rows after date filtering, so it matches the number of grid lines.
            status.Text = rows.Count + " record(s)";
        }

        // Exports exactly what is shown, already redacted.
        private void Export(string kind)
        {
            // Runs the query again instead of reading grid cells; ToRows is given the same user
            // name and profile as the grid's redaction.
            var rows = Rows();
            var data = History.ToRows(rows, Environment.UserName, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            using (var dialog = new SaveFileDialog())
            {
                // Any kind other than "csv" produces HTML; kind also becomes the file extension.
                dialog.Filter = kind == "csv" ? "CSV file (*.csv)|*.csv" : "HTML file (*.html)|*.html";
                dialog.AddExtension = true;
                // The suggested name has the pattern maintenance-history-yyyyMMdd-HHmm in UTC; for
                // example, 14:05 UTC gives a name ending in -1405.csv.
                dialog.FileName = "maintenance-history-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) + "." + kind;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // CSV is written as the exact bytes from ToCsvFileBytes; HTML is written as
                    // UTF-8 without a byte-order mark.
                    if (kind == "csv")
                        File.WriteAllBytes(dialog.FileName, ReportExport.ToCsvFileBytes(data));
                    else
                        File.WriteAllText(
                            dialog.FileName,
                            ReportExport.ToHtml(
                                "Maintenance history",
                                new[] { new KeyValuePair<string, IEnumerable<IEnumerable<string>>>("History", data) },
                                DateTime.UtcNow),
                            new UTF8Encoding(false));
                    // A failed write, such as a folder without write permission, is caught here,
                    // and its message goes to the status line.
                    status.Text = "Saved: " + dialog.FileName;
                }
                catch (Exception exc) when (exc is IOException || exc is UnauthorizedAccessException) { status.Text = exc.Message; }
            }
        }

        private void ClearHistory(object sender, EventArgs e)
        {
            // Anything other than Yes leaves the history untouched.
            if (MessageBox.Show(this, "Delete all maintenance history records?", "Confirm clear", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // History.Clear reports success as a bool, and the status line shows which message
            // applies once LoadRows, which sets it to the record count, has reloaded the grid.
            string cleared = History.Clear(path) ? "History cleared" : "History could not be cleared";
            LoadRows();
            status.Text = cleared;
        }
    }
}
