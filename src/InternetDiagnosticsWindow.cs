/*
 * Builds a window that gathers network evidence off the UI thread and shows it in two grids. On
 * first display and on each Run click, RunAsync calls Collect on a worker thread, which lists
 * adapters and times a name lookup, a TCP connect and an HTTPS HEAD request to one probe host,
 * filling a Snapshot. RunAsync then passes the measurements to NetworkAdvisor.Analyze, fills the
 * findings grid and adds ping and TCP tuning rows. It also keeps a text report from BuildReport
 * for CopyReport. The running flag and the IsDisposed checks after each await stop runs from
 * overlapping and keep a closed window from being touched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PcMaintenance
{
    // Network diagnostics. Local inspection gathers measured inputs; the NetworkAdvisor
    // turns them into findings. The DNS buttons flush the cache or set public DNS servers
    // on the active adapters.
    internal sealed class InternetDiagnosticsWindow : Form
    {
        /// <summary>
        /// The single host used by all three probes, so the DNS, TCP and HTTPS timings describe the
        /// same destination.
        /// </summary>
        private const string ProbeHost = "www.microsoft.com";
        /// <summary>
        /// Bounds both the TCP connect wait and the HTTPS request timeout; the name lookup has no
        /// timeout of its own.
        /// </summary>
        private const int ProbeTimeoutMs = 8000;

        private readonly DataGridView adapterGrid;
        private readonly DataGridView findingGrid;
        private readonly Label status;
        private readonly Button run;
        private readonly Button copy;
        /// <summary>
        /// Stays empty until a run completes, which is what CopyReport checks before touching the
        /// clipboard.
        /// </summary>
        private string lastReport = "";
        /// <summary>
        /// Re-entrance guard shared by the Shown handler and the Run button. It is set before the
        /// first await on the UI thread, so a second call always sees it.
        /// </summary>
        private bool running;

        internal InternetDiagnosticsWindow()
        {
            Text = "PC Maintenance - Internet diagnostics";
            int dpi = SettingsWindow.DpiOf(this);
            // The window's sizes are scaled by the DPI read from the window, so the same layout
            // keeps its proportions on high-DPI screens.
            ClientSize = new Size(Palette.ScaleForDpi(980, dpi), Palette.ScaleForDpi(640, dpi));
            MinimumSize = new Size(Palette.ScaleForDpi(760, dpi), Palette.ScaleForDpi(480, dpi));
            StartPosition = FormStartPosition.CenterParent;
            Font = new System.Drawing.Font("Segoe UI", 10f);
            BackColor = Dashboard.Canvas;
            ForeColor = Dashboard.Ink;

            var title = new Label
            {
                Text = "Internet diagnostics", Font = new System.Drawing.Font("Segoe UI", 16f, FontStyle.Bold),
                ForeColor = Dashboard.Accent, AutoSize = true
            };
            run = new Button { Text = "Run diagnostics", AutoSize = true };
            // Starts disabled because there is no report until the first run finishes.
            copy = new Button { Text = "Copy report", AutoSize = true, Enabled = false };
            var flushDns = new Button { Text = "Flush DNS", AutoSize = true };
            var dnsCloudflare = new Button { Text = "Cloudflare DNS (1.1.1.1)", AutoSize = true };
            var dnsGoogle = new Button { Text = "Google DNS (8.8.8.8)", AutoSize = true };
            var tools = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            tools.Controls.Add(run);
            tools.Controls.Add(copy);
            tools.Controls.Add(flushDns);
            tools.Controls.Add(dnsCloudflare);
            tools.Controls.Add(dnsGoogle);
            status = new Label
            {
                Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Dashboard.Muted,
                Text = "Checks adapters, name lookup, connection time and a secure web request. Nothing is changed."
            };

            // Column weights are given in the same order as the headers and each set sums to 100
            // (30+18+16+16+20 and 14+11+37+38). Collect's rows follow this five-column order.
            adapterGrid = Dashboard.Grid(new[] { "Adapter", "Type", "State", "Speed", "IPv4 address" }, new[] { 30f, 18f, 16f, 16f, 20f });
            findingGrid = Dashboard.Grid(new[] { "Check", "Level", "Evidence", "Recommendation" }, new[] { 14f, 11f, 37f, 38f });

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, RowCount = 6, ColumnCount = 1,
                Padding = new Padding(Palette.ScaleForDpi(16, dpi))
            };
            // Four fixed rows for title, buttons, status and the Adapters caption. The two grids
            // then split the remaining height 35 to 65.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(40, dpi)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(44, dpi)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(30, dpi)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Palette.ScaleForDpi(26, dpi)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 35f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 65f));
            layout.Controls.Add(title, 0, 0);
            layout.Controls.Add(tools, 0, 1);
            layout.Controls.Add(status, 0, 2);
            layout.Controls.Add(new Label { Text = "Adapters", Font = new System.Drawing.Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Dashboard.Accent, Dock = DockStyle.Fill }, 0, 3);
            adapterGrid.Dock = DockStyle.Fill;
            findingGrid.Dock = DockStyle.Fill;
            layout.Controls.Add(adapterGrid, 0, 4);
            layout.Controls.Add(findingGrid, 0, 5);
            Controls.Add(layout);

            Dashboard.StyleButtons(this);
            Dashboard.FitToScreen(this);
            run.Click += async (sender, e) => await RunAsync();
            copy.Click += (sender, e) => CopyReport();
            // Each DNS action runs on a worker thread and only its returned message reaches the
            // status line; the grids are not refreshed.
            flushDns.Click += async (sender, e) => status.Text = await Task.Run(() => BoosterChecks.FlushDns());
            dnsCloudflare.Click += async (sender, e) =>
                status.Text = await Task.Run(() => OptimizationEngine.SetDnsOnActiveAdapters("1.1.1.1", "1.0.0.1"));
            dnsGoogle.Click += async (sender, e) =>
                status.Text = await Task.Run(() => OptimizationEngine.SetDnsOnActiveAdapters("8.8.8.8", "8.8.4.4"));
            // Collect on first display so the adapter table is never empty.
            Shown += async (sender, e) => await RunAsync();
        }

        // Everything the checks need, gathered locally once: adapter inventory and the
        // measured round-trips. Each measurement that fails stays null.
        private sealed class Snapshot
        {
            /// <summary>
            /// Each entry holds five strings in the adapter grid's column order: name, type, state,
            /// speed, IPv4 address.
            /// </summary>
            internal List<string[]> Adapters = new List<string[]>();
            internal NetworkInput Input = new NetworkInput();
        }

        private async Task RunAsync()
        {
            if (running) return;
            running = true;
            run.Enabled = false;
            copy.Enabled = false;
            // Counts the two bounded waits: 8000 * 2 / 1000 gives 16 seconds in integer
            // arithmetic. The later ping and tuning checks are not included.
            status.Text = "Running checks. This takes up to about " +
                          (ProbeTimeoutMs * 2 / 1000) + " seconds...";
            try
            {
                // Local checks run off the UI thread; the window keeps responding.
                Snapshot result = await Task.Run(() => Collect());
                // The window may have closed while Collect ran, and writing to a disposed grid
                // would throw. Returning here still passes through finally, so running is reset.
                if (IsDisposed) return;
                adapterGrid.Rows.Clear();
                foreach (string[] row in result.Adapters)
                {
                    adapterGrid.Rows.Add(row);
                }
                findingGrid.Rows.Clear();
                List<HealthFinding> findings = NetworkAdvisor.Analyze(result.Input);
                // The raw measurements are stored for other code, separate from the findings shown
                // here.
                ReportSessionState.LastNetwork = result.Input;
                History.RecordCurrentUser("Internet diagnostics", "OK",
                                          findings.Count + " findings");
                foreach (HealthFinding finding in findings)
                {
                    findingGrid.Rows.Add(finding.Area, finding.Level, finding.Evidence, finding.Advice);
                }

                // Latency measurements are external and slow, so they run afterwards.
                List<PingHostResult> pings = await Task.Run(() => OptimizationEngine.PingKeyTargets());
                // Ping and tuning rows are added only to the grid; the copied report is built from
                // the advisor's findings alone.
                if (!IsDisposed)
                {
                    foreach (PingHostResult ping in pings)
                    {
                        findingGrid.Rows.Add(
                            "Ping: " + ping.Host,
                            ping.Received > 0 ? "Good" : "Review",
                            ping.Status + " (" + ping.LossPercent.ToString("N0") + "% loss)",
                            "ICMP round-trip latency check.");
                    }
                    string tcp = await Task.Run(() => OptimizationEngine.CheckTcpAutoTuning());
                    if (!IsDisposed) findingGrid.Rows.Add("TCP Auto-Tuning", "Info", tcp, "Windows TCP receive window auto-tuning.");
                }

                // The report is rebuilt only on success; after a failure the previous report, if
                // any, stays in place but Copy remains disabled.
                lastReport = BuildReport(result.Adapters, findings);
                copy.Enabled = true;
                status.Text = "Checked " + DateTime.Now.ToString("g") +
                              ". Unknown means the check did not finish; no conclusion was drawn.";
            }
            catch (Exception ex)
            {
                // Records the failure to history even if the window is already gone; only the
                // status update depends on the window.
                History.RecordCurrentUser("Internet diagnostics", "FAILED", ex.Message);
                if (!IsDisposed) status.Text = "Internet diagnostics could not finish: " + ex.Message;
            }
            finally
            {
                running = false;
                if (!IsDisposed) run.Enabled = true;
            }
        }

        private static Snapshot Collect()
        {
            var result = new Snapshot();
            int active = 0;
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Loopback and tunnel interfaces are left out of both the table and the
                // active-adapter count.
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                {
                    continue;
                }
                try
                {
                    // Catching NetworkInformationException skips only the failing adapter. The
                    // loop goes on and the remaining adapters are still listed.
                    bool up = nic.OperationalStatus == OperationalStatus.Up;
                    if (up) active++;
                    string address = "None";
                    // Only the first IPv4 address is shown; an adapter with IPv6 alone keeps the
                    // None placeholder.
                    foreach (UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            address = ip.Address.ToString();
                            break;
                        }
                    }
                    // Speed is in bits per second and integer division drops the remainder:
                    // 1,000,000,000 gives 1000 Mbps, while 100,000 gives 0 Mbps.
                    string speed = nic.Speed <= 0 ? "Unknown" : (nic.Speed / 1000000) + " Mbps";
                    result.Adapters.Add(new[] { nic.Name, nic.NetworkInterfaceType.ToString(),
                                                up ? "Connected" : "Not connected", speed, address });
                }
                catch (NetworkInformationException)
                {
                }
            }
            result.Input.ActiveAdapters = active;

            // DNS resolution itself is the evidence, not inferred from connectivity.
            var stopwatch = Stopwatch.StartNew();
            try
            {
                IPAddress[] answers = Dns.GetHostAddresses(ProbeHost);
                // A lookup that returns no addresses counts as unresolved but still records its
                // time. On SocketException the time stays unset.
                result.Input.DnsResolved = answers.Length > 0;
                result.Input.DnsMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
            }
            catch (SocketException)
            {
                result.Input.DnsResolved = false;
            }

            // A raw TCP connect separates name resolution from a refused or filtered
            // connection. No data is sent.
            stopwatch.Restart();
            try
            {
                using (var tcp = new TcpClient())
                {
                    // BeginConnect with a wait handle caps the attempt at ProbeTimeoutMs. If it
                    // has not finished, disposing the client abandons it and no connect time is
                    // recorded.
                    IAsyncResult attempt = tcp.BeginConnect(ProbeHost, 443, null, null);
                    bool finished = attempt.AsyncWaitHandle.WaitOne(ProbeTimeoutMs);
                    if (finished && tcp.Connected)
                    {
                        // EndConnect completes the asynchronous call. The time is read after it,
                        // so it covers the full connect.
                        tcp.EndConnect(attempt);
                        result.Input.TcpConnectMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                    }
                }
            }
            catch (SocketException)
            {
            }

            // A HEAD request over secure protocols: certificate validation and the secure
            // channel are part of the check, so interception or a broken proxy shows here.
            stopwatch.Restart();
            try
            {
                // The OR adds the protocol to whatever the process already allows rather than
                // replacing it. ServicePointManager is process-wide, so later requests from this
                // program see it too.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create("https://" + ProbeHost + "/");
                request.Method = "HEAD";
                request.Timeout = ProbeTimeoutMs;
                // Without redirects a 3xx answer is recorded as its own status, which still proves
                // the secure channel was set up.
                request.AllowAutoRedirect = false;
                request.UserAgent = "PC Maintenance diagnostics";
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    result.Input.HttpsReachable = true;
                    result.Input.HttpsStatus = (int)response.StatusCode;
                }
            }
            catch (WebException ex)
            {
                // A WebException that carries a response, such as a 404 or 503, means the TLS
                // exchange completed, so the host counts as reachable with that status. Timeouts
                // and channel failures carry no response and count as unreachable.
                var response = ex.Response as HttpWebResponse;
                result.Input.HttpsReachable = response != null;
                if (response != null)
                {
                    result.Input.HttpsStatus = (int)response.StatusCode;
                    response.Close();
                }
            }
            // Set on every path, so on failure it measures how long the request took to fail.
            result.Input.HttpsMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
            return result;
        }

        private static string BuildReport(List<string[]> adapters, List<HealthFinding> findings)
        {
            var builder = new StringBuilder();
            builder.AppendLine("PC Maintenance - Internet diagnostics");
            // Uses a fixed date pattern so the report reads the same under any culture, unlike the
            // status line's culture-dependent "g" format.
            builder.AppendLine("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            builder.AppendLine();
            builder.AppendLine("Adapters:");
            foreach (string[] row in adapters)
            {
                // Relies on every row having five entries, which Collect always supplies.
                builder.AppendLine("  " + row[0] + " | " + row[1] + " | " + row[2] + " | " + row[3] + " | " + row[4]);
            }
            builder.AppendLine();
            builder.AppendLine("Checks:");
            foreach (HealthFinding finding in findings)
            {
                builder.AppendLine("  " + finding.Area + " [" + finding.Level + "]: " + finding.Evidence + " " + finding.Advice);
            }
            return builder.ToString();
        }

        private void CopyReport()
        {
            // Clipboard.SetText rejects an empty string, so nothing is attempted before a report
            // exists.
            if (lastReport.Length == 0) return;
            try
            {
                Clipboard.SetText(lastReport);
                status.Text = "Report copied to the clipboard. No file was written.";
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                // ExternalException is raised when another program holds the clipboard open. The
                // report is kept, so the user can simply retry.
                status.Text = "The clipboard is in use by another program. Try again.";
            }
        }

    }
}
