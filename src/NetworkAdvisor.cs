/*
 * Turns one set of network measurements into four findings, each with an area, a level of OK,
 * Attention, Action or Unknown, the evidence and advice. Analyze passes the input to one helper
 * per area in a fixed order. Each helper checks for failure first, then a millisecond threshold,
 * and otherwise falls back to OK. Every row is built through Row, and every time is printed
 * through Ms, so the output does not depend on the machine's culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PcMaintenance {
    /// <summary>Rule-based network guidance from measurements already collected.</summary>
    internal static class NetworkAdvisor {
        // Attention thresholds in milliseconds.
        internal const double DnsAttentionMs = 300;
        /// <summary>
        /// Comparisons use &gt;=, so a time exactly on a threshold, such as 150 ms, already counts
        /// as Attention.
        /// </summary>
        internal const double TcpAttentionMs = 150;
        internal const double HttpsAttentionMs = 2000;

        /// <summary>
        /// Always returns exactly four rows, in adapter, DNS, TCP, HTTPS order, whatever was
        /// measured.
        /// </summary>
        internal static List<HealthFinding> Analyze(NetworkInput input) {
            // A null input is replaced by a fresh instance so the helpers below can read its
            // members without their own null checks.
            if (input == null) {
                input = new NetworkInput();
            }
            return new List<HealthFinding> {
                AdapterFinding(input.ActiveAdapters),
                DnsFinding(input),
                TcpFinding(input.TcpConnectMilliseconds),
                HttpsFinding(input)
            };
        }

        private static HealthFinding Row(string area, string level, string evidence, string advice) {
            return new HealthFinding { Area = area, Level = level, Evidence = evidence, Advice = advice };
        }

        /// <summary>
        /// Rounds to whole milliseconds with invariant formatting, so 149.4 becomes "149 ms" and no
        /// locale decimal separator appears.
        /// </summary>
        private static string Ms(double value) {
            return value.ToString("0", CultureInfo.InvariantCulture) + " ms";
        }

        private static HealthFinding AdapterFinding(int active) {
            // Zero and negative counts both give Action.
            if (active <= 0) {
                return Row("Network adapter", "Action", "No adapter reports an active link.", "Connect Wi-Fi or Ethernet, then run the check again.");
            }
            return Row("Network adapter", "OK", active.ToString(CultureInfo.InvariantCulture) + " adapter(s) with an active link.", "No action needed.");
        }

        private static HealthFinding DnsFinding(NetworkInput input) {
            // A failed lookup is reported before any timing, so it outranks a slow lookup.
            if (!input.DnsResolved) {
                return Row("DNS lookup", "Action", "The test host name could not be resolved.", "Check the DNS server in the adapter settings, then run ipconfig /flushdns from an administrator Command Prompt.");
            }
            if (input.DnsMilliseconds.HasValue && input.DnsMilliseconds.Value >= DnsAttentionMs) {
                return Row("DNS lookup", "Attention", "Name lookup took " + Ms(input.DnsMilliseconds.Value) + " (attention level " + Ms(DnsAttentionMs) + ").", "Slow lookups often come from the DNS server. Try another resolver in the adapter settings.");
            }
            // When no timing was recorded, a successful lookup is still OK and the evidence just
            // leaves out the time.
            string evidence = "Name lookup succeeded" + (input.DnsMilliseconds.HasValue ? " in " + Ms(input.DnsMilliseconds.Value) : "") + ".";
            return Row("DNS lookup", "OK", evidence, "No action needed.");
        }

        private static HealthFinding TcpFinding(double? milliseconds) {
            // A missing time means the test did not finish, which gives Unknown rather than
            // Action.
            if (!milliseconds.HasValue) {
                return Row("TCP latency", "Unknown", "The connection test did not finish.", "No conclusion drawn.");
            }
            if (milliseconds.Value >= TcpAttentionMs) {
                return Row("TCP latency", "Attention", "Connection set-up took " + Ms(milliseconds.Value) + " (attention level " + Ms(TcpAttentionMs) + ").", "Close large downloads or streams, and check the Wi-Fi signal or the cable.");
            }
            return Row("TCP latency", "OK", "Connection set-up took " + Ms(milliseconds.Value) + ".", "No action needed.");
        }

        private static HealthFinding HttpsFinding(NetworkInput input) {
            // Null means the request did not finish, which is kept apart from a request that
            // finished without a response.
            if (!input.HttpsReachable.HasValue) {
                return Row("HTTPS", "Unknown", "The secure web request did not finish.", "No conclusion drawn.");
            }
            if (!input.HttpsReachable.Value) {
                // When DNS also failed, the advice sends the user to fix DNS first instead of
                // checking the firewall, proxy or clock.
                string advice = input.DnsResolved
                    ? "Check any firewall, proxy or security software that inspects HTTPS traffic, and confirm the system clock is correct."
                    : "Name lookup is failing, so fix DNS first, then run the check again.";
                return Row("HTTPS", "Action", "No secure web response was received.", advice);
            }
            // A missing status code prints as 0 here, and the time is added only when it was
            // measured.
            string evidence = "HTTP status " + input.HttpsStatus.GetValueOrDefault().ToString(CultureInfo.InvariantCulture) + " received" + (input.HttpsMilliseconds.HasValue ? " in " + Ms(input.HttpsMilliseconds.Value) : "") + ".";
            // A slow response keeps the same evidence and appends the threshold, so 2500 ms gives
            // Attention with "attention level 2000 ms".
            if (input.HttpsMilliseconds.HasValue && input.HttpsMilliseconds.Value >= HttpsAttentionMs) {
                return Row("HTTPS", "Attention", evidence + " Slow (attention level " + Ms(HttpsAttentionMs) + ").", "Pages may feel slow. Check whether other devices or apps are using most of the bandwidth.");
            }
            return Row("HTTPS", "OK", evidence, "No action needed.");
        }
    }
}
