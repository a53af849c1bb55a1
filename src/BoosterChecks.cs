/*
 * The readings behind the booster windows and the health window. Performance, Analyze and Internet
 * each return a BoosterSnapshot: a summary line and rows of three cells (check, result, details).
 * Performance always starts with the CPU, memory, disk response and disk queue rows, in that
 * order, because HealthWindow reads them by index and parses their result cells with
 * ParseReading. The RAM booster's open-app list and close request, the DNS flush and the startup
 * count live here too. Nothing is stored, and no member throws: a reading that fails becomes
 * "Unknown" or a row saying what failed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PcMaintenance
{
    internal static class BoosterChecks
    {
        private const string Unknown = "Unknown";
        private const int WmClose = 0x0010;
        /// <summary>The host the DNS lookup and HTTPS checks use unless the ping-host setting is set.</summary>
        private const string ProbeHost = "www.microsoft.com";

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// CPU, memory, disk response and disk queue, in that fixed order, then the power plan.
        /// Takes about one second for the CPU and disk samples.
        /// </summary>
        internal static BoosterSnapshot Performance()
        {
            BoosterSnapshot snapshot = new BoosterSnapshot();
            string cpu, response, queue, diskSource;
            SampleCpuAndDisk(out cpu, out response, out queue, out diskSource);
            double memory = Readings.MemoryPercent();
            snapshot.Rows.Add(new[] { "CPU", cpu, "Whole-machine processor use over one second." });
            snapshot.Rows.Add(new[] { "Memory", Percent(memory), Readings.MemoryDetails() });
            snapshot.Rows.Add(new[] { "Disk response", response, diskSource });
            snapshot.Rows.Add(new[] { "Disk queue", queue, "Average requests waiting for disk 0." });
            string problem;
            string plan = OptimizationEngine.ActivePowerPlan(out problem);
            snapshot.Rows.Add(new[] { "Power plan", plan ?? Unknown, plan != null ? "Active Windows power plan." : problem });
            int attention = Count(ParseReading(cpu) >= HealthAdvisor.CpuAttentionPercent, memory >= HealthAdvisor.RamAttentionPercent,
                ParseReading(response) >= HealthAdvisor.DiskResponseAttentionMs, ParseReading(queue) >= HealthAdvisor.DiskQueueAttention);
            snapshot.Summary = "Checked " + DateTime.Now.ToString("T") + ": " + Attention(attention) + ".";
            return snapshot;
        }

        /// <summary>
        /// CPU, RAM, system drive space, disk response, startup entries and the top five apps,
        /// each with advice based on HealthAdvisor's thresholds.
        /// </summary>
        internal static BoosterSnapshot Analyze()
        {
            BoosterSnapshot snapshot = new BoosterSnapshot();
            int attention = 0;
            string cpu, response, queue, diskSource;
            SampleCpuAndDisk(out cpu, out response, out queue, out diskSource);
            bool busy = ParseReading(cpu) >= HealthAdvisor.CpuAttentionPercent;
            snapshot.Rows.Add(new[] { "CPU", cpu, busy ? "High: check the top CPU user before changing anything." : "Normal." });
            double memory = Readings.MemoryPercent();
            bool full = memory >= HealthAdvisor.RamAttentionPercent;
            snapshot.Rows.Add(new[] { "RAM", Percent(memory), Readings.MemoryDetails() + (full ? ". Boost RAM or close apps you do not need." : ".") });
            double free = SystemDriveFreePercent();
            bool low = free < HealthAdvisor.FreeSpaceAttentionPercent;
            snapshot.Rows.Add(new[] { "System drive free space", Percent(free), double.IsNaN(free) ? "Windows did not report the system drive." : low ? "Low: run Deep Clean or the disk analyzer." : "Enough free space." });
            bool slow = ParseReading(response) >= HealthAdvisor.DiskResponseAttentionMs;
            snapshot.Rows.Add(new[] { "Disk response", response, slow ? "Slow: check which apps are reading or writing." : diskSource });
            int? startup = StartupEntryCount();
            bool many = startup.HasValue && startup.Value >= HealthAdvisor.StartupAttentionItems;
            snapshot.Rows.Add(new[] { "Startup entries", startup.HasValue ? startup.Value.ToString(CultureInfo.InvariantCulture) : Unknown,
                !startup.HasValue ? "The startup list could not be read." : many ? "Many: review them in Startup apps." : "Normal." });
            attention = Count(busy, full, low, slow, many);
            int rank = 0;
            foreach (RamProcessInfo app in OptimizationEngine.InspectTopRamProcesses(5))
            {
                rank++;
                snapshot.Rows.Add(new[] { "Top app " + rank, Readings.FormatBytes(app.WorkingSetBytes), app.Name + " (PID " + app.Pid + ") — " + app.Category });
            }
            snapshot.Summary = "Analysis: " + Attention(attention) + ".";
            return snapshot;
        }

        /// <summary>
        /// Adapters, gateway ping, DNS lookup, latency, HTTPS and DNS servers. Every failure
        /// becomes a row. With the ping-host setting, that host replaces every probe target and
        /// the gateway is not pinged.
        /// </summary>
        internal static async Task<BoosterSnapshot> Internet()
        {
            BoosterSnapshot snapshot = new BoosterSnapshot();
            Stopwatch watch = Stopwatch.StartNew();
            int attention = 0;
            string pingHost = OptimizationEngine.PingHost;
            List<NetworkInterface> adapters = await Task.Run(() => OptimizationEngine.ActiveAdapters());
            snapshot.Rows.Add(new[] { "Active adapters", adapters.Count.ToString(CultureInfo.InvariantCulture),
                adapters.Count == 0 ? "No network adapter is connected." : string.Join(", ", adapters.Select(a => a.Name + " (" + a.NetworkInterfaceType + ")")) });
            if (adapters.Count == 0) attention++;

            IPAddress gateway = adapters.Select(OptimizationEngine.Gateway).FirstOrDefault(g => g != null);
            if (pingHost != null)
                snapshot.Rows.Add(new[] { "Gateway ping", "Not pinged", "Ping target set to " + pingHost + " (" + OptimizationEngine.PingHostVariable + ")." });
            else if (gateway == null)
            {
                snapshot.Rows.Add(new[] { "Gateway ping", "No gateway", "No adapter has an IPv4 default gateway." });
                attention++;
            }
            else
            {
                string[] row = await PingRow("Gateway ping", gateway.ToString(), 1);
                if (row[1].IndexOf("ms", StringComparison.Ordinal) < 0) attention++;
                snapshot.Rows.Add(row);
            }

            string lookupHost = pingHost ?? ProbeHost;
            try
            {
                Stopwatch lookup = Stopwatch.StartNew();
                Task<IPAddress[]> resolve = Dns.GetHostAddressesAsync(lookupHost);
                if (await Task.WhenAny(resolve, Task.Delay(5000)) != resolve) throw new TimeoutException("No answer within 5 s.");
                IPAddress[] addresses = await resolve;
                snapshot.Rows.Add(new[] { "DNS lookup", lookup.ElapsedMilliseconds + " ms", lookupHost + " → " + string.Join(", ", addresses.Select(a => a.ToString())) });
            }
            catch (Exception ex)
            {
                snapshot.Rows.Add(new[] { "DNS lookup", "Failed", lookupHost + ": " + OptimizationEngine.OneLine((ex.InnerException ?? ex).Message) });
                attention++;
            }

            string target = OptimizationEngine.PingTarget("1.1.1.1");
            string[] latency = await PingRow("Latency to " + target, target, 3);
            if (latency[1].IndexOf("ms", StringComparison.Ordinal) < 0) attention++;
            snapshot.Rows.Add(latency);

            string url = "https://" + lookupHost + "/";
            try
            {
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Head, url))
                {
                    Stopwatch https = Stopwatch.StartNew();
                    using (HttpResponseMessage response = await client.SendAsync(request))
                        snapshot.Rows.Add(new[] { "HTTPS", https.ElapsedMilliseconds + " ms", url + " answered " + (int)response.StatusCode + " " + response.ReasonPhrase + "." });
                }
            }
            catch (Exception ex)
            {
                snapshot.Rows.Add(new[] { "HTTPS", "Failed", url + ": " + OptimizationEngine.OneLine((ex.InnerException ?? ex).Message) });
                attention++;
            }

            List<string> servers = new List<string>();
            foreach (NetworkInterface adapter in adapters)
            {
                try { servers.AddRange(adapter.GetIPProperties().DnsAddresses.Select(a => a.ToString())); }
                catch (NetworkInformationException) { }
            }
            servers = servers.Distinct().ToList();
            snapshot.Rows.Add(new[] { "DNS servers", servers.Count.ToString(CultureInfo.InvariantCulture), servers.Count == 0 ? "No DNS server configured." : string.Join(", ", servers) });

            snapshot.Summary = "Internet checks finished in " + watch.Elapsed.TotalSeconds.ToString("N1") + " s: " + Attention(attention) + ".";
            return snapshot;
        }

        private static async Task<string[]> PingRow(string check, string host, int count)
        {
            List<long> times = new List<long>();
            IPStatus last = IPStatus.Unknown;
            try
            {
                // One Ping per send: Mono refuses a second SendPingAsync on the same instance.
                for (int i = 0; i < count; i++)
                {
                    using (Ping ping = new Ping())
                    {
                        PingReply reply = await ping.SendPingAsync(host, 1000);
                        last = reply.Status;
                        if (reply.Status == IPStatus.Success) times.Add(reply.RoundtripTime);
                    }
                }
            }
            catch (Exception ex)
            {
                return new[] { check, "Failed", host + ": " + OptimizationEngine.OneLine((ex.InnerException ?? ex).Message) };
            }
            if (times.Count == 0) return new[] { check, "No reply", host + ": " + last + "." };
            return new[] { check, Math.Round(times.Average()).ToString(CultureInfo.InvariantCulture) + " ms", host + ": " + times.Count + " of " + count + " replies." };
        }

        /// <summary>
        /// Clears the Windows DNS resolver cache. Only success says "cleared".
        /// </summary>
        internal static string FlushDns()
        {
            bool ok;
            string output = OptimizationEngine.Run("ipconfig.exe", "/flushdns", 10000, out ok);
            return ok ? "DNS cache cleared." : "DNS cache flush failed: " + (output.Length == 0 ? "ipconfig reported nothing." : OptimizationEngine.OneLine(output));
        }

        /// <summary>Processes with a main window, one entry per process id.</summary>
        internal static List<RamApp> OpenApps()
        {
            Dictionary<int, RamApp> apps = new Dictionary<int, RamApp>();
            Process[] processes;
            try { processes = Process.GetProcesses(); }
            catch (Exception) { return new List<RamApp>(); }
            foreach (Process process in processes)
            {
                using (process)
                {
                    try
                    {
                        IntPtr window = process.MainWindowHandle;
                        if (window == IntPtr.Zero || apps.ContainsKey(process.Id)) continue;
                        apps[process.Id] = new RamApp { Id = process.Id, Started = process.StartTime, Window = window, Bytes = process.WorkingSet64, Name = process.ProcessName, Title = process.MainWindowTitle };
                    }
                    catch (InvalidOperationException) { }
                    catch (Win32Exception) { }
                    catch (NotSupportedException) { }
                }
            }
            return apps.Values.ToList();
        }

        /// <summary>
        /// Posts WM_CLOSE to the app's window, as its own close button would. The start time must
        /// still match, so a reused process id is never asked. Nothing is ever killed.
        /// </summary>
        internal static bool RequestClose(RamApp app)
        {
            if (app == null || app.Window == IntPtr.Zero) return false;
            try
            {
                using (Process process = Process.GetProcessById(app.Id))
                {
                    if (process.StartTime != app.Started) return false;
                }
                return PostMessage(app.Window, WmClose, IntPtr.Zero, IntPtr.Zero);
            }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (Win32Exception) { return false; }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
        }

        /// <summary>
        /// The leading invariant number of a reading, ignoring its unit: "12.3%" gives 12.3 and
        /// "4.2 ms" gives 4.2. Null, empty or text without a leading number gives NaN.
        /// </summary>
        internal static double ParseReading(string text)
        {
            if (text == null) return double.NaN;
            Match match = Regex.Match(text, @"^\s*[-+]?(\d+(\.\d+)?|\.\d+)");
            double value;
            return match.Success && double.TryParse(match.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : double.NaN;
        }

        /// <summary>
        /// Enabled entries in the Startup manager's list; null when the list cannot be read or is
        /// empty.
        /// </summary>
        internal static int? StartupEntryCount()
        {
            try
            {
                List<StartupEntry> entries = StartupManager.Load();
                if (entries == null || entries.Count == 0) return null;
                return entries.Count(e => e != null && e.Enabled);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Samples the CPU and disk 0 twice, one second apart; the first samples only set the
        /// baselines.
        /// </summary>
        private static void SampleCpuAndDisk(out string cpu, out string response, out string queue, out string diskSource)
        {
            cpu = response = queue = Unknown;
            diskSource = "Disk counters unavailable.";
            try
            {
                CpuMeter meter = new CpuMeter();
                using (DiskCounters disk = new DiskCounters())
                {
                    meter.Sample();
                    disk.Sample();
                    Thread.Sleep(1000);
                    cpu = meter.Sample() ?? Unknown;
                    string[] values = disk.Sample() ?? new string[0];
                    if (values.Length > 0) response = values[0];
                    if (values.Length > 1) queue = values[1];
                    if (values.Length > 2) diskSource = values[2];
                }
            }
            catch (Exception ex)
            {
                diskSource = "Readings failed: " + OptimizationEngine.OneLine(ex.Message);
            }
        }

        private static double SystemDriveFreePercent()
        {
            try
            {
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
                return drive.IsReady && drive.TotalSize > 0 ? drive.AvailableFreeSpace * 100.0 / drive.TotalSize : double.NaN;
            }
            catch (Exception) { return double.NaN; }
        }

        private static string Percent(double value)
        {
            return double.IsNaN(value) ? Unknown : value.ToString("0.0", CultureInfo.InvariantCulture) + "%";
        }

        private static int Count(params bool[] flags)
        {
            return flags.Count(f => f);
        }

        private static string Attention(int count)
        {
            return count == 0 ? "no items need attention" : count == 1 ? "1 item needs attention" : count + " items need attention";
        }
    }
}
