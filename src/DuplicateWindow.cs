/*
 * Lets the user choose which drives and folders to scan and how, runs the duplicate scan in the
 * background, and then lets them review, mark and act on the duplicates it found. The folder list
 * in `folders` feeds `DupeGuruEngine.Scan`, which returns flat `DupeItem` rows tagged with a group
 * id and a reference flag. Those rows are stored in `allItems`. `RefreshVisibleItems` filters them
 * into `visibleItems`, which the virtual-mode results grid reads row by row. The mark rules,
 * checkboxes and actions all change the same `DupeItem` objects in `allItems`, so the grid and
 * summary only need refreshing afterwards. The `busy` flag keeps scans, deletes, moves and
 * hardlinks from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PcMaintenance;

/// <summary>
/// Duplicate Files utility: 3-state folder rows with color, Scan Type dropdown,
/// Hardness slider, a virtualized results grid with per-row checkboxes,
/// auto-mark rules, previews, and Delete/Move/Hardlink of the marked duplicates.
/// </summary>
internal sealed class DuplicateWindow : Form
{
    /// <summary>
    /// Scan mode picker; its index order is cast directly to `DupeScanMode` in `RunScanAsync`, so
    /// reordering these entries changes which engine mode each label runs.
    /// </summary>
    private readonly ComboBox modeBox = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        AccessibleName = "Scan mode"
    };
    /// <summary>
    /// Match threshold in percent, limited to 50–100 in steps of 5; the chosen value is passed to
    /// the engine as `hardness` when a scan starts.
    /// </summary>
    private readonly TrackBar hardnessSlider = new()
    {
        Minimum = 50, Maximum = 100, Value = 100, TickFrequency = 5,
        SmallChange = 5, LargeChange = 10, Width = 92, Height = 28,
        AutoSize = false,
        BackColor = Dashboard.Canvas, TickStyle = TickStyle.None,
        AccessibleName = "Filter hardness slider"
    };
    private readonly Label hardnessValLabel = new()
    { Text = "100%", AutoSize = true, ForeColor = Dashboard.Accent, Padding = new Padding(0, 8, 4, 0) };
    /// <summary>
    /// Passed to the engine as `mixKind` at scan start; unchecked by default.
    /// </summary>
    private readonly CheckBox canMixKind = new()
    {
        Text = "Can Mix File Kind", AutoSize = true, Checked = false,
        BackColor = Dashboard.Canvas, ForeColor = Dashboard.Ink,
        Padding = new Padding(4, 4, 4, 0), AccessibleName = "Can mix file kind"
    };
    private readonly Button scanBtn, addFolderBtn, detectBtn, cancelBtn;
    private readonly Button recycleBtn, moveBtn, hardlinkBtn, exportCsvBtn, exportHtmlBtn;
    private readonly CheckBox showDupesOnly = new()
    { Text = "Dupes Only", AutoSize = true, AccessibleName = "Show duplicates only" };
    private readonly CheckBox showDeltas = new()
    { Text = "Delta Values", AutoSize = true, Checked = true, AccessibleName = "Show delta values" };
    private readonly ComboBox markRuleBox = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        AccessibleName = "Auto-mark rule"
    };
    private readonly Label statusLabel, summaryLabel;
    private readonly Label selPreviewLabel = new()
    { Text = "Selected: None", Dock = DockStyle.Fill, ForeColor = Dashboard.Ink, Font = new Font("Segoe UI", 8), AutoEllipsis = true };
    private readonly Label refPreviewLabel = new()
    { Text = "Reference: None", Dock = DockStyle.Fill, ForeColor = Dashboard.Accent, Font = new Font("Segoe UI", 8), AutoEllipsis = true };
    private readonly PictureBox selThumb = new() { SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill, AccessibleName = "Selected file preview" };
    private readonly PictureBox refThumb = new() { SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill, AccessibleName = "Reference file preview" };
    /// <summary>
    /// `folderGrid` rows are rebuilt from `folders` in the same order, so a row index is also an
    /// index into `folders`; `resultsGrid` runs in virtual mode over `visibleItems`.
    /// </summary>
    private readonly DataGridView folderGrid, resultsGrid;
    /// <summary>
    /// Scan sources with their Normal, Reference or Excluded state; replaced wholesale by drive
    /// detection and extended by Add Folder.
    /// </summary>
    private readonly List<ScanFolderEntry> folders = new();
    /// <summary>
    /// Every result row from the last scan or preload; the mark rules, summary, exports and actions
    /// all work on this list, not on the filtered view.
    /// </summary>
    private List<DupeItem> allItems = new();
    /// <summary>
    /// The rows the grid currently shows, either all of `allItems` or only non-reference rows when
    /// Dupes Only is checked; grid row N is `visibleItems[N]`.
    /// </summary>
    private List<DupeItem> visibleItems = new();
    /// <summary>
    /// Non-null only while a scan runs; the Cancel button and form closing cancel it, and
    /// `RunScanAsync` disposes it and sets it back to null when the scan ends.
    /// </summary>
    private CancellationTokenSource? scanCts;
    /// <summary>
    /// True while a scan, delete, move or hardlink is running; used to refuse overlapping
    /// operations and to block checkbox edits and closing.
    /// </summary>
    private bool busy;
    /// <summary>
    /// The bold font of reference rows, made on their first paint and shared by every cell after.
    /// </summary>
    private Font? boldFont;

    /// <summary>Opens directly on a set of pre-scanned duplicate groups.</summary>
    internal DuplicateWindow(List<DuplicateFile> preloaded, string note) : this()
    {
        // Turns pre-grouped `DuplicateFile` records into grid rows; the first file met in each
        // group becomes its reference, and every other file gets placeholder deltas.
        var items = new List<DupeItem>();
        if (preloaded != null)
        {
            // `GroupBy` keeps groups in the order each group id first appears, and keeps files
            // inside a group in input order, so the reference is the earliest-listed file.
            foreach (var group in preloaded.GroupBy(x => x.Group))
            {
                // Example: a group listed as A, B, C yields A as reference ("Reference" deltas)
                // and B, C as duplicates with "0 B" and "0s".
                bool first = true;
                foreach (var f in group)
                {
                    items.Add(new DupeItem
                    {
                        GroupId = f.Group,
                        Path = f.Path,
                        Name = Path.GetFileName(f.Path),
                        Folder = Path.GetDirectoryName(f.Path) ?? "",
                        Extension = Path.GetExtension(f.Path).ToLowerInvariant(),
                        Size = f.Length,
                        ModifiedUtc = DateTime.UtcNow,
                        IsReference = first,
                        SizeDelta = first ? "Reference" : "0 B",
                        TimeDelta = first ? "Reference" : "0s"
                    });
                    first = false;
                }
            }
        }
        // `this()` has already built every control, so the grid, summary and export buttons can be
        // refreshed straight away. The modification time above is set to the current time for
        // every row, so the Older Files rule compares equal times within preloaded groups.
        allItems = items;
        RefreshVisibleItems();
        statusLabel.Text = note ?? "Loaded pre-scanned duplicate groups.";
    }

    /// <summary>
    /// Builds the whole layout: a six-row root table with a header, a toolbar, a status line, the
    /// split folder/preview/results area, the mark toolbar and the footer. It also wires every
    /// event. The `Shown` handler starts source detection when no folders are loaded yet.
    /// </summary>
    internal DuplicateWindow()
    {
        Text = "PC Maintenance — Duplicate files";
        StartPosition = FormStartPosition.CenterParent;
        // Sizes are given at 96 DPI and scaled through `Palette.ScaleForDpi`; for example 1060
        // wide becomes 1590 at 144 DPI if the helper scales linearly.
        int dpi = SettingsWindow.DpiOf(this);
        ClientSize = new Size(Palette.ScaleForDpi(1060, dpi), Palette.ScaleForDpi(650, dpi));
        MinimumSize = new Size(Palette.ScaleForDpi(840, dpi), Palette.ScaleForDpi(520, dpi));
        Font = new Font("Segoe UI", 9.5f);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Dashboard.Canvas;
        ForeColor = Dashboard.Ink;

        // Row heights below are fixed except the results row, which takes all remaining height
        // (Percent 100) when the window is resized.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, Padding = new Padding(14, 10, 14, 10),
            ColumnCount = 1, RowCount = 6
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(58, dpi)));     // header
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(42, dpi)));     // toolbar
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(24, dpi)));     // scan status
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // results grid
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(38, dpi)));     // auto-select toolbar
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(44, dpi)));     // summary + delete
        Controls.Add(root);

        // Header
        var header = new Panel { Dock = DockStyle.Fill };
        header.Controls.Add(Dashboard.LabelFor("Duplicate files", 18, Dashboard.Ink, 0, 0));
        var subLabel = Dashboard.LabelFor("dupeGuru Pro Mode: 3-state folders, Hash/Fuzzy/Picture/Music matching, Local + Google Drive.", 9, Dashboard.Muted, 2, 32);
        subLabel.AutoSize = false; subLabel.Size = new Size(Palette.ScaleForDpi(900, dpi), Palette.ScaleForDpi(20, dpi)); subLabel.AutoEllipsis = true;
        header.Controls.Add(subLabel);
        root.Controls.Add(header, 0, 0);

        // Main Toolbar
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = false, BackColor = Dashboard.Canvas };
        modeBox.Width = Palette.ScaleForDpi(178, dpi);
        modeBox.Items.AddRange(new object[] { "Standard: Contents (Hash)", "Standard: Filename (Fuzzy)", "Standard: Folders", "Picture: Fuzzy (dHash)", "Music / Audio" });
        modeBox.SelectedIndex = 0;
        // Switching mode resets the slider: 100% for the hash mode (index 0), 85% for every other
        // mode; any manual slider setting is lost on a mode change.
        modeBox.SelectedIndexChanged += (s, e) => hardnessSlider.Value = modeBox.SelectedIndex == 0 ? 100 : 85;

        scanBtn = MakeBtn("Scan Now", true);
        cancelBtn = MakeBtn("Cancel scan", false);
        cancelBtn.Enabled = false;
        addFolderBtn = MakeBtn("Add Folder...", false);
        detectBtn = MakeBtn("Detect Drives + GDrive", false);

        var hardLabel = new Label { Text = "Hardness:", AutoSize = true, ForeColor = Dashboard.Muted, Padding = new Padding(4, 8, 2, 0) };
        // Keeps the percent label in step with the slider, including the changes made by the mode
        // handler above.
        hardnessSlider.ValueChanged += (s, e) => hardnessValLabel.Text = $"{hardnessSlider.Value}%";

        toolbar.Controls.Add(modeBox);
        toolbar.Controls.Add(hardLabel);
        toolbar.Controls.Add(hardnessSlider);
        toolbar.Controls.Add(hardnessValLabel);
        toolbar.Controls.Add(scanBtn);
        toolbar.Controls.Add(cancelBtn);
        toolbar.Controls.Add(addFolderBtn);
        toolbar.Controls.Add(detectBtn);
        root.Controls.Add(toolbar, 0, 1);

        statusLabel = new Label { Text = "Ready. Right-click any drive/folder below to set Normal, Reference (Protected), or Excluded.", Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Dashboard.Muted };
        root.Controls.Add(statusLabel, 0, 2);

        // Split: top panes (folder + comparison) / results grid below.
        var vertSplit = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        vertSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
        vertSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
        vertSplit.RowStyles.Add(new RowStyle(SizeType.Percent, 32));
        vertSplit.RowStyles.Add(new RowStyle(SizeType.Percent, 68));

        // Right-clicking a row opens the state menu built in `BuildFolderContextMenu`; the second
        // column shows the state enum name.
        string[] folderCols = { "Drive / Folder", "State (Right-Click)" };
        folderGrid = Dashboard.Grid(folderCols, 72, 28);
        folderGrid.Dock = DockStyle.Fill; folderGrid.MultiSelect = false;
        folderGrid.AccessibleName = "Scan drives and folders";
        BuildFolderContextMenu();
        vertSplit.Controls.Add(folderGrid, 0, 0);

        // Comparison panel showing thumbnails
        var comparisonPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = Dashboard.PanelColor, Padding = new Padding(4) };
        comparisonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        comparisonPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        comparisonPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
        comparisonPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        comparisonPanel.Controls.Add(selThumb, 0, 0);
        comparisonPanel.Controls.Add(refThumb, 1, 0);
        comparisonPanel.Controls.Add(selPreviewLabel, 0, 1);
        comparisonPanel.Controls.Add(refPreviewLabel, 1, 1);
        vertSplit.Controls.Add(comparisonPanel, 1, 0);

        string[] cols = { "Group", "Role", "File Name", "Folder", "Size", "Delta", "Modified", "Match" };
        resultsGrid = Dashboard.Grid(cols, 6, 10, 22, 28, 10, 9, 10, 5);
        // The grid itself must not be read-only or the checkbox column could not be edited; the
        // data columns are locked one by one just below.
        resultsGrid.Dock = DockStyle.Fill; resultsGrid.VirtualMode = true; resultsGrid.ReadOnly = false;
        resultsGrid.AccessibleName = "Duplicate results table";
        // Runs before the checkbox column is inserted, so only the eight data columns become
        // read-only.
        foreach (DataGridViewColumn c in resultsGrid.Columns) c.ReadOnly = true;
        // Inserting at 0 shifts every data column right by one, which is why the `CellValueNeeded`
        // switch uses 1–8 for Group through Match.
        resultsGrid.Columns.Insert(0, new DataGridViewCheckBoxColumn
        { HeaderText = "Select", AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = Palette.ScaleForDpi(54, dpi), ReadOnly = false, TrueValue = true, FalseValue = false });
        // In virtual mode the grid holds no values: `ResultsCellNeeded` supplies each cell from
        // `visibleItems` and `ResultsCellPushed` writes checkbox edits back to the item.
        resultsGrid.CellValueNeeded += ResultsCellNeeded;
        resultsGrid.CellValuePushed += ResultsCellPushed;
        resultsGrid.CellFormatting += ResultsCellFormatting;
        resultsGrid.SelectionChanged += (s, e) => UpdatePreviewPanel();
        resultsGrid.DoubleClick += (s, e) => OpenSelectedFile();
        // A checkbox edit normally stays uncommitted until the cell loses focus; committing on the
        // dirty event makes `CellValuePushed` fire on the click itself, so marks and the summary
        // update at once.
        resultsGrid.CurrentCellDirtyStateChanged += (s, e) =>
        { if (resultsGrid.IsCurrentCellDirty && resultsGrid.CurrentCell is DataGridViewCheckBoxCell) resultsGrid.CommitEdit(DataGridViewDataErrorContexts.Commit); };

        BuildResultsContextMenu();

        vertSplit.Controls.Add(resultsGrid, 0, 1);
        // The results grid sits in the bottom row, under both the folder grid and the preview
        // panel.
        vertSplit.SetColumnSpan(resultsGrid, 2);
        root.Controls.Add(vertSplit, 0, 3);

        var autoToolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 4, 0, 0) };
        markRuleBox.Width = Palette.ScaleForDpi(175, dpi);
        // Entry 0 is a prompt, not a rule; entries 1–5 match the rule numbers in `MarkByRule` and
        // the results context menu.
        markRuleBox.Items.AddRange(new object[] { "Auto-Mark Action...", "Mark All Duplicates", "Mark Older Files", "Mark Smaller Files", "Mark in Selected Folder", "Unmark All" });
        markRuleBox.SelectedIndex = 0;
        // Choosing an entry applies the rule at once; `ApplyMarkRule` then resets the box to the
        // prompt, so the same rule can be picked again.
        markRuleBox.SelectedIndexChanged += (s, e) => ApplyMarkRule();
        exportCsvBtn = MakeBtn("Export CSV", false);
        exportHtmlBtn = MakeBtn("Export HTML", false);
        // Exports stay disabled until `RefreshVisibleItems` sees at least one result.
        exportCsvBtn.Enabled = exportHtmlBtn.Enabled = false;

        autoToolbar.Controls.Add(showDupesOnly);
        autoToolbar.Controls.Add(showDeltas);
        autoToolbar.Controls.Add(canMixKind);
        autoToolbar.Controls.Add(markRuleBox);
        autoToolbar.Controls.Add(exportCsvBtn);
        autoToolbar.Controls.Add(exportHtmlBtn);
        root.Controls.Add(autoToolbar, 0, 4);

        var footer = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 0) };
        // Shows groups, duplicate count, reclaimable bytes and the current selection;
        // `UpdateSummary` rewrites it after every change to the results or marks.
        summaryLabel = new Label { Text = "0 groups · 0 duplicates · 0 B reclaimable · 0 selected", Dock = DockStyle.Left, Width = Palette.ScaleForDpi(440, dpi), TextAlign = ContentAlignment.MiddleLeft, ForeColor = Dashboard.Muted, AutoEllipsis = true };
        recycleBtn = MakeBtn("Delete Selected (Recycle / GDrive)...", true);
        recycleBtn.Dock = DockStyle.Right; recycleBtn.Enabled = false;
        moveBtn = MakeBtn("Move Selected...", false);
        moveBtn.Dock = DockStyle.Right; moveBtn.Enabled = false;
        hardlinkBtn = MakeBtn("Hardlink Selected", false);
        hardlinkBtn.Dock = DockStyle.Right; hardlinkBtn.Enabled = false;

        footer.Controls.Add(summaryLabel);
        footer.Controls.Add(hardlinkBtn);
        footer.Controls.Add(moveBtn);
        footer.Controls.Add(recycleBtn);
        root.Controls.Add(footer, 0, 5);

        // The scan, detect, delete, move and hardlink handlers are async lambdas awaited on the UI
        // thread, so their continuations touch controls safely; each checks `IsDisposed` after its
        // background work.
        scanBtn.Click += async (s, e) => await RunScanAsync();
        cancelBtn.Click += (s, e) => scanCts?.Cancel();
        addFolderBtn.Click += (s, e) => AddCustomFolder();
        detectBtn.Click += async (s, e) => await DetectSourcesAsync();
        showDupesOnly.CheckedChanged += (s, e) => RefreshVisibleItems();
        showDeltas.CheckedChanged += (s, e) => resultsGrid.Invalidate();
        recycleBtn.Click += async (s, e) => await DeleteSelectedAsync(false);
        moveBtn.Click += async (s, e) => await DeleteSelectedAsync(true);
        hardlinkBtn.Click += async (s, e) => await HardlinkSelectedAsync();
        exportCsvBtn.Click += (s, e) => ExportReport(false);
        exportHtmlBtn.Click += (s, e) => ExportReport(true);
        // While a delete, move or hardlink runs (`busy` with no scan token), closing is refused.
        // During a scan, closing goes ahead and the scan is asked to cancel.
        FormClosing += (s, e) => { if (busy && scanCts == null) e.Cancel = true; scanCts?.Cancel(); };

        // Detect sources once the window is shown
        Dashboard.FitToScreen(this);
        // Detects sources on first show only when no folders exist yet.
        Shown += async (s, e) =>
        {
            if (folders.Count == 0) await DetectSourcesAsync();
        };
    }

    /// <summary>
    /// Builds a flat toolbar button whose colors follow its enabled state and the current theme;
    /// `primary` selects the accent style.
    /// </summary>
    private static Button MakeBtn(string text, bool primary)
    {
        var b = new Button
        {
            Text = text, AutoSize = true, Height = Dashboard.Px(32),
            FlatStyle = FlatStyle.Flat, Padding = new Padding(7, 0, 7, 0)
        };
        // The primary flag is kept in `Tag` so `ApplyBtnColors` can restyle the button later
        // without extra state.
        b.Tag = primary;
        ApplyBtnColors(b);

        // Recolors whenever the button is enabled or disabled, such as when `UpdateSummary`
        // toggles the action buttons.
        b.EnabledChanged += (s, e) => ApplyBtnColors(b);

        // When disabled, the handler repaints the whole button after the default paint:
        // background, a one-pixel border and centered text in the muted palette, replacing the
        // default disabled look.
        b.Paint += (s, e) =>
        {
            if (!b.Enabled)
            {
                // Treats the theme as dark when the canvas red channel is below 100; the same test
                // is repeated in `ApplyBtnColors` so both pick matching colors.
                bool dark = Dashboard.Canvas.R < 100;
                Color bg = dark ? ColorTranslator.FromHtml("#152842") : ColorTranslator.FromHtml("#F1F5F9");
                Color textColor = dark ? ColorTranslator.FromHtml("#94A3B8") : ColorTranslator.FromHtml("#64748B");
                Color border = dark ? ColorTranslator.FromHtml("#334155") : ColorTranslator.FromHtml("#CBD5E1");

                using var bgBrush = new SolidBrush(bg);
                e.Graphics.FillRectangle(bgBrush, b.ClientRectangle);
                using var p = new Pen(border);
                e.Graphics.DrawRectangle(p, 0, 0, b.Width - 1, b.Height - 1);
                TextRenderer.DrawText(e.Graphics, b.Text, b.Font, b.ClientRectangle, textColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        };

        return b;
    }

    /// <summary>
    /// Sets back color, text color and border from three inputs: primary or not, enabled or not,
    /// and dark or light canvas.
    /// </summary>
    private static void ApplyBtnColors(Button b)
    {
        // Buttons whose `Tag` is not a `bool` are styled as secondary.
        bool primary = b.Tag is bool p && p;
        bool dark = Dashboard.Canvas.R < 100;
        if (primary)
        {
            b.BackColor = b.Enabled ? Dashboard.Accent : (dark ? ColorTranslator.FromHtml("#152842") : ColorTranslator.FromHtml("#F1F5F9"));
            b.ForeColor = b.Enabled ? Dashboard.Canvas : (dark ? ColorTranslator.FromHtml("#94A3B8") : ColorTranslator.FromHtml("#64748B"));
            b.FlatAppearance.BorderSize = b.Enabled ? 0 : 1;
            b.FlatAppearance.BorderColor = dark ? ColorTranslator.FromHtml("#334155") : ColorTranslator.FromHtml("#CBD5E1");
        }
        else
        {
            b.BackColor = b.Enabled ? (dark ? ColorTranslator.FromHtml("#1E3A5F") : ColorTranslator.FromHtml("#E2E8F0")) : (dark ? ColorTranslator.FromHtml("#152842") : ColorTranslator.FromHtml("#F1F5F9"));
            b.ForeColor = b.Enabled ? (dark ? ColorTranslator.FromHtml("#F8FAFC") : ColorTranslator.FromHtml("#0F172A")) : (dark ? ColorTranslator.FromHtml("#94A3B8") : ColorTranslator.FromHtml("#64748B"));
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = dark ? ColorTranslator.FromHtml("#334155") : ColorTranslator.FromHtml("#94A3B8");
        }
    }
    /// <summary>
    /// Context menu for the folder grid: three state setters plus removal, each acting on the
    /// single selected row.
    /// </summary>
    private void BuildFolderContextMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Set Normal (Can delete duplicates)", null, (s, e) => SetSelectedFolderState(FolderProtectionState.Normal));
        menu.Items.Add("Set Reference (Protected Master — never deleted)", null, (s, e) => SetSelectedFolderState(FolderProtectionState.Reference));
        menu.Items.Add("Set Excluded (Skip during scan)", null, (s, e) => SetSelectedFolderState(FolderProtectionState.Excluded));
        menu.Items.Add(new ToolStripSeparator());
        // Row index equals list index because `RefreshFolderGrid` adds rows in `folders` order;
        // the grid is rebuilt after removal to keep that true.
        menu.Items.Add("Remove from list", null, (s, e) =>
        {
            if (folderGrid.SelectedRows.Count == 0) return;
            int idx = folderGrid.SelectedRows[0].Index;
            if (idx >= 0 && idx < folders.Count) { folders.RemoveAt(idx); RefreshFolderGrid(); }
        });
        folderGrid.ContextMenuStrip = menu;
    }
    /// <summary>
    /// Changes the protection state of the selected source; it takes effect on the next scan, since
    /// the list is copied when a scan starts.
    /// </summary>
    private void SetSelectedFolderState(FolderProtectionState state)
    {
        if (folderGrid.SelectedRows.Count == 0) return;
        int idx = folderGrid.SelectedRows[0].Index;
        if (idx < 0 || idx >= folders.Count) return;
        folders[idx].State = state; RefreshFolderGrid();
    }
    /// <summary>
    /// Context menu for results: per-row actions, ignore-list handling, and the same five mark
    /// rules as the dropdown.
    /// </summary>
    private void BuildResultsContextMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Make Selected into Reference", null, (s, e) => MakeSelectedReference());
        menu.Items.Add("Open File", null, (s, e) => OpenSelectedFile());
        menu.Items.Add("Open Containing Folder", null, (s, e) => OpenSelectedContainingFolder());
        menu.Items.Add("Ignore Selected Pair (Add to Ignore List)", null, (s, e) => IgnoreSelectedPair());
        menu.Items.Add("Run Custom PowerShell/Shell Command...", null, (s, e) => RunCustomShellOnSelected());
        // Clears the engine's ignore list but leaves the current results as they are; earlier
        // ignored pairs can only reappear after a rescan.
        menu.Items.Add("Clear Ignore List", null, (s, e) => { DupeGuruEngine.ClearIgnoreList(); statusLabel.Text = "Ignore list cleared."; });
        menu.Items.Add(new ToolStripSeparator());
        // Rule numbers 1–5 match the dropdown indices, so both paths share `MarkByRule`.
        menu.Items.Add("Mark All Duplicates", null, (s, e) => MarkByRule(1));
        menu.Items.Add("Mark Older Files", null, (s, e) => MarkByRule(2));
        menu.Items.Add("Mark Smaller Files", null, (s, e) => MarkByRule(3));
        menu.Items.Add("Mark All in This Folder", null, (s, e) => MarkByRule(4));
        menu.Items.Add("Unmark All", null, (s, e) => MarkByRule(5));
        resultsGrid.ContextMenuStrip = menu;
    }

    /// <summary>
    /// Replaces the folder list with freshly detected sources, so any states or custom folders set
    /// earlier are discarded. It does nothing while another operation is busy.
    /// </summary>
    private async Task DetectSourcesAsync()
    {
        if (busy) return;
        statusLabel.Text = "Detecting local drives, Google Drive Desktop (DriveFS), and rclone remotes...";
        // Detection runs on a worker thread so the window stays responsive; the continuation
        // resumes on the UI thread.
        var found = await Task.Run(() => DupeGuruEngine.DetectAllSources());
        // The window may have closed while detection ran; touching disposed controls would throw.
        if (IsDisposed) return;
        folders.Clear(); folders.AddRange(found);
        RefreshFolderGrid();
        statusLabel.Text = $"Detected {folders.Count} source(s). Right-click any row to set Normal / Reference / Excluded.";
    }

    /// <summary>
    /// Adds a user-picked folder as Normal unless it is already listed.
    /// </summary>
    private void AddCustomFolder()
    {
        using var dlg = new FolderBrowserDialog { Description = "Add folder to Duplicate Finder", ShowNewFolderButton = false };
        // Duplicates are found by comparing paths case-insensitively after trimming trailing
        // backslashes, so `D:\Photos` and `d:\photos\` count as the same entry.
        if (dlg.ShowDialog(this) == DialogResult.OK && !folders.Any(f => string.Equals(f.Path.TrimEnd('\\'), dlg.SelectedPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
        { folders.Add(new ScanFolderEntry { Path = dlg.SelectedPath, Label = dlg.SelectedPath, State = FolderProtectionState.Normal }); RefreshFolderGrid(); }
    }

    /// <summary>
    /// Rebuilds the folder grid from `folders`; Reference rows are tinted blue and Excluded rows
    /// muted, while Normal rows keep the default color.
    /// </summary>
    private void RefreshFolderGrid()
    {
        folderGrid.Rows.Clear();
        foreach (var f in folders)
        {
            int r = folderGrid.Rows.Add(f.Label, f.State.ToString());
            if (f.State == FolderProtectionState.Reference) folderGrid.Rows[r].DefaultCellStyle.ForeColor = Color.DeepSkyBlue;
            else if (f.State == FolderProtectionState.Excluded) folderGrid.Rows[r].DefaultCellStyle.ForeColor = Dashboard.Muted;
        }
    }

    /// <summary>
    /// Runs one scan. It refuses to start while busy and detects sources first if none exist. It
    /// locks the toolbar, clears old results and runs `DupeGuruEngine.Scan` on a worker thread with
    /// a cancellation token. It then shows the returned items, or an error, and always unlocks the
    /// toolbar in `finally`.
    /// </summary>
    private async Task RunScanAsync()
    {
        if (busy) return;
        // This runs before `busy` is set, because `DetectSourcesAsync` returns at once when busy.
        if (folders.Count == 0) await DetectSourcesAsync();

        busy = true;
        scanBtn.Enabled = addFolderBtn.Enabled = detectBtn.Enabled = false;
        cancelBtn.Enabled = true;
        // Old results are cleared before the scan so the grid empties right away; a scan that
        // fails or throws leaves the list empty.
        allItems.Clear();
        RefreshVisibleItems();
        scanCts = new CancellationTokenSource();

        // dupeGuru scan-type mapping: index 0 Contents(hash), 1 Filename(fuzzy), 2 Folders, 3 Picture, 4 Music
        var mode = (DupeScanMode)Math.Max(0, modeBox.SelectedIndex);
        // Slider and checkbox values are read on the UI thread before the worker starts, because
        // worker threads must not touch controls.
        int hardness = hardnessSlider.Value;
        bool mixKind = canMixKind.Checked;
        // `Progress<T>` created on the UI thread posts each report back to that thread, so the
        // engine can report from the worker without invoking.
        var progress = new Progress<string>(msg => { if (!IsDisposed) statusLabel.Text = msg; });
        try
        {
            // `folders.ToList()` hands the engine a snapshot list, so folders added or removed
            // during the scan do not change its input.
            DupeScanResult result = await Task.Run(() =>
                DupeGuruEngine.Scan(folders.ToList(), mode, hardness, mixKind,
                    progress, scanCts.Token));
            // If the window closed during the scan, the result is dropped.
            if (IsDisposed) return;
            // A cancelled scan still returns partial items, and they are shown; the status text
            // marks them as partial.
            allItems = result.Items;
            RefreshVisibleItems();
            statusLabel.Text =
                $"{(result.Cancelled ? "Scan cancelled (partial): " : "Scan complete: ")}" +
                $"{result.FilesScanned:N0} items scanned · {result.Summary} · {result.SkippedCount:N0} skipped.";
            // History is recorded only after a scan completes or is cancelled; the catch below
            // records nothing.
            History.RecordCurrentUser("Duplicate Finder (dupeGuru Pro)", "OK", result.Summary);
        }
        catch (Exception ex)
        {
            if (!IsDisposed) statusLabel.Text = "Scan error: " + ex.Message;
        }
        finally
        {
            // Disposing the token source and clearing the field keeps the Cancel button and
            // `FormClosing` from touching a disposed source, since both use `?.`.
            scanCts?.Dispose(); scanCts = null; busy = false;
            if (!IsDisposed)
            {
                scanBtn.Enabled = addFolderBtn.Enabled = detectBtn.Enabled = true;
                cancelBtn.Enabled = false;
                UpdateSummary();
            }
        }
    }

    /// <summary>
    /// Rebuilds the filtered view and resizes the virtual grid to match; call this after any change
    /// to `allItems` so row indexes stay in step.
    /// </summary>
    private void RefreshVisibleItems()
    {
        // Dupes Only hides every reference row; the references stay in `allItems`, so marks,
        // summary and exports still see them.
        visibleItems = showDupesOnly.Checked
            ? allItems.Where(x => !x.IsReference).ToList()
            : allItems.ToList();
        // Setting `RowCount` is all the virtual grid needs; cell values are fetched on demand
        // through `ResultsCellNeeded`.
        resultsGrid.RowCount = visibleItems.Count;
        resultsGrid.Invalidate();
        // Exports depend on `allItems`, not on the filtered view, so they stay enabled even when
        // Dupes Only hides every row.
        exportCsvBtn.Enabled = exportHtmlBtn.Enabled = allItems.Count > 0;
        UpdateSummary();
    }

    /// <summary>
    /// Supplies one cell of the virtual grid from `visibleItems`; column 0 is the inserted
    /// checkbox, and 1–8 are the data columns in header order.
    /// </summary>
    private void ResultsCellNeeded(object? sender, DataGridViewCellValueEventArgs e)
    {
        // The grid can ask for rows during a refresh that are past the new list end; those
        // requests are ignored.
        if (e.RowIndex < 0 || e.RowIndex >= visibleItems.Count) return;
        var item = visibleItems[e.RowIndex];
        switch (e.ColumnIndex)
        {
            case 0: e.Value = item.Checked; break;
            case 1: e.Value = item.GroupId; break;
            // Locked references are labeled separately from ordinary references.
            case 2: e.Value = item.IsReference ? (item.IsLockedReference ? "★ Ref (Locked)" : "★ Reference") : "Duplicate"; break;
            case 3: e.Value = item.Name; break;
            case 4: e.Value = item.Folder; break;
            case 5: e.Value = Readings.FormatBytes(item.Size); break;
            // With deltas on, the engine's size delta text is shown; with deltas off, only
            // reference rows get a label here.
            case 6: e.Value = showDeltas.Checked ? item.SizeDelta : (item.IsReference ? "Reference" : ""); break;
            // Duplicates with deltas on show the time delta; references, and every row with deltas
            // off, show the local modification time in general short format.
            case 7: e.Value = (showDeltas.Checked && !item.IsReference) ? item.TimeDelta : item.ModifiedUtc.ToLocalTime().ToString("g"); break;
            case 8: e.Value = item.MatchPercent + "%"; break;
        }
    }

    /// <summary>
    /// Writes a checkbox edit back to the item; edits to other columns, and any edit while an
    /// action is busy, are ignored.
    /// </summary>
    private void ResultsCellPushed(object? sender, DataGridViewCellValueEventArgs e)
    {
        if (e.ColumnIndex != 0 || e.RowIndex < 0 || e.RowIndex >= visibleItems.Count || busy) return;
        var item = visibleItems[e.RowIndex];
        // References can never be marked; the click is undone on the item, and the next repaint
        // shows the box unchecked.
        if (item.IsReference || item.IsLockedReference) { item.Checked = false; return; }
        // Only a boxed `true` marks the item; a null or false value unmarks it.
        item.Checked = Equals(e.Value, true);
        UpdateSummary();
    }

    /// <summary>
    /// Reference rows are drawn bold, in blue when locked and in the accent color otherwise;
    /// duplicates keep the grid default style.
    /// </summary>
    private void ResultsCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= visibleItems.Count) return;
        var item = visibleItems[e.RowIndex];
        if (item.IsReference)
        {
            e.CellStyle.ForeColor = item.IsLockedReference ? Color.DeepSkyBlue : Dashboard.Accent;
            e.CellStyle.Font = boldFont ??= new Font(resultsGrid.Font, FontStyle.Bold);
        }
    }

    /// <summary>
    /// Promotes the selected row to reference through `DupeGuruEngine.SwapReference`, which is
    /// given the whole `allItems` list, and then redraws.
    /// </summary>
    private void MakeSelectedReference()
    {
        if (resultsGrid.SelectedRows.Count == 0) return;
        int idx = resultsGrid.SelectedRows[0].Index;
        if (idx < 0 || idx >= visibleItems.Count) return;
        DupeGuruEngine.SwapReference(allItems, visibleItems[idx]);
        RefreshVisibleItems();
    }

    /// <summary>
    /// Runs the chosen dropdown rule and then resets the dropdown to its prompt.
    /// </summary>
    private void ApplyMarkRule()
    {
        int ruleIdx = markRuleBox.SelectedIndex;
        // The reset below raises `SelectedIndexChanged` again with index 0, and this guard turns
        // that second call into a no-op.
        if (ruleIdx <= 0) return;
        MarkByRule(ruleIdx);
        markRuleBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Sets `Checked` on every non-reference item in `allItems` by rule: 1 all, 2 older than the
    /// group reference, 3 smaller than the reference, 4 in the selected row's folder, 5 none.
    /// Hidden rows are marked too.
    /// </summary>
    private void MarkByRule(int rule)
    {
        string? selectedFolder = null;
        // Rule 4 takes its folder from the first selected grid row; with nothing selected, it
        // unmarks everything instead.
        if (rule == 4 && resultsGrid.SelectedRows.Count > 0)
        {
            int idx = resultsGrid.SelectedRows[0].Index;
            if (idx >= 0 && idx < visibleItems.Count) selectedFolder = visibleItems[idx].Folder;
        }

        foreach (var group in allItems.GroupBy(x => x.GroupId))
        {
            // Rules 2 and 3 compare against this reference; a group without one gets nothing
            // marked under those rules.
            var reference = group.FirstOrDefault(x => x.IsReference);
            foreach (var item in group)
            {
                // References are always unmarked, whatever the rule, and are never compared
                // against themselves.
                if (item.IsReference || item.IsLockedReference) { item.Checked = false; continue; }
                switch (rule)
                {
                    case 1: item.Checked = true; break;
                    // Example: reference modified 10:00, duplicate 09:00 → marked; a duplicate at
                    // 11:00 stays unmarked, and equal times also stay unmarked.
                    case 2: item.Checked = reference != null && item.ModifiedUtc < reference.ModifiedUtc; break;
                    case 3: item.Checked = reference != null && item.Size < reference.Size; break;
                    // Folder names are matched case-insensitively and exactly, so subfolders of
                    // the selected folder are not included.
                    case 4: item.Checked = !string.IsNullOrEmpty(selectedFolder) && string.Equals(item.Folder, selectedFolder, StringComparison.OrdinalIgnoreCase); break;
                    case 5: item.Checked = false; break;
                }
            }
        }
        resultsGrid.Invalidate();
        UpdateSummary();
    }

    /// <summary>
    /// Recomputes the footer text from `allItems` and enables the action buttons only when
    /// something is marked and nothing is busy.
    /// </summary>
    private void UpdateSummary()
    {
        // Reclaimable space is the total size of all non-reference rows, whether marked or not;
        // for example a reference plus two 4 MB copies gives 8 MB.
        var dups = allItems.Where(x => !x.IsReference).ToList();
        var groupCount = allItems.Select(x => x.GroupId).Distinct().Count();
        var reclaimableBytes = dups.Sum(x => x.Size);
        var selectedItems = allItems.Where(x => x.Checked).ToList();
        var selectedBytes = selectedItems.Sum(x => x.Size);
        summaryLabel.Text = $"{groupCount:N0} groups · {dups.Count:N0} dupes · " +
            $"{Readings.FormatBytes(reclaimableBytes)} reclaimable · {selectedItems.Count:N0} selected ({Readings.FormatBytes(selectedBytes)})";
        // Called after every result or mark change, so this line is the usual place where the
        // action buttons get enabled.
        recycleBtn.Enabled = moveBtn.Enabled = hardlinkBtn.Enabled = !busy && selectedItems.Count > 0;
    }

    /// <summary>
    /// Shows the selected row and its group's reference side by side, as text plus an image
    /// thumbnail when possible.
    /// </summary>
    private void UpdatePreviewPanel()
    {
        if (resultsGrid.SelectedRows.Count == 0) return;
        int idx = resultsGrid.SelectedRows[0].Index;
        if (idx < 0 || idx >= visibleItems.Count) return;
        var sel = visibleItems[idx];
        // The reference is looked up in `allItems` because Dupes Only may hide it from the grid;
        // if the group has none, or the row is itself the reference, both sides show the same
        // item.
        var refItem = allItems.Where(x => x.GroupId == sel.GroupId && x.IsReference).FirstOrDefault() ?? sel;
        selPreviewLabel.Text = $"SELECTED: {sel.Name}\n{Readings.FormatBytes(sel.Size)} | {sel.ExtraInfo ?? ""}\n{sel.Path}";
        refPreviewLabel.Text = $"REFERENCE: {refItem.Name}\n{Readings.FormatBytes(refItem.Size)} | {refItem.ExtraInfo ?? ""}\n{refItem.Path}";
        LoadThumb(selThumb, sel);
        LoadThumb(refThumb, refItem);
    }

    /// <summary>
    /// Replaces the picture box image with a thumbnail of the item, or leaves it empty for folders,
    /// cloud-only items, missing files, non-image extensions or unreadable images.
    /// </summary>
    private static void LoadThumb(PictureBox box, DupeItem? item)
    {
        // The previous bitmap is disposed first so repeated selection changes do not keep GDI
        // handles alive.
        if (box.Image != null) { box.Image.Dispose(); box.Image = null; }
        if (item == null || item.IsCloudRclone || item.IsFolder || !File.Exists(item.Path)) return;
        string ext = item.Extension;
        if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp" || ext == ".gif")
        {
            try
            {
                // Shared read/write access allows opening files that another process has open for
                // writing.
                using var fs = new FileStream(item.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var img = Image.FromStream(fs);
                // `Image.FromStream` needs its stream to stay open for the image's lifetime;
                // copying into a new `Bitmap` lets the stream and the source image be disposed
                // here.
                box.Image = new Bitmap(img);
            }
            catch { }
        }
    }

    /// <summary>
    /// Opens the selected local file with its associated application; cloud-only or missing files
    /// are ignored and launch errors are swallowed.
    /// </summary>
    private void OpenSelectedFile()
    {
        if (resultsGrid.SelectedRows.Count == 0) return;
        int idx = resultsGrid.SelectedRows[0].Index;
        if (idx < 0 || idx >= visibleItems.Count) return;
        var item = visibleItems[idx];
        // Shell execute is needed to launch a document by its file association instead of as an
        // executable.
        if (!item.IsCloudRclone && File.Exists(item.Path))
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(item.Path) { UseShellExecute = true }); } catch { }
        }
    }

    private void OpenSelectedContainingFolder()
    {
        if (resultsGrid.SelectedRows.Count == 0) return;
        int idx = resultsGrid.SelectedRows[0].Index;
        if (idx < 0 || idx >= visibleItems.Count) return;
        var item = visibleItems[idx];
        if (!item.IsCloudRclone && File.Exists(item.Path))
        {
            // `explorer.exe /select,"path"` opens the folder with the file highlighted; the path
            // is quoted so spaces survive.
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + item.Path + "\""); } catch { }
        }
    }

    /// <summary>
    /// Handles both Delete and Move for the marked duplicates. After a confirm or folder pick, each
    /// target runs on a worker thread. All targets are then dropped from the results, and the
    /// outcome is recorded in history.
    /// </summary>
    private async Task DeleteSelectedAsync(bool moveToFolder)
    {
        // Targets come from `allItems`, so rows hidden by Dupes Only are included; references are
        // excluded again here even if marked.
        var targets = allItems.Where(x => x.Checked && !x.IsReference && !x.IsLockedReference).ToList();
        if (targets.Count == 0 || busy) return;

        string? destFolder = null;
        // Move asks for a destination folder and no confirmation; Delete asks for confirmation and
        // no folder.
        if (moveToFolder)
        {
            using var dlg = new FolderBrowserDialog { Description = "Choose destination folder for selected duplicates" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            destFolder = dlg.SelectedPath;
        }
        else
        {
            var conf = MessageBox.Show(this, $"Safely delete {targets.Count:N0} selected duplicate(s) ({Readings.FormatBytes(targets.Sum(x => x.Size))})?\n\nLocal files -> Windows Recycle Bin\nGoogle Drive files -> Google Drive Trash", "Confirm Safe Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (conf != DialogResult.Yes) return;
        }

        // The action buttons are disabled directly here; the final re-enable comes from
        // `UpdateSummary`, which checks `busy`.
        busy = true;
        recycleBtn.Enabled = moveBtn.Enabled = scanBtn.Enabled = false;
        statusLabel.Text = moveToFolder ? "Moving selected files..." : "Moving selected duplicates to Recycle Bin / Google Drive Trash...";

        // The counters are only written by the single worker loop and read after the `await`, so
        // they need no locking.
        int ok = 0, fail = 0; long freed = 0;
        await Task.Run(() =>
        {
            foreach (var item in targets)
            {
                try
                {
                    // Only existing local files are moved; any other item goes to the engine's
                    // safe delete, whatever the mode.
                    if (moveToFolder && !item.IsCloudRclone && File.Exists(item.Path))
                    {
                        var dest = Path.Combine(destFolder!, item.Name);
                        // Name clashes get a counter before the extension: if `report.pdf` exists,
                        // the file becomes `report (2).pdf`, then `report (3).pdf`, and so on.
                        int n = 2;
                        while (File.Exists(dest)) dest = Path.Combine(destFolder!, Path.GetFileNameWithoutExtension(item.Name) + $" ({n++})" + item.Extension);
                        // `File.Move` to another volume copies and then deletes the source; an
                        // exception counts as a failure and the loop goes on.
                        File.Move(item.Path, dest);
                        ok++; freed += item.Size;
                    }
                    else if (DupeGuruEngine.DeleteItemSafely(item, permanent: false))
                    { ok++; freed += item.Size; }
                    else fail++;
                }
                catch { fail++; }
            }
        });
        if (IsDisposed) return;
        // Every target is removed from the results, including those that failed.
        allItems.RemoveAll(x => targets.Contains(x));
        RefreshVisibleItems();
        // `busy` is cleared only after the refresh above.
        busy = false; scanBtn.Enabled = true;
        var msg = $"{(moveToFolder ? "Move complete" : "Safe Delete complete")}: {ok:N0} items processed ({Readings.FormatBytes(freed)} freed), {fail} failed.";
        statusLabel.Text = msg;
        // Logged as FAILED if even one item failed.
        History.RecordCurrentUser("Duplicate Safe Delete", fail == 0 ? "OK" : "FAILED", msg);
    }

    /// <summary>
    /// Adds the selected duplicate and its group reference to the engine's persistent ignore list,
    /// and drops that duplicate from the results.
    /// </summary>
    private void IgnoreSelectedPair()
    {
        if (resultsGrid.SelectedRows.Count == 0) return;
        int idx = resultsGrid.SelectedRows[0].Index;
        if (idx < 0 || idx >= visibleItems.Count) return;
        var sel = visibleItems[idx];
        var refItem = allItems.FirstOrDefault(x => x.GroupId == sel.GroupId && x.IsReference);
        // A pair needs both a reference and a different duplicate, so reference rows and groups
        // without a reference are rejected with a hint.
        if (refItem == null || sel == refItem) { statusLabel.Text = "Select a duplicate row (not Reference) to ignore the pair."; return; }

        DupeGuruEngine.AddIgnoredPair(refItem.Path, sel.Path);
        allItems.Remove(sel);
        // A group left with fewer than two rows no longer holds duplicates and is removed; for
        // example a pair of two loses its remaining reference as well.
        if (allItems.Count(x => x.GroupId == sel.GroupId) < 2)
            allItems.RemoveAll(x => x.GroupId == sel.GroupId);
        RefreshVisibleItems();
        statusLabel.Text = "Added pair to persistent Ignore List.";
    }

    /// <summary>
    /// Runs a user-typed PowerShell command with `{file}` and `{ref}` replaced by the selected and
    /// reference paths, and shows its output on one status line.
    /// </summary>
    private void RunCustomShellOnSelected()
    {
        if (resultsGrid.SelectedRows.Count == 0) return;
        int idx = resultsGrid.SelectedRows[0].Index;
        if (idx < 0 || idx >= visibleItems.Count) return;
        var sel = visibleItems[idx];
        // Falls back to the selected item when the group has no reference, so `{ref}` then names
        // the selected file too.
        var refItem = allItems.FirstOrDefault(x => x.GroupId == sel.GroupId && x.IsReference) ?? sel;

        var cmd = PromptCustomCommand(sel.Path, refItem.Path);
        if (string.IsNullOrWhiteSpace(cmd)) return;
        // A single regex pass substitutes both placeholders at once, so placeholder text inside an
        // inserted path is never expanded again.
        var resolved = Regex.Replace(cmd, @"\{file\}|\{ref\}", m => QuotePowerShellLiteral(m.Value == "{file}" ? sel.Path : refItem.Path));
        // The command goes through `-Command` inside double quotes, so embedded double quotes are
        // backslash-escaped; the paths themselves are already single-quoted literals.
        var output = OptimizationEngine.RunCommand("powershell.exe", "-NoProfile -Command \"" + resolved.Replace("\"", "\\\"") + "\"", 15000);
        statusLabel.Text = string.IsNullOrWhiteSpace(output) ? "Custom command executed." : output.Replace("\r", " ").Replace("\n", " ");
    }

    /// <summary>
    /// Wraps a value in a PowerShell single-quoted string, where nothing is interpolated; for
    /// example `O'Brien` becomes `'O''Brien'`.
    /// </summary>
    private static string QuotePowerShellLiteral(string value)
    {
        var sb = new StringBuilder("'");
        foreach (char ch in value ?? "")
        {
            sb.Append(ch);
            // PowerShell accepts the ASCII apostrophe and the typographic single quotes as quote
            // characters, so each one is doubled to stay literal.
            if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B') sb.Append(ch);
        }
        return sb.Append('\'').ToString();
    }

    /// <summary>
    /// Builds a small modal dialog with one text box; returns the text on Run, or null on Cancel or
    /// close.
    /// </summary>
    private string? PromptCustomCommand(string filePath, string refPath)
    {
        using var dlg = new Form { Text = "Run Custom PowerShell Command", ClientSize = new Size(560, 160), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Dashboard.Canvas, ForeColor = Dashboard.Ink };
        var info = new Label { Text = "Use {file} and {ref} placeholders:", Dock = DockStyle.Top, Height = 26, Padding = new Padding(10, 6, 10, 0) };
        var tb = new TextBox { Text = "Get-Item {file} | Select-Object FullName,Length", Dock = DockStyle.Top, Margin = new Padding(10), AccessibleName = "Custom command" };
        var ok = new Button { Text = "Run", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var p = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10) };
        p.Controls.Add(cancel); p.Controls.Add(ok);
        // Docked controls are laid out in reverse order of adding, so adding the text box before
        // the label puts the label on top.
        dlg.Controls.Add(tb); dlg.Controls.Add(info); dlg.Controls.Add(p);
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        // Enter and Escape trigger Run and Cancel through `AcceptButton` and `CancelButton`.
        return dlg.ShowDialog(this) == DialogResult.OK ? tb.Text : null;
    }

    /// <summary>
    /// Asks the engine to replace each marked duplicate with a hardlink to its group reference on a
    /// worker thread, then removes all targets from the results and records the outcome.
    /// </summary>
    private async Task HardlinkSelectedAsync()
    {
        // Selection is built the same way as for delete and move, so hidden rows count and
        // references are excluded.
        var targets = allItems.Where(x => x.Checked && !x.IsReference && !x.IsLockedReference).ToList();
        if (targets.Count == 0 || busy) return;
        if (MessageBox.Show(this, $"Replace {targets.Count:N0} selected local duplicate(s) with NTFS hardlinks pointing to their Reference files?\n(Saves {Readings.FormatBytes(targets.Sum(x => x.Size))} on disk while keeping file paths intact.)",
            "Confirm NTFS Hardlink", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        busy = true;
        recycleBtn.Enabled = moveBtn.Enabled = hardlinkBtn.Enabled = scanBtn.Enabled = false;
        statusLabel.Text = "Creating NTFS hardlinks...";
        int ok = 0, fail = 0; long saved = 0; string lastErr = "";
        // The reference is looked up per target here on the UI thread, before the worker starts,
        // so menu actions that change `allItems` meanwhile do not reach the worker. It may be null
        // if the group has none; it is passed to the engine as is.
        var links = targets.Select(item => (item, refItem: allItems.FirstOrDefault(x => x.GroupId == item.GroupId && x.IsReference))).ToList();
        await Task.Run(() =>
        {
            foreach (var (item, refItem) in links)
            {
                // Only the last error message is kept; it is appended to the final status text.
                if (DupeGuruEngine.ReplaceWithHardlink(item, refItem, out var err))
                { ok++; saved += item.Size; }
                else { fail++; lastErr = err; }
            }
        });
        if (IsDisposed) return;
        // Like delete, every target leaves the results whether linking succeeded or not.
        allItems.RemoveAll(x => targets.Contains(x));
        RefreshVisibleItems();
        busy = false; scanBtn.Enabled = true;
        // For example: "Hardlink complete: 3 linked (12 MB saved), 1 failed (reason)."
        var msg = $"Hardlink complete: {ok:N0} linked ({Readings.FormatBytes(saved)} saved), {fail} failed{(string.IsNullOrEmpty(lastErr) ? "" : $" ({lastErr})")}.";
        statusLabel.Text = msg;
        History.RecordCurrentUser("Duplicate Hardlink", fail == 0 ? "OK" : "FAILED", msg);
    }

    /// <summary>
    /// Writes every row of `allItems`, including rows hidden by Dupes Only, to a timestamped HTML
    /// or CSV file chosen by the user.
    /// </summary>
    private void ExportReport(bool html)
    {
        using var dlg = new SaveFileDialog
        { Filter = html ? "HTML Report (*.html)|*.html" : "CSV Report (*.csv)|*.csv", FileName = "DuplicateReport-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + (html ? ".html" : ".csv") };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var sb = new StringBuilder();
        if (html)
        {
            sb.AppendLine("<html><head><meta charset='utf-8'><title>EVRIVIK AI Maintenance Duplicate Report</title></head><body>");
            sb.AppendLine("<h2>EVRIVIK AI Maintenance — Duplicate Report</h2><table border='1' cellspacing='0' cellpadding='4'>");
            sb.AppendLine("<tr><th>Group</th><th>Role</th><th>Path</th><th>Size</th><th>Delta</th><th>Match</th></tr>");
            // Paths are HTML-encoded; the other fields are numbers or engine-formatted text
            // written without encoding.
            foreach (var row in allItems) sb.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}%</td></tr>\n", row.GroupId, (row.IsReference ? "Reference" : "Duplicate"), System.Net.WebUtility.HtmlEncode(row.Path), Readings.FormatBytes(row.Size), row.SizeDelta, row.MatchPercent);
            sb.AppendLine("</table></body></html>");
        }
        else
        {
            sb.AppendLine("Group,Role,Path,SizeBytes,Delta,MatchPercent");
            // The path and delta are quoted, with embedded quotes doubled per CSV rules; size is
            // raw bytes here, while the HTML report shows formatted sizes.
            foreach (var row in allItems) sb.AppendFormat("{0},{1},\"{2}\",{3},\"{4}\",{5}\n", row.GroupId, (row.IsReference ? "Reference" : "Duplicate"), row.Path.Replace("\"", "\"\""), row.Size, row.SizeDelta, row.MatchPercent);
        }
        // Writes UTF-8 with a byte-order mark; a failed write, such as a folder without write
        // permission, goes to the status line.
        try
        {
            File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
            statusLabel.Text = "Report exported to " + dlg.FileName;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { statusLabel.Text = ex.Message; }
    }
}
