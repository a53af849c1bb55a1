/*
 * A dialog that edits a private copy of the settings and writes them to disk only when Save
 * succeeds. The constructor builds a two-column grid of labelled controls, and LoadControls then
 * fills those controls from the copy; Restore defaults refills them from fresh defaults without
 * touching the file. SaveClicked validates the report folder, writes the control values back into
 * the copy, saves it, asks AutoCheckScheduler to apply the auto-heal schedule and closes with OK.
 * The caller then reads Result. A save error keeps the window open and shows the message in the
 * status row.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PcMaintenance {
/// <summary>Settings editor. The file is written only when the user presses Save.</summary>
internal sealed class SettingsWindow : Form {
    /// <summary>
    /// A private copy of the caller's settings, so Cancel leaves the caller's object unchanged;
    /// Restore defaults replaces it with the defaults, and Result returns it.
    /// </summary>
    AppSettings working;
    readonly string settingsPath;
    readonly ComboBox language = new ComboBox();
    readonly ComboBox theme = new ComboBox();
    readonly ComboBox interval = new ComboBox();
    readonly ComboBox autoHealSchedule = new ComboBox();
    readonly CheckBox autoHealRam = new CheckBox { Text = "Auto-trim RAM when above 82%", AutoSize = true };
    readonly CheckBox autoHealDisk = new CheckBox { Text = "Auto-clean Temp when C:\\ free < 25 GB", AutoSize = true };
    readonly CheckBox minimizeTray = new CheckBox { Text = "Minimize to System Tray on close", AutoSize = true };
    readonly TextBox reportFolder = new TextBox();
    readonly Label status = new Label();

    internal SettingsWindow(AppSettings current, string path) {
        working = SettingsRules.Copy(current);
        settingsPath = path;
        Text = "Settings";
        int dpi = DpiOf(this);
        ClientSize = new Size(Palette.ScaleForDpi(660, dpi), Palette.ScaleForDpi(410, dpi));
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2, RowCount = 10 };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Palette.ScaleForDpi(260, dpi)));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Rows 0 to 8 (eight settings plus the status line) share one height; row 9 holds the
        // buttons and is taller.
        for (int i = 0; i < 9; i++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(35, dpi)));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(48, dpi)));
        Controls.Add(grid);

        language.DropDownStyle = ComboBoxStyle.DropDownList; language.Items.AddRange(new object[] { "English", "Hindi" });
        theme.DropDownStyle = ComboBoxStyle.DropDownList; theme.Items.AddRange(new object[] { "Dark", "Light" });
        interval.DropDownStyle = ComboBoxStyle.DropDownList;
        // The items follow the order of IntervalChoices, so LoadControls and SaveClicked can map a
        // SelectedIndex straight to its number of seconds.
        foreach (int choice in SettingsRules.IntervalChoices) interval.Items.Add(choice + " second(s)");
        autoHealSchedule.DropDownStyle = ComboBoxStyle.DropDownList;
        // Indexes 0 to 3 stand for Every1Hour, Every6Hours, Daily and Startup in both LoadControls
        // and SaveClicked; reordering these items requires changing both switches.
        autoHealSchedule.Items.AddRange(new object[] { "Every 1 Hour", "Every 6 Hours", "Daily", "On Windows Startup" });
        language.Width = Palette.ScaleForDpi(220, dpi); theme.Width = Palette.ScaleForDpi(220, dpi);
        interval.Width = Palette.ScaleForDpi(220, dpi); autoHealSchedule.Width = Palette.ScaleForDpi(220, dpi); reportFolder.Width = Palette.ScaleForDpi(240, dpi);
        language.AccessibleName = "Language"; theme.AccessibleName = "Theme"; interval.AccessibleName = "Monitor refresh interval";
        reportFolder.AccessibleName = "Report save folder"; autoHealSchedule.AccessibleName = "Auto-heal schedule";
        autoHealRam.AccessibleName = "Auto-trim RAM when above 82 percent"; autoHealDisk.AccessibleName = "Auto-clean Temp when C drive free space is below 25 GB";
        minimizeTray.AccessibleName = "Minimize to System Tray on close";
        var browse = new Button { Text = "Browse...", AutoSize = true };
        browse.Click += (sender, e) => BrowseFolder();
        var folderRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        folderRow.Controls.Add(reportFolder); folderRow.Controls.Add(browse);
        AddRow(grid, 0, "Language", language);
        AddRow(grid, 1, "Theme", theme);
        AddRow(grid, 2, "Monitor refresh interval", interval);
        AddRow(grid, 3, "Report save folder (blank = Windows default)", folderRow);
        AddRow(grid, 4, "Autonomous RAM watchdog", autoHealRam);
        AddRow(grid, 5, "Autonomous Disk watchdog", autoHealDisk);
        AddRow(grid, 6, "Periodic Auto-Heal schedule", autoHealSchedule);
        AddRow(grid, 7, "System Tray mode", minimizeTray);
        status.Dock = DockStyle.Fill; status.TextAlign = ContentAlignment.MiddleLeft;
        grid.Controls.Add(status, 0, 8); grid.SetColumnSpan(status, 2);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var save = new Button { Text = "Save", AutoSize = true };
        save.Click += SaveClicked;
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var reset = new Button { Text = "Restore defaults", AutoSize = true };
        // The private copy becomes the defaults, the settings the window does not show included,
        // and the controls show them; the settings file stays as it is until Save.
        reset.Click += (sender, e) => { working = AppSettings.Defaults(); LoadControls(working); status.Text = "Defaults loaded. Press Save to apply them."; };
        // In the RightToLeft flow, Save lands rightmost, then Cancel, then Restore defaults.
        buttons.Controls.Add(save); buttons.Controls.Add(cancel); buttons.Controls.Add(reset);
        grid.Controls.Add(buttons, 0, 9); grid.SetColumnSpan(buttons, 2);
        AcceptButton = save; CancelButton = cancel;
        LoadControls(working);
    }

    /// <summary>Horizontal DPI of the control's display, or DpiOverride when it is set.</summary>
    internal static int DpiOf(Control control) {
        // A positive DpiOverride skips measuring; its default of zero means the display is
        // measured.
        if (DpiOverride > 0) return DpiOverride;
        // DpiX is rounded to the nearest whole number, so 143.9 becomes 144.
        using (Graphics graphics = control.CreateGraphics()) return (int)Math.Round(graphics.DpiX);
    }

    static void AddRow(TableLayoutPanel grid, int row, string label, Control control) {
        grid.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        // Panels fill their cell; other controls are anchored to the left.
        if (control is Panel) control.Dock = DockStyle.Fill; else control.Anchor = AnchorStyles.Left;
        grid.Controls.Add(control, 1, row);
    }

    void LoadControls(AppSettings source) {
        language.SelectedItem = SettingsRules.NormalizeLanguage(source.Language);
        theme.SelectedItem = SettingsRules.NormalizeTheme(source.Theme);
        // NormalizeInterval always returns a member of IntervalChoices, so IndexOf finds a match
        // here. For example, a stored value of 7 becomes 5, which is index 2.
        interval.SelectedIndex = Array.IndexOf(SettingsRules.IntervalChoices, SettingsRules.NormalizeInterval(source.MonitorIntervalSeconds));
        reportFolder.Text = source.ReportFolder ?? "";
        autoHealRam.Checked = source.AutoHealRamEnabled;
        autoHealDisk.Checked = source.AutoHealDiskEnabled;
        minimizeTray.Checked = source.MinimizeToTray;
        // A null or unknown schedule string selects the first item.
        switch (source.AutoHealInterval) {
            case "Every6Hours": autoHealSchedule.SelectedIndex = 1; break;
            case "Daily": autoHealSchedule.SelectedIndex = 2; break;
            case "Startup": autoHealSchedule.SelectedIndex = 3; break;
            default: autoHealSchedule.SelectedIndex = 0; break;
        }
    }

    void BrowseFolder() {
        using (var dialog = new FolderBrowserDialog()) {
            dialog.Description = "Choose the default folder for saved reports";
            // Pre-selects the current folder only when it exists; otherwise the dialog opens at
            // its own default.
            if (Directory.Exists(reportFolder.Text)) dialog.SelectedPath = reportFolder.Text;
            if (dialog.ShowDialog(this) == DialogResult.OK) reportFolder.Text = dialog.SelectedPath;
        }
    }

    void SaveClicked(object sender, EventArgs e) {
        string folder = reportFolder.Text.Trim();
        // Validation runs before any field of working changes, so a rejected save leaves working
        // untouched.
        if (!SettingsRules.ValidReportFolder(folder)) {
            status.Text = "The report folder must be a full path such as C:\\Users\\name\\Documents\\Reports."; return;
        }
        working.Language = SettingsRules.NormalizeLanguage(language.SelectedItem as string);
        working.Theme = SettingsRules.NormalizeTheme(theme.SelectedItem as string);
        // LoadControls always sets an index, and the DropDownList style keeps the selection inside
        // the list.
        working.MonitorIntervalSeconds = SettingsRules.IntervalChoices[interval.SelectedIndex];
        working.ReportFolder = folder;
        working.AutoHealRamEnabled = autoHealRam.Checked;
        working.AutoHealDiskEnabled = autoHealDisk.Checked;
        working.MinimizeToTray = minimizeTray.Checked;
        switch (autoHealSchedule.SelectedIndex) {
            case 1: working.AutoHealInterval = "Every6Hours"; break;
            case 2: working.AutoHealInterval = "Daily"; break;
            case 3: working.AutoHealInterval = "Startup"; break;
            default: working.AutoHealInterval = "Every1Hour"; break;
        }
        try {
            // If Save throws, DialogResult is not set and the window stays open, although working
            // already holds the new values.
            SettingsStore.Save(settingsPath, working);
            // Arm or disarm the auto-heal schedule for the chosen period
            try {
                // Scheduling is turned on when either watchdog is enabled.
                AutoCheckScheduler.ApplyAutoHeal(working.AutoHealRamEnabled || working.AutoHealDiskEnabled,
                    working.AutoHealInterval, Application.ExecutablePath);
            } catch {} // A scheduling failure does not block saving
            DialogResult = DialogResult.OK;
        } catch (IOException ex) { status.Text = "Settings could not be saved: " + ex.Message; }
        catch (UnauthorizedAccessException ex) { status.Text = "Settings could not be saved: " + ex.Message; }
    }

    /// <summary>
    /// Shared by every window; a positive value replaces the measured DPI in DpiOf.
    /// </summary>
    internal static int DpiOverride;
    internal AppSettings Result { get { return working; } }
}
}
