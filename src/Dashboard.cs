/*
 * Builds the main maintenance window and keeps its live readings current. The constructor lays out
 * a header of tool buttons, a row of booster modes, four metric cards, two history charts, a
 * status strip and the drive and temp-file grids. After the form is shown, a two-second timer
 * drives RefreshAsync, which samples counters off the UI thread, writes the results into labels,
 * charts and grids, and may start the watchdog. Theme colours live in static fields that child
 * windows also read; theme and language changes repaint existing controls by swapping old colour
 * values for new ones and by reapplying stored text keys. Every tool window opens modally through
 * ShowWindow, which localizes it and lets Escape close it.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PcMaintenance
{
/// <summary>
/// Owns the timer, the disk counters, the tray icon and the settings object for the lifetime of the
/// form; closing it disposes the timer, the icon and, once no sample is in flight, the counters.
/// </summary>
internal sealed class Dashboard : Form
{
    /// <summary>
    /// Static theme colours shared with the helper builders and child windows; SetTheme overwrites
    /// them, and Recolor relies on their previous values to find which controls to repaint.
    /// </summary>
    internal static Color Canvas = Color.FromArgb(11, 26, 58);
    internal static Color PanelColor = Color.FromArgb(20, 40, 80);
    internal static Color Ink = Color.FromArgb(246, 244, 236);
    internal static Color Muted = Color.FromArgb(176, 186, 204);
    internal static Color Accent = Color.FromArgb(212, 175, 55);
    /// <summary>
    /// Copied from settings.Language each time ShowWindow opens a child, so it holds the language
    /// of the most recently opened dialog.
    /// </summary>
    internal static string CurrentLanguage = "English";
    private readonly Label latency;
    private readonly Label queue;
    private readonly Label memory;
    private readonly Label diskStatus;
    private readonly Label sampleTime;
    private readonly Label previewStatus;
    private readonly Label systemLine;
    private readonly Label cpuUsage;
    private readonly CpuMeter cpuMeter = new CpuMeter();
    private readonly HistoryGraph cpuGraph;
    private readonly HistoryGraph ramGraph;
    private readonly DataGridView drives;
    private readonly DataGridView files;
    private readonly Button scan = new Button();
    /// <summary>
    /// Two-second tick; RefreshAsync skips a tick while an earlier sample is still running, so a
    /// slow sample never overlaps the next one.
    /// </summary>
    private readonly Timer timer = new Timer { Interval = 2000 };
    private readonly DiskCounters counters = new DiskCounters();
    /// <summary>
    /// True while RefreshAsync awaits its background sample; it guards against re-entry and decides
    /// whether closing may dispose the counters immediately.
    /// </summary>
    private bool sampling;
    /// <summary>
    /// Counts refreshes so the drive grid is rebuilt only on every tenth one.
    /// </summary>
    private int refreshCount;
    /// <summary>
    /// Maps each localizable control to its text key and its original English text, which
    /// ApplyLanguage restores when switching back to English.
    /// </summary>
    private readonly Dictionary<Control, KeyValuePair<string, string>> bindings = new Dictionary<Control, KeyValuePair<string, string>>();
    private AppSettings settings;
    private string settingsPath;
    private Button languageButton;
    private Button themeButton;
    private Button masterOptimizeButton;
    private NotifyIcon trayIcon;
    /// <summary>
    /// Gates the tray icon, hide-on-close and the watchdog; while false, none of them run.
    /// </summary>
    internal bool EnableTrayOnClose = false;
    /// <summary>
    /// Set only by the tray Exit item, so the next close really exits instead of hiding.
    /// </summary>
    private bool allowExit = false;
    /// <summary>
    /// Blocks a second watchdog run while a RAM or disk clean-up is still awaiting its result.
    /// </summary>
    private bool autoHealing = false;
    /// <summary>
    /// Starting at MinValue makes both cooldowns already elapsed, so the first qualifying reading
    /// can act at once.
    /// </summary>
    private DateTime lastAutoRamHealUtc = DateTime.MinValue;
    private DateTime lastAutoDiskHealUtc = DateTime.MinValue;

    internal Dashboard()
    {
        Text = "EVRIVIK AI Maintenance — PC Optimizer";
        // Settings are loaded before anything is built, because SetTheme must fill the static
        // colours that the controls created below copy at construction.
        settingsPath = SettingsStore.DefaultPath();
        settings = SettingsStore.Load(settingsPath);
        SetTheme(settings.Theme);
        // Sizes come from design values scaled to the DPI read now; later DPI changes are handled
        // by AutoScaleMode and the resize handlers.
        int startupDpi = SettingsWindow.DpiOf(this);
        MinimumSize = new Size(Palette.ScaleForDpi(840, startupDpi), Palette.ScaleForDpi(610, startupDpi));
        ClientSize = new Size(Palette.ScaleForDpi(1060, startupDpi), Palette.ScaleForDpi(820, startupDpi));
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Canvas;
        ForeColor = Ink;
        TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill,
            Padding = new Padding(24, 16, 24, 16), RowCount = 7, ColumnCount = 1 };
        // Seven rows: header, booster modes, metric cards and charts at fixed heights, then the
        // status strip, then the drive grid and cleanup preview sharing the remainder 44:56.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(188, startupDpi)));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(49, startupDpi)));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(101, startupDpi)));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(112, startupDpi)));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(38, startupDpi)));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 44));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 56));
        Controls.Add(root);
        AutoScroll = true;
        // Every dashboard element reaches this floor, so scrolling replaces dense overlap at
        // large DPI/browser zoom instead of shrinking the controls.
        AutoScrollMinSize = new Size(0, Palette.ScaleForDpi(820, startupDpi));

        Panel heading = new Panel { Dock = DockStyle.Fill };
        // Wrap the available width so command buttons never collide in contrast/high-zoom modes.
        FlowLayoutPanel commands = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Palette.ScaleForDpi(104, startupDpi),
            WrapContents = true, AutoScroll = true, BackColor = Canvas,
            Padding = new Padding(0, 0, 0, 0) };
        heading.Controls.Add(commands);
        Label title = LabelFor("EVRIVIK AI Maintenance — PC Optimizer", 22, Ink, 0, 0);
        Bind(title, "app.title"); heading.Controls.Add(title);

        masterOptimizeButton = new Button { Text = "⚡ 1-CLICK MASTER OPTIMIZE (FIX ALL)", FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Canvas, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Size = new Size(Palette.ScaleForDpi(310, startupDpi), Palette.ScaleForDpi(38, startupDpi)), Anchor = AnchorStyles.Top | AnchorStyles.Right, AccessibleName = "1-Click Master Optimize Fix All" };
        masterOptimizeButton.FlatAppearance.BorderSize = 0;
        // The header has no width yet at this point, so the Px(420) floor normally decides the
        // first position; the Resize handler below moves the button once real widths are known.
        masterOptimizeButton.Location = new Point(Math.Max(Px(420), heading.ClientSize.Width - masterOptimizeButton.Width), Px(2));
        // Each tool window is created per click and disposed after its modal dialog closes.
        masterOptimizeButton.Click += (sender, e) => { using (MasterOptimizeWindow child = new MasterOptimizeWindow()) { ShowWindow(child); } };
        heading.Controls.Add(masterOptimizeButton);

        systemLine = LabelFor("Reading Windows and processor details...", 9, Muted, 2, 48);
        systemLine.AutoSize = false; systemLine.Width = Px(680); // keep controls floor-anchored when DPI resize shrinks the header client area
        // Keeps the button right-aligned with a Px(360) floor and lets the system line fill the
        // gap up to 12 px before it; for example, a 1000 px header and a 310 px button put the
        // button at 690, and a line starting at 2 gets width 676.
        heading.Resize += (sender, e) => { masterOptimizeButton.Left = Math.Max(Px(360), heading.ClientSize.Width - masterOptimizeButton.Width); systemLine.Width = Math.Max(Px(100), masterOptimizeButton.Left - systemLine.Left - Px(12)); };
        // The true text height prevents the 9pt descenders (g, p, y) from being clipped in
        // header labels, matching the setting and metric rows that already do this.
        systemLine.Height = Px(23); systemLine.AutoEllipsis = true; heading.Controls.Add(systemLine);

        Button duplicateButton = new Button { Text = "Find duplicate files", Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Canvas, Margin = new Padding(0) };
        duplicateButton.FlatAppearance.BorderSize = 0; Bind(duplicateButton, "nav.duplicates");
        Panel duplicateHost = new Panel { Width = Palette.ScaleForDpi(168, startupDpi), Height = Palette.ScaleForDpi(44, startupDpi), Padding = new Padding(0, 4, 0, 4) };
        duplicateHost.Controls.Add(duplicateButton); commands.Controls.Add(duplicateHost);
        Panel autoCheckHost = new Panel { Width = Palette.ScaleForDpi(130, startupDpi), Height = Palette.ScaleForDpi(44, startupDpi), Padding = new Padding(8, 4, 0, 4) };
        Button autoCheckButton = new Button { Text = "Auto check", Dock = DockStyle.Fill }; Bind(autoCheckButton, "nav.autocheck");
        autoCheckHost.Controls.Add(autoCheckButton); commands.Controls.Add(autoCheckHost);
        autoCheckButton.Click += (sender, e) => { using (AutoCheckWindow child = new AutoCheckWindow(settings.Language)) { ShowWindow(child); } };

        Panel updateHost = new Panel { Width = Palette.ScaleForDpi(154, startupDpi), Height = Palette.ScaleForDpi(44, startupDpi), Padding = new Padding(0, 4, 8, 4) };
        Button updateButton = new Button { Text = "Check for updates", Dock = DockStyle.Fill }; Bind(updateButton, "nav.updates");
        updateHost.Controls.Add(updateButton); commands.Controls.Add(updateHost);
        Panel diskHost = new Panel { Width = Palette.ScaleForDpi(150, startupDpi), Height = Palette.ScaleForDpi(44, startupDpi), Padding = new Padding(0, 4, 8, 4) };
        Button diskButton = new Button { Text = "Disk analyzer", Dock = DockStyle.Fill }; Bind(diskButton, "nav.disk");
        diskHost.Controls.Add(diskButton); commands.Controls.Add(diskHost);
        diskButton.Click += (sender, e) => { using (DiskAnalyzerWindow child = new DiskAnalyzerWindow(settings.Language)) { ShowWindow(child); } };
        Panel cleanHost = new Panel { Width = Palette.ScaleForDpi(150, startupDpi), Height = Palette.ScaleForDpi(44, startupDpi), Padding = new Padding(0, 4, 8, 4) };
        Button cleanButton = new Button { Text = "Safe cleanup", Dock = DockStyle.Fill }; Bind(cleanButton, "nav.cleanup");
        cleanHost.Controls.Add(cleanButton); commands.Controls.Add(cleanHost);
        cleanButton.Click += (sender, e) => { using (SafeCleanupWindow child = new SafeCleanupWindow(settings.Language)) { ShowWindow(child); } };
        Panel healthHost = new Panel { Width = Palette.ScaleForDpi(150, startupDpi), Height = Palette.ScaleForDpi(44, startupDpi), Padding = new Padding(0, 4, 8, 4) };
        Button healthButton = new Button { Text = "System health", Dock = DockStyle.Fill };
        healthHost.Controls.Add(healthButton); commands.Controls.Add(healthHost);
        healthButton.Click += (sender, e) => { using (HealthWindow child = new HealthWindow()) { ShowWindow(child); } };
        Panel startupHost = new Panel { Width = Palette.ScaleForDpi(150, startupDpi), Height = Palette.ScaleForDpi(44, startupDpi), Padding = new Padding(0, 4, 8, 4) };
        Button startupButton = new Button { Text = "Startup Manager", Dock = DockStyle.Fill };
        startupHost.Controls.Add(startupButton); commands.Controls.Add(startupHost);
        startupButton.Click += (sender, e) => { using (StartupWindow child = new StartupWindow()) { ShowWindow(child); } };
        Panel repairHost = new Panel { Width = Palette.ScaleForDpi(170, startupDpi), Height = Palette.ScaleForDpi(44, startupDpi), Padding = new Padding(0, 4, 8, 4) };
        Button repairButton = new Button { Text = "Internet diagnostics", Dock = DockStyle.Fill };
        repairHost.Controls.Add(repairButton); commands.Controls.Add(repairHost);
        repairButton.Click += (sender, e) => { using (InternetDiagnosticsWindow child = new InternetDiagnosticsWindow()) { ShowWindow(child); } };
        Panel monitorHost = new Panel { Width = Palette.ScaleForDpi(150, startupDpi), Height = Palette.ScaleForDpi(44, startupDpi), Padding = new Padding(0, 4, 8, 4) };
        Button monitorButton = new Button { Text = "Live monitor", Dock = DockStyle.Fill };
        Bind(monitorButton, "nav.monitor");
        monitorHost.Controls.Add(monitorButton); commands.Controls.Add(monitorHost);
        monitorButton.Click += (sender, e) => { using (LiveMonitorWindow child = new LiveMonitorWindow(settings.MonitorIntervalSeconds)) { ShowWindow(child); } };
        updateButton.Click += (sender, e) => { using (UpdateWindow child = new UpdateWindow(settings.Language)) { ShowWindow(child); } };
        duplicateButton.Click += (sender, e) => { using (DuplicateWindow child = new DuplicateWindow()) { ShowWindow(child); } };
        Panel reportHost = new Panel { Width = Palette.ScaleForDpi(150, startupDpi), Height = Palette.ScaleForDpi(44, startupDpi), Padding = new Padding(0, 4, 8, 4) };
        Button reportButton = new Button { Text = "Export report", Dock = DockStyle.Fill };
        Bind(reportButton, "nav.reports");
        reportHost.Controls.Add(reportButton); commands.Controls.Add(reportHost);
        reportButton.Click += (sender, e) => { using (ReportCenterWindow child = new ReportCenterWindow(settings.Language)) { ShowWindow(child); } };
        Panel historyHost = new Panel { Width = Palette.ScaleForDpi(150, startupDpi), Height = Palette.ScaleForDpi(44, startupDpi), Padding = new Padding(0, 4, 8, 4) };
        Button historyButton = new Button { Text = "History", Dock = DockStyle.Fill };
        Bind(historyButton, "nav.history");
        historyHost.Controls.Add(historyButton); commands.Controls.Add(historyHost);
        historyButton.Click += (sender, e) => { using (HistoryWindow child = new HistoryWindow()) { ShowWindow(child); } };
        Panel settingsHost = new Panel { Width = Palette.ScaleForDpi(150, startupDpi), Height = Palette.ScaleForDpi(44, startupDpi), Padding = new Padding(0, 4, 8, 4) };
        Button settingsButton = new Button { Text = "Settings", Dock = DockStyle.Fill };
        Bind(settingsButton, "nav.settings");
        settingsHost.Controls.Add(settingsButton); commands.Controls.Add(settingsHost);
        settingsButton.Click += (sender, e) => OpenSettings();
        root.Controls.Add(heading, 0, 0);

        TableLayoutPanel catalog = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
        // One button per BoosterMode value, each in an equal third of the row.
        foreach (BoosterMode mode in Enum.GetValues(typeof(BoosterMode)))
        {
            // Per-iteration copy keeps each click handler bound to its own mode.
            BoosterMode selectedMode = mode;
            catalog.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            Button modeButton = new Button { Dock = DockStyle.Fill,
                Text = BoosterWindow.TitleFor(mode), FlatStyle = FlatStyle.Flat,
                BackColor = PanelColor, ForeColor = Accent };
            modeButton.Click += (sender, e) => { using (BoosterWindow child = new BoosterWindow(selectedMode)) { ShowWindow(child); } };
            catalog.Controls.Add(modeButton);
        }
        root.Controls.Add(catalog, 0, 1);

        TableLayoutPanel cards = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
        for (int i = 0; i < 4; i++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        // Card hands back its value label through out, which is how these readonly label fields
        // get assigned inside the constructor.
        cards.Controls.Add(Card("DISK 0 RESPONSE TIME", out latency), 0, 0);
        cards.Controls.Add(Card("DISK 0 AVERAGE QUEUE LENGTH", out queue), 1, 0);
        cards.Controls.Add(Card("PHYSICAL RAM IN USE", out memory), 2, 0);
        cards.Controls.Add(Card("CPU USAGE", out cpuUsage), 3, 0);
        root.Controls.Add(cards, 0, 2);

        TableLayoutPanel status = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
        status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52F));
        status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23F));
        status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 12F));
        status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 13F));
        diskStatus = LabelFor("Collecting Windows performance counters…", 9, Muted, 0, 0);
        sampleTime = LabelFor("", 9, Muted, 0, 0);
        // Fixed-size, docked and ellipsized so long status or error text is cut off instead of
        // pushing the language and theme buttons aside.
        foreach (Label statusLabel in new[] { diskStatus, sampleTime }) { statusLabel.AutoSize = false; statusLabel.Dock = DockStyle.Fill; statusLabel.AutoEllipsis = true; }
        sampleTime.TextAlign = ContentAlignment.TopRight;
        status.Controls.Add(diskStatus, 0, 0);
        status.Controls.Add(sampleTime, 1, 0);
        // The language and theme buttons get their text from ApplyLanguage at the end of the
        // constructor, not here.
        languageButton = new Button { Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = PanelColor, ForeColor = Accent, Margin = new Padding(0, 2, 0, 2) };
        languageButton.FlatAppearance.BorderSize = 0;
        languageButton.Click += (sender, e) => ToggleLanguage();
        status.Controls.Add(languageButton, 2, 0);
        themeButton = new Button { Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = PanelColor, ForeColor = Accent, Margin = new Padding(0, 2, 0, 2) };
        themeButton.FlatAppearance.BorderSize = 0;
        themeButton.Click += (sender, e) => ToggleTheme();
        status.Controls.Add(themeButton, 3, 0);

        // Responsive chart cards instead of one dense strip: historical CPU and RAM remain
        // readable through browser/DPI zoom on laptops and AIO desktops.
        TableLayoutPanel charts = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        cpuGraph = new HistoryGraph(Accent);
        ramGraph = new HistoryGraph(Color.FromArgb(242, 201, 76));
        charts.Controls.Add(HistoryGraph.Wrap("CPU usage, last 2 minutes", cpuGraph), 0, 0);
        charts.Controls.Add(HistoryGraph.Wrap("Physical RAM in use, last 2 minutes", ramGraph), 1, 0);
        root.Controls.Add(charts, 0, 3);
        root.Controls.Add(status, 0, 4);
        // Column weights pair up by index with the headers, so both arrays must have the same
        // length.
        drives = Grid(new[] { "Drive", "Type", "Free space", "Capacity", "Free", "Used" },
            new float[] { 11F, 14F, 17F, 17F, 11F, 30F });
        root.Controls.Add(Section("Drive space", drives, null, null), 0, 5);
        files = Grid(new[] { "Candidate under the user Temp folder", "Size", "Last modified" },
            new float[] { 68F, 13F, 19F });
        scan.Text = "Scan temporary files"; scan.AutoSize = true; scan.FlatStyle = FlatStyle.Flat;
        scan.BackColor = Accent; scan.ForeColor = Canvas; scan.Padding = new Padding(8, 0, 8, 0);
        scan.FlatAppearance.BorderSize = 0;
        // Runs the temp-folder preview only on demand; ScanAsync disables the button while it
        // runs.
        scan.Click += async (sender, e) => await ScanAsync();
        previewStatus = LabelFor("Shows regular files last modified at least 7 days ago. No files are deleted.", 9, Muted, 0, 0);
        root.Controls.Add(Section("Cleanup preview", files, scan, previewStatus), 0, 6);

        // The async lambda awaits RefreshAsync, so its errors are caught inside it rather than
        // escaping the handler.
        timer.Tick += async (sender, e) => await RefreshAsync();
        // Tray setup and the first sample wait until the form is shown; the timer starts first,
        // and the immediate refresh fills the cards without waiting two seconds, with any early
        // tick skipped by the sampling flag.
        Shown += async (sender, e) =>
        {
            InitTrayIcon();
            timer.Start();
            await RefreshAsync();
        };
        // Hides to the tray only for a user close with tray mode and the MinimizeToTray setting
        // both on; shutdown or other close reasons, and the tray Exit item, end the form normally.
        FormClosing += (sender, e) =>
        {
            if (EnableTrayOnClose && settings.MinimizeToTray && !allowExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                if (trayIcon != null)
                {
                    trayIcon.ShowBalloonTip(3000, "EVRIVIK AI Maintenance", "Running in background. Autonomous RAM & Disk watchdog active.", ToolTipIcon.Info);
                }
            }
        };
        // If a sample is still in flight, disposing the counters here is skipped and
        // RefreshAsync's finally block disposes them once the background work returns.
        FormClosed += (sender, e) => { timer.Dispose(); if (!sampling) counters.Dispose(); if (trayIcon != null) { trayIcon.Visible = false; trayIcon.Dispose(); } };
        ApplyLanguage(); FitToScreen(this);
    }

    /// <summary>
    /// Creates the tray icon at most once and only in tray mode; its menu reopens the window, runs
    /// the master optimizer or a RAM boost, or exits.
    /// </summary>
    private void InitTrayIcon()
    {
        if (!EnableTrayOnClose || trayIcon != null) return;
        ContextMenuStrip trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Open EVRIVIK AI Maintenance", null, (s, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); });
        trayMenu.Items.Add("Run 1-Click Optimize Now", null, (s, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); using (MasterOptimizeWindow child = new MasterOptimizeWindow()) { ShowWindow(child); } });
        // The boost runs on a worker thread; its note is recorded in history and shown as a
        // balloon.
        trayMenu.Items.Add("Boost RAM Now", null, async (s, e) =>
        {
            RamBoostResult result = await Task.Run(() => OptimizationEngine.BoostRam(true));
            History.RecordCurrentUser("Tray RAM Boost", "OK", result.Note);
            if (trayIcon != null) trayIcon.ShowBalloonTip(3000, "EVRIVIK AI Maintenance — RAM Boost", result.Note, ToolTipIcon.Info);
        });
        trayMenu.Items.Add(new ToolStripSeparator());
        // Setting allowExit first makes FormClosing let this close through instead of hiding
        // again.
        trayMenu.Items.Add("Exit", null, (s, e) => { allowExit = true; Close(); });

        trayIcon = new NotifyIcon
        {
            Text = "EVRIVIK AI Maintenance — PC Optimizer",
            Visible = true,
            ContextMenuStrip = trayMenu
        };
        // Falls back to the generic application icon if the executable's icon cannot be read.
        try { trayIcon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { trayIcon.Icon = SystemIcons.Application; }
        trayIcon.DoubleClick += (s, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
    }

    /// <summary>
    /// Must be called while the control still shows its English text, because that text is saved as
    /// the fallback; binding the same control again replaces its entry.
    /// </summary>
    private void Bind(Control control, string key)
    {
        bindings[control] = new KeyValuePair<string, string>(key, control.Text);
    }

    /// <summary>
    /// Rewrites every bound control from the current settings, so it runs after any language or
    /// theme change.
    /// </summary>
    private void ApplyLanguage()
    {
        string language = settings.Language;
        bool hindi = Localization.IsHindi(language);
        foreach (KeyValuePair<Control, KeyValuePair<string, string>> item in bindings)
        {
            item.Key.Text = hindi ? Localization.Text(language, item.Value.Key) : item.Value.Value;
        }
        // The theme button names the theme a click would switch to: with Dark active it shows the
        // light-theme text.
        themeButton.Text = Localization.Text(language, settings.Theme == "Dark" ? "theme.light" : "theme.dark");
        // The language button shows the other language's name, worded in the current language.
        languageButton.Text = hindi
            ? Localization.Text("Hindi", "language.english")
            : Localization.Text("English", "language.hindi");
    }

    /// <summary>
    /// The change takes effect before saving, so a failed save keeps the new language for this
    /// session and only reports the error.
    /// </summary>
    private void ToggleLanguage()
    {
        settings.Language = Localization.IsHindi(settings.Language) ? "English" : "Hindi";
        ApplyLanguage();
        try { SettingsStore.Save(settingsPath, settings); }
        catch (IOException error) { MessageBox.Show(this, "The language changed for this session but could not be saved: " + error.Message, "PC Maintenance"); }
        catch (UnauthorizedAccessException error) { MessageBox.Show(this, "The language changed for this session but could not be saved: " + error.Message, "PC Maintenance"); }
    }

    /// <summary>
    /// Fills the static colours from the palette for the given theme; the palette must hold
    /// Background, Surface, Text and Accent keys, while Muted is chosen here from two fixed values.
    /// </summary>
    private static void SetTheme(string theme)
    {
        Dictionary<string, string> colors = Palette.Get(theme);
        bool light = string.Equals(theme, "Light", StringComparison.OrdinalIgnoreCase);
        Canvas = ColorTranslator.FromHtml(colors["Background"]);
        PanelColor = ColorTranslator.FromHtml(colors["Surface"]);
        Ink = ColorTranslator.FromHtml(colors["Text"]);
        Muted = light ? Color.FromArgb(74, 86, 112) : Color.FromArgb(176, 186, 204);
        Accent = ColorTranslator.FromHtml(colors["Accent"]);
    }

    /// <summary>
    /// The settings dialog works on the current settings; only an OK result replaces them, with a
    /// copy of the dialog's result.
    /// </summary>
    private void OpenSettings()
    {
        using (SettingsWindow window = new SettingsWindow(settings, settingsPath))
        {
            Translate(window, settings.Language);
            if (window.ShowDialog(this) != DialogResult.OK) return;
            settings = SettingsRules.Copy(window.Result);
            // The old colours are captured before SetTheme overwrites the statics, because Recolor
            // finds controls by their current colour values.
            Color oldCanvas = Canvas; Color oldPanel = PanelColor; Color oldInk = Ink;
            Color oldMuted = Muted; Color oldAccent = Accent;
            SetTheme(settings.Theme);
            Recolor(this, new[] { oldCanvas, oldPanel, oldInk, oldMuted, oldAccent },
                new[] { Canvas, PanelColor, Ink, Muted, Accent });
            ApplyLanguage(); Invalidate(true);
        }
    }

    /// <summary>
    /// Flips between Light and Dark, repaints and relabels every control, then saves; a failed save
    /// keeps the new theme for this session.
    /// </summary>
    private void ToggleTheme()
    {
        Color oldCanvas = Canvas; Color oldPanel = PanelColor; Color oldInk = Ink;
        Color oldMuted = Muted; Color oldAccent = Accent;
        settings.Theme = string.Equals(settings.Theme, "Light", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light";
        SetTheme(settings.Theme);
        Recolor(this, new[] { oldCanvas, oldPanel, oldInk, oldMuted, oldAccent },
            new[] { Canvas, PanelColor, Ink, Muted, Accent });
        ApplyLanguage(); Invalidate(true);
        try { SettingsStore.Save(settingsPath, settings); }
        catch (IOException error) { MessageBox.Show(this, "The theme changed for this session but could not be saved: " + error.Message, "PC Maintenance"); }
        catch (UnauthorizedAccessException error) { MessageBox.Show(this, "The theme changed for this session but could not be saved: " + error.Message, "PC Maintenance"); }
    }

    /// <summary>
    /// Walks the whole control tree and swaps any back or fore colour equal to an old theme colour
    /// for the matching new one; grids also get their background, grid lines and default and header
    /// cell styles remapped.
    /// </summary>
    private static void Recolor(Control control, Color[] from, Color[] to)
    {
        control.BackColor = Remap(control.BackColor, from, to);
        control.ForeColor = Remap(control.ForeColor, from, to);
        DataGridView grid = control as DataGridView;
        if (grid != null)
        {
            grid.BackgroundColor = Remap(grid.BackgroundColor, from, to);
            grid.GridColor = Remap(grid.GridColor, from, to);
            grid.DefaultCellStyle.BackColor = Remap(grid.DefaultCellStyle.BackColor, from, to);
            grid.DefaultCellStyle.ForeColor = Remap(grid.DefaultCellStyle.ForeColor, from, to);
            grid.ColumnHeadersDefaultCellStyle.BackColor = Remap(grid.ColumnHeadersDefaultCellStyle.BackColor, from, to);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Remap(grid.ColumnHeadersDefaultCellStyle.ForeColor, from, to);
        }
        // Recursion reaches nested panels, so cards, sections and grids inside the layout tables
        // are all covered.
        foreach (Control child in control.Controls) Recolor(child, from, to);
    }

    /// <summary>
    /// Compares by ARGB value, and the first matching entry wins; colours not in the list, such as
    /// the fixed grid selection colour, stay unchanged.
    /// </summary>
    private static Color Remap(Color value, Color[] from, Color[] to)
    {
        // Example: a card whose BackColor equals the old PanelColor matches index 1 and becomes
        // the new PanelColor.
        for (int i = 0; i < from.Length; i++) if (value.ToArgb() == from[i].ToArgb()) return to[i];
        return value;
    }

    /// <summary>
    /// Collects one sample of disk, memory, CPU, system text and, every tenth call, drive space on
    /// a worker thread, then applies it on the UI thread.
    /// </summary>
    private async Task RefreshAsync()
    {
        // A tick that arrives while a sample is still running is dropped rather than queued.
        if (sampling) return;
        // refreshCount 0, 10, 20 and so on refresh drives, so with the two-second timer the drive
        // grid updates on the first call and about every 20 seconds after.
        sampling = true; bool refreshDrives = refreshCount++ % 10 == 0;
        try
        {
            // Everything in this anonymous object is produced inside Task.Run, so no control is
            // touched off the UI thread; CpuValue is read after Sample in the same initializer, so
            // it reflects that sample.
            var snapshot = await Task.Run(() => new
            {
                Disk = counters.Sample(), Memory = Readings.Memory(), SystemText = Readings.SystemSummary(),
                Cpu = cpuMeter.Sample(), CpuValue = cpuMeter.Last, RamValue = Readings.MemoryPercent(),
                Drives = refreshDrives ? Readings.Drives() : null
            });
            // The form may have closed during the await; its labels must not be touched then.
            if (IsDisposed) return;
            // The disk sample is read by position: response time, queue length, then the status
            // line.
            latency.Text = snapshot.Disk[0]; queue.Text = snapshot.Disk[1];
            diskStatus.Text = snapshot.Disk[2]; memory.Text = snapshot.Memory;
            systemLine.Text = snapshot.SystemText; cpuUsage.Text = snapshot.Cpu;
            cpuGraph.Add(snapshot.CpuValue); ramGraph.Add(snapshot.RamValue);
            if (snapshot.Drives != null) Populate(drives, snapshot.Drives);
            sampleTime.Text = "Sampled " + DateTime.Now.ToString("T");
            // The watchdog gets the same RAM percentage that was just charted.
            TriggerAutonomousWatchdogIfNeeded(snapshot.RamValue);
        }
        catch (Exception error)
        {
            // Any sampling failure is shown in the status line and the timer keeps going; the next
            // tick tries again.
            if (!IsDisposed) diskStatus.Text = "Sampling error: " + error.Message;
        }
        finally
        {
            sampling = false;
            // Completes the deferred disposal from FormClosed when the form closed while this
            // sample was running.
            if (IsDisposed) counters.Dispose();
        }
    }

    /// <summary>
    /// Runs only in tray mode and never concurrently; a RAM run takes priority, and the disk check
    /// happens on ticks where no RAM run started.
    /// </summary>
    private async void TriggerAutonomousWatchdogIfNeeded(double ramPercent)
    {
        // The async void method is fired from RefreshAsync without waiting, so this guard is what
        // prevents overlapping runs.
        if (!EnableTrayOnClose || autoHealing || IsDisposed) return;
        DateTime nowUtc = DateTime.UtcNow;

        // NaN readings never trigger; otherwise a RAM reading at or above the threshold acts at
        // most once per five minutes.
        if (settings.AutoHealRamEnabled && !double.IsNaN(ramPercent) &&
            ramPercent >= settings.AutoHealRamThresholdPercent &&
            (nowUtc - lastAutoRamHealUtc).TotalMinutes >= 5)
        {
            // The cooldown clock starts before the boost, so a failed boost also waits five
            // minutes before trying again.
            autoHealing = true;
            lastAutoRamHealUtc = nowUtc;
            try
            {
                RamBoostResult result = await Task.Run(() => OptimizationEngine.BoostRam(false));
                History.RecordCurrentUser("Auto-Heal RAM Watchdog", "OK", result.Note);
                if (!IsDisposed) diskStatus.Text = "Auto-Heal: " + result.Note;
            }
            catch { /* retry after cooldown */ }
            finally { autoHealing = false; }
            // Returning here leaves the disk check for a later tick.
            return;
        }

        // The free-space check itself runs at most every 30 minutes.
        if (settings.AutoHealDiskEnabled && (nowUtc - lastAutoDiskHealUtc).TotalMinutes >= 30)
        {
            // The timestamp is updated even when the drive has enough room, so the next check is
            // 30 minutes later either way.
            lastAutoDiskHealUtc = nowUtc;
            try
            {
                DriveInfo systemDrive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
                // Bytes divided by 2^30 give gibibytes; a drive that is not ready gets -1, which
                // the next test rejects.
                double freeGB = systemDrive.IsReady ? (systemDrive.AvailableFreeSpace / 1073741824.0) : -1;
                if (freeGB >= 0 && freeGB < 25.0)
                {
                    autoHealing = true;
                    // Example: 20 GB free passes the under-25 test and starts the deep clean; 30
                    // GB free does nothing until the next check.
                    DeepCleanResult cleanResult = await Task.Run(() => OptimizationEngine.ExecuteDeepClean(false, null));
                    string noteText = string.Format("Auto-Heal Disk (<25 GB free): freed {0} ({1} files).",
                        Readings.FormatBytes(cleanResult.TotalBytesFreed), cleanResult.TotalFilesRemoved);
                    History.RecordCurrentUser("Auto-Heal Disk Watchdog", "OK", noteText);
                    if (!IsDisposed) diskStatus.Text = noteText;
                }
            }
            catch { }
            finally { autoHealing = false; }
        }
    }

    /// <summary>
    /// Lists old temp-file candidates without deleting anything and records the outcome in history;
    /// the button is re-enabled on every path.
    /// </summary>
    private async Task ScanAsync()
    {
        scan.Enabled = false;
        previewStatus.Text = "Scanning the current user's local Temp folder…";
        try
        {
            TempPreview.Result result = await Task.Run(() => TempPreview.Scan());
            if (IsDisposed) return;
            // Only the 500 largest candidates become grid rows, while the summary below counts and
            // sums all of them.
            Populate(files, result.Files.OrderByDescending(f => f.Bytes).Take(500).Select(f => new[] {
                f.Path, Readings.FormatBytes(f.Bytes), f.Modified.ToLocalTime().ToString("g") }));
            // When the scan reports an error, that message replaces the summary text.
            previewStatus.Text = result.Error == null
                ? string.Format("{0:N0} candidates · {1} total · {2} skipped entries or folders · showing up to 500 largest",
                    result.Files.Count, Readings.FormatBytes(result.Files.Sum(f => f.Bytes)), result.Skipped)
                : result.Error;
            previewStatus.AccessibleDescription = result.Root;
            // A successful preview records its candidate count, a failed one the error message.
            History.RecordCurrentUser("Temporary files preview",
                result.Error == null ? "OK" : "FAILED",
                result.Error ?? result.Files.Count + " candidates");
        }
        catch (Exception error)
        {
            History.RecordCurrentUser("Temporary files preview", "FAILED", error.Message);
            if (!IsDisposed) previewStatus.Text = "Preview unavailable: " + error.Message;
        }
        finally { if (!IsDisposed) scan.Enabled = true; }
    }

    /// <summary>
    /// Replaces all rows with layout suspended; each string array becomes one row whose cells fill
    /// the columns left to right.
    /// </summary>
    private static void Populate(DataGridView grid, IEnumerable<string[]> rows)
    {
        grid.SuspendLayout();
        try
        {
            grid.Rows.Clear();
            // Rows.Add takes object values, so each string array is cast element by element.
            foreach (string[] row in rows) grid.Rows.Add(row.Cast<object>().ToArray());
            grid.ClearSelection();
        }
        finally { grid.ResumeLayout(); }
    }

    /// <summary>
    /// Fonts are given in points and positions in design units that Px scales to the system DPI.
    /// </summary>
    internal static Label LabelFor(string text, int size, Color color, int x, int y)
    {
        return new Label { Text = text, AutoSize = true, ForeColor = color,
            Font = new Font("Segoe UI", size), Location = new Point(Px(x), Px(y)) };
    }

    // Device-independent metrics become system pixels at the application DPI. This keeps
    // the dashboard proportional on high-resolution laptop/desktop displays.
    internal static int Px(int value)
    {
        // Zero and negative values pass through unchanged, so zero margins and -1 sentinels are
        // never scaled.
        return value > 0 ? Palette.ScaleForDpi(value, SystemDpi()) : value;
    }

    // Smaller or high-DPI displays get a scrollable form rather than overlapping fixed
    // client coordinates. Also reduce the minimum to the visible work area.
    internal static void FitToScreen(Form form)
    {
        // Limits the minimum size and the current size to the primary screen's work area, leaving
        // the form's AutoScroll to handle what no longer fits.
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, area.Width),
            Math.Min(form.MinimumSize.Height, area.Height));
        // Example: a 1060 x 820 form on a 1366 x 728 work area becomes 1060 x 728.
        if (form.Width > area.Width || form.Height > area.Height)
            form.Size = new Size(Math.Min(form.Width, area.Width), Math.Min(form.Height, area.Height));
    }

    /// <summary>
    /// Builds one metric card holding a muted title label and a large accent value label, the
    /// latter handed back through value.
    /// </summary>
    private static Panel Card(string title, out Label value)
    {
        Panel panel = new Panel { BackColor = PanelColor, Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 9, 8) };
        Label name = LabelFor(title, 9, Muted, 14, 14);
        value = LabelFor("—", 17, Accent, 14, 38);
        foreach (Label label in new[] { name, value })
        {
            label.AutoSize = false;
            label.AutoEllipsis = true;
            // The starting width of 200 is replaced by the Layout handler once the card has a real
            // width.
            label.Size = new Size(Px(200), label.PreferredHeight);
            label.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        }
        panel.Controls.Add(name); panel.Controls.Add(value);
        // Autoscaled labels can change height and letter widths on high-DPI/browser text zoom.
        name.FontChanged += (sender, e) => panel.PerformLayout();
        value.FontChanged += (sender, e) => panel.PerformLayout();
        // Docked filled cards occupy an equal quarter of the wide dashboard. Re-wrap the label
        // controls when autoscaling changes that concrete card width; never paint text above or
        // across neighboring columns at coarse DPI/browser zoom.
        panel.Layout += (sender, e) =>
        {
            foreach (Control child in panel.Controls)
            {
                // The cast holds because only the two labels are ever added to this panel.
                Label label = (Label)child;
                // Each label spans to 8 px short of the card's right edge, with a 40 px minimum so
                // it never collapses.
                label.Size = new Size(Math.Max(Px(40), panel.ClientSize.Width - label.Left - Px(8)),
                    label.PreferredHeight);
            }
        };
        return panel;
    }

    /// <summary>
    /// Builds a panel section: a header with the title and an optional right-docked action, the
    /// content filling the middle, and an optional summary line below.
    /// </summary>
    private static Control Section(string title, Control content, Control action, Label summary)
    {
        TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1,
            RowCount = 3, Padding = new Padding(12, 0, 12, 8), Margin = new Padding(0, 0, 0, 8), BackColor = PanelColor };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Px(44)));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Without a summary the third row is given zero height, so the content takes all remaining
        // space.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, summary == null ? 0 : Px(23)));
        Panel header = new Panel { Dock = DockStyle.Fill }; header.Controls.Add(LabelFor(title, 14, Ink, 0, 7));
        if (action != null) { action.Dock = DockStyle.Right; header.Controls.Add(action); }
        layout.Controls.Add(header, 0, 0);
        content.Dock = DockStyle.Fill; layout.Controls.Add(content, 0, 1);
        if (summary != null) { summary.Dock = DockStyle.Fill; summary.AutoEllipsis = true; layout.Controls.Add(summary, 0, 2); }
        return layout;
    }

    /// <summary>
    /// Builds a read-only, full-row-select grid whose columns share the width by the given fill
    /// weights and cannot be sorted.
    /// </summary>
    internal static DataGridView Grid(string[] headers, params float[] weights)
    {
        DataGridView grid = new DataGridView { BackgroundColor = Canvas, BorderStyle = BorderStyle.None,
            ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, EnableHeadersVisualStyles = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, GridColor = PanelColor, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing, StandardTab = true };
        // Screen readers get the column names as the grid's name.
        grid.AccessibleName = "Table: " + string.Join(", ", headers);
        int dpi = SystemDpi();
        grid.ColumnHeadersHeight = Palette.ScaleForDpi(29, dpi);
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = PanelColor, ForeColor = Muted };
        grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Canvas,
            ForeColor = Ink,
            SelectionBackColor = Color.FromArgb(43, 65, 87),
            SelectionForeColor = Ink
        };
        // Cells take the grid's font once it is placed, as Windows does for a style without one;
        // Mono's grid has no such fallback and cannot paint a cell without a font.
        grid.HandleCreated += (sender, e) => grid.DefaultCellStyle.Font = grid.DefaultCellStyle.Font ?? grid.Font;
        // Header and row heights are scaled from the system DPI, not the form's.
        grid.RowTemplate.Height = Palette.ScaleForDpi(25, dpi);
        for (int i = 0; i < headers.Length; i++)
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = headers[i],
                FillWeight = weights[i],
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
        return grid;
    }

    /// <summary>
    /// Only acts for Hindi; it returns how many captions and headers were replaced, 0 for any other
    /// language.
    /// </summary>
    internal static int Translate(Form form, string language)
    {
        if (!Localization.IsHindi(language)) return 0;
        int count = 0;
        // Text inputs hold user files, logs and setting values, so editable content stays
        // untouched while labels, buttons and table headers are localized.
        string phrase = Localization.Phrase(language, form.Text); if (phrase != null) { form.Text = phrase; count++; }
        // Child controls and grid column headers are handled recursively below.
        count += TranslateChildren(form, language);
        return count;
    }

    /// <summary>
    /// Phrase returning null means there is no translation, so that text stays as it is.
    /// </summary>
    private static int TranslateChildren(Control parent, string language)
    {
        int count = 0;
        foreach (Control child in parent.Controls)
        {
            // Text boxes are skipped so user content is never rewritten, but their children are
            // still visited.
            string text = child is TextBoxBase ? null : Localization.Phrase(language, child.Text);
            if (text != null) { child.Text = text; count++; }
            DataGridView grid = child as DataGridView;
            if (grid != null)
            {
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    // Column headers are separate from the grid's own Text, so they are translated
                    // one by one.
                    string header = Localization.Phrase(language, column.HeaderText);
                    if (header != null) { column.HeaderText = header; count++; }
                }
            }
            count += TranslateChildren(child, language);
        }
        return count;
    }

    /// <summary>
    /// Every tool window passes through here: the language is stored for shared use, the window is
    /// localized and given Escape handling, then shown modally over the dashboard.
    /// </summary>
    private void ShowWindow(Form window)
    {
        // The window is already constructed when this runs, so only code running after this point
        // sees the updated language.
        CurrentLanguage = settings.Language;
        Translate(window, settings.Language);
        CloseOnEscape(window);
        window.ShowDialog(this);
    }

    // Dialogs close on Escape unless they define a cancel button or a grid cell is being edited.
    internal static void CloseOnEscape(Form window)
    {
        // A form with its own cancel button keeps that behaviour and gets no extra handler.
        if (window.CancelButton != null) return;
        window.KeyPreview = true;
        window.KeyDown += (sender, e) =>
        {
            if (e.KeyCode != Keys.Escape || e.Modifiers != Keys.None) return;
            Control focus = window.ActiveControl;
            // Follows nested ActiveControl links to the control that really has focus, for example
            // a grid's edit box inside a user control.
            while (focus is ContainerControl && ((ContainerControl)focus).ActiveControl != null)
                focus = ((ContainerControl)focus).ActiveControl;
            IDataGridViewEditingControl editor = focus as IDataGridViewEditingControl;
            // While a grid cell is being edited, Escape is left to cancel the edit rather than
            // close the window.
            if (editor != null && editor.EditingControlDataGridView != null && editor.EditingControlDataGridView.IsCurrentCellInEditMode) return;
            // Marking the key handled keeps it from reaching the focused control after the window
            // starts closing.
            e.Handled = e.SuppressKeyPress = true;
            window.Close();
        };
    }

    // Child windows predate the dark theme and still contain SystemColors defaults. Convert
    // only plain action buttons; accent-colored buttons are kept.
    internal static void StyleButtons(Control root)
    {
        // Recursively resets every button whose colour differs from the current Accent to the
        // standard system look.
        foreach (Control child in root.Controls)
        {
            Button button = child as Button;
            // Compares against the Accent value current at call time, so it should run after any
            // theme change has filled the statics.
            if (button != null && button.BackColor != Accent)
            {
                button.FlatStyle = FlatStyle.Standard;
                button.BackColor = SystemColors.Control;
                button.ForeColor = SystemColors.ControlText;
                button.UseVisualStyleBackColor = true;
            }
            StyleButtons(child);
        }
    }

    /// <summary>
    /// A positive DpiOverride from SettingsWindow wins; otherwise the horizontal DPI of the screen
    /// device context is read.
    /// </summary>
    internal static int SystemDpi()
    {
        if (SettingsWindow.DpiOverride > 0) return SettingsWindow.DpiOverride;
        // A Graphics for the zero window handle measures the whole screen, and it is disposed
        // right after its DPI is read.
        using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
            return (int)Math.Round(graphics.DpiX);
    }
}
}
