/*
 * A Windows Forms dialog that lists the programs started at sign-in in a grid and lets the user
 * flip one entry's enabled state after a confirmation prompt. Loading runs Collect on a worker
 * thread, and Collect fills in each entry's Publisher from the executable's version information.
 * Each grid row keeps its StartupEntry in Tag, so selection handling works with the object rather
 * than the cell text. The loading flag is shared by LoadAsync, ToggleAsync and UpdateSelection,
 * and it blocks both toggling and a second load while a scan is running. After a successful toggle
 * the grid is reloaded so it shows the new state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PcMaintenance
{
    internal sealed class StartupWindow : Form
    {
        private readonly DataGridView grid;
        private readonly Label status;
        private readonly Button refresh;
        private readonly Button toggle;
        /// <summary>
        /// Only touched on the UI thread: the code after the await in LoadAsync resumes on the
        /// Windows Forms synchronization context.
        /// </summary>
        private bool loading;

        internal StartupWindow()
        {
            Text = "PC Maintenance - Startup Manager";
            // The DPI value is passed to Palette.ScaleForDpi with every design-time pixel size, so
            // the layout keeps its proportions on scaled displays.
            int dpi = SettingsWindow.DpiOf(this);
            ClientSize = new Size(Palette.ScaleForDpi(980, dpi), Palette.ScaleForDpi(600, dpi));
            MinimumSize = new Size(Palette.ScaleForDpi(760, dpi), Palette.ScaleForDpi(440, dpi));
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 10F);
            BackColor = Dashboard.Canvas;
            ForeColor = Dashboard.Ink;

            var layout = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                RowCount = 4,
                ColumnCount = 1,
                Padding = new Padding(Palette.ScaleForDpi(16, dpi))
            };
            // Fixed-height rows hold the heading, the buttons and the status line, and the grid's
            // Percent row takes all the remaining height.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(40, dpi)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(44, dpi)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(30, dpi)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var heading = new Label {
                Text = "Startup Manager",
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                ForeColor = Dashboard.Accent,
                AutoSize = true
            };

            status = new Label {
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                ForeColor = Dashboard.Muted,
                Text = "Reading startup entries..."
            };

            refresh = new Button { Text = "Refresh", AutoSize = true };
            toggle = new Button {
                Text = "Enable or disable selected",
                AutoSize = true,
                Enabled = false
            };
            var settings = new Button { Text = "Open Windows startup settings", AutoSize = true };

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            actions.Controls.Add(refresh);
            actions.Controls.Add(toggle);
            actions.Controls.Add(settings);

            // The column weights add up to 100. The column order must match the argument order of
            // Rows.Add in LoadAsync.
            grid = Dashboard.Grid(new[] { "Name", "Publisher", "Source", "Status", "Command" },
                                  new float[] { 18f, 20f, 16f, 12f, 34f });
            // Single full-row selection guarantees that SelectedRows[0] is the one chosen entry.
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // This also fires when a reload clears and refills the rows. UpdateSelection then sees
            // loading set and keeps the toggle disabled.
            grid.SelectionChanged += delegate { UpdateSelection(); };

            layout.Controls.Add(heading, 0, 0);
            layout.Controls.Add(actions, 0, 1);
            layout.Controls.Add(status, 0, 2);
            grid.Dock = DockStyle.Fill;
            layout.Controls.Add(grid, 0, 3);
            Controls.Add(layout);
            Dashboard.FitToScreen(this);

            refresh.Click += async delegate { await LoadAsync(); };
            toggle.Click += async delegate { await ToggleAsync(); };
            settings.Click += delegate { OpenSettings(); };
            // The first scan starts only once the window is visible, so the form appears before
            // the slow read finishes.
            Shown += async delegate { await LoadAsync(); };
        }

        private StartupEntry Selected()
        {
            if (grid.SelectedRows.Count == 0) return null;
            // Returns null for a row without a StartupEntry tag.
            return grid.SelectedRows[0].Tag as StartupEntry;
        }

        private void UpdateSelection()
        {
            StartupEntry entry = Selected();
            if (entry == null) {
                toggle.Enabled = false;
                toggle.Text = "Enable or disable selected";
                return;
            }
            bool protectedEntry = StartupPolicy.IsProtected(entry);
            // A protected entry, or any entry while a load is running, leaves the button disabled.
            toggle.Enabled = !protectedEntry && !loading;
            toggle.Text = protectedEntry ? "Protected entry"
                : entry.Enabled ? "Disable at sign-in" : "Enable at sign-in";
            // Every selection change replaces the status text, including the count written by
            // LoadAsync.
            status.Text = protectedEntry
                ? "This entry is protected because it looks like a security, accessibility, input or driver component. Change it in Windows settings instead."
                : StartupRules.Advice(entry);
        }

        private static string Publisher(string command)
        {
            string path = StartupPolicy.ExecutablePath(command);
            // An empty path or a missing file gives "Unknown" without trying to read version
            // information.
            if (path.Length == 0 || !File.Exists(path)) return "Unknown";
            try {
                // Only the three exception types below are mapped to "Unknown". Any other
                // exception reaches the catch in LoadAsync and aborts the whole load.
                string company = FileVersionInfo.GetVersionInfo(path).CompanyName;
                return string.IsNullOrWhiteSpace(company) ? "Unknown" : company.Trim();
            } catch (IOException) {
                return "Unknown";
            } catch (UnauthorizedAccessException) {
                return "Unknown";
            } catch (System.ComponentModel.Win32Exception) {
                return "Unknown";
            }
        }

        private static List<StartupEntry> Collect()
        {
            List<StartupEntry> entries = StartupManager.Load();
            // Runs on the worker thread, so it must not touch any control.
            foreach (StartupEntry entry in entries) entry.Publisher = Publisher(entry.Command);
            return entries;
        }

        private async Task LoadAsync()
        {
            // Ignores a Refresh click or Shown event that arrives while a scan is still running.
            if (loading) return;
            loading = true;
            refresh.Enabled = false;
            toggle.Enabled = false;
            status.Text = "Reading startup entries...";
            try {
                List<StartupEntry> entries = await Task.Run(() => Collect());
                // The window may have been closed while the worker ran, so the disposed grid is
                // left alone.
                if (IsDisposed) return;
                grid.Rows.Clear();
                foreach (StartupEntry e in entries) {
                    int index = grid.Rows.Add(e.Name, e.Publisher, e.Scope,
                                              e.Enabled ? "Enabled" : "Disabled", e.Command);
                    grid.Rows[index].Tag = e;
                }
                status.Text = entries.Count + " startup entries found. Nothing changes unless you select an unprotected entry and confirm.";
            } catch (Exception ex) {
                if (!IsDisposed) status.Text = "Could not read startup entries: " + ex.Message;
            } finally {
                // The flag is cleared before UpdateSelection runs, so the toggle can be enabled
                // again for an unprotected selection.
                loading = false;
                if (!IsDisposed) {
                    refresh.Enabled = true;
                    UpdateSelection();
                }
            }
        }

        private async Task ToggleAsync()
        {
            StartupEntry entry = Selected();
            if (entry == null || loading) return;
            if (StartupPolicy.IsProtected(entry)) {
                MessageBox.Show(this,
                    "This entry is protected because it looks like a security, accessibility, input or driver component. Change it in Windows settings instead.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // For example, an enabled entry gives "disable", and SetEnabled is then called with
            // false.
            string action = entry.Enabled ? "disable" : "enable";
            DialogResult answer = MessageBox.Show(this,
                "Do you want to " + action + " \"" + entry.Name + "\" at sign-in? Its Run value is kept, so you can reverse this here.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;
            // A non-null result is a message for the user. It is shown, and the grid is not
            // reloaded.
            string problem = StartupManager.SetEnabled(entry, !entry.Enabled);
            if (problem != null) { status.Text = problem; return; }
            string changedName = entry.Name;
            await LoadAsync();
            // Written after the reload so it replaces both the entry count and the selection
            // advice that LoadAsync's finally block sets.
            status.Text = "Updated \"" + changedName + "\". The change applies at next sign-in.";
        }

        private void OpenSettings()
        {
            try {
                // The ms-settings URI is handed to the shell. When no handler is registered,
                // Process.Start throws Win32Exception.
                Process.Start("ms-settings:startupapps");
            } catch (System.ComponentModel.Win32Exception) {
                status.Text = "Windows could not open Startup settings. Open Settings, Apps, Startup manually.";
            }
        }
    }
}
