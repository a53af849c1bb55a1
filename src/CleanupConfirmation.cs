/*
 * Builds a fixed-size confirmation dialog and the two result records used by the cleanup flow. The
 * dialog shows the file count and the formatted byte total. Its OK button stays disabled until the
 * text box holds exactly RECYCLE, so pressing Enter alone cannot confirm. CleanupScan holds what a
 * scan found, along with its counters and stop flags. CleanupOutcome records which paths were
 * moved or kept and how many bytes were moved.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PcMaintenance {
/// <summary>Second barrier before the Recycle Bin move.</summary>
internal sealed class CleanupConfirmation : Form {
    readonly TextBox box = new TextBox { Dock = DockStyle.Fill };
    internal CleanupConfirmation(int count, long bytes) {
        // Read once and reused for every ScaleForDpi call below, so the size, the padding and both
        // fixed row heights are scaled from the same value.
        int dpi = SettingsWindow.DpiOf(this);
        Text = "Confirm Safe Cleanup";
        ClientSize = new Size(Palette.ScaleForDpi(520, dpi), Palette.ScaleForDpi(210, dpi));
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10F);
        var message = new Label { Dock = DockStyle.Fill, Text = "Move " + count + " temporary files (" +
            Readings.FormatBytes(bytes) + ") to the Recycle Bin?\r\n\r\nEach file is checked again first; any file that changed is kept. " +
            "Type RECYCLE to confirm." };
        box.AccessibleName = "Type RECYCLE to confirm";
        var ok = new Button { Text = "Move to Recycle Bin", DialogResult = DialogResult.OK, AutoSize = true, Enabled = false };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        // The match is exact and case-sensitive, so "recycle" or "RECYCLE " with a trailing space
        // leaves the button disabled.
        box.TextChanged += (sender, e) => ok.Enabled = box.Text == "RECYCLE";
        var buttonRow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        // Controls in a RightToLeft flow are placed from the right edge, so Cancel sits rightmost
        // with the OK button to its left.
        buttonRow.Controls.Add(cancel); buttonRow.Controls.Add(ok);
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1,
            Padding = new Padding(Palette.ScaleForDpi(12, dpi)) };
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(32, dpi)));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(42, dpi)));
        grid.Controls.Add(message, 0, 0); grid.Controls.Add(box, 0, 1); grid.Controls.Add(buttonRow, 0, 2);
        Controls.Add(grid);
        AcceptButton = ok; CancelButton = cancel;
    }
    /// <summary>
    /// Lets a caller read the typed text after the dialog has closed.
    /// </summary>
    internal string Typed { get { return box.Text; } }
}

/// <summary>Scan result: candidates under the root and how the scan ended.</summary>
internal sealed class CleanupScan {
    internal readonly System.Collections.Generic.List<CleanupCandidate> Candidates = new System.Collections.Generic.List<CleanupCandidate>();
    /// <summary>
    /// Counts folders and entries that were passed over, both unreadable ones and folders reached a
    /// second time.
    /// </summary>
    internal int Skipped;
    internal bool Cancelled;
    /// <summary>
    /// Set when the candidate count reaches the caller's limit; the scan then returns at once, so
    /// the candidate list is partial.
    /// </summary>
    internal bool LimitReached;
}

/// <summary>What the Recycle Bin move actually did.</summary>
internal sealed class CleanupOutcome {
    internal readonly System.Collections.Generic.List<string> Moved = new System.Collections.Generic.List<string>();
    internal readonly System.Collections.Generic.List<string> Kept = new System.Collections.Generic.List<string>();
    internal long MovedBytes;
}
}
