/*
 * Collects a point-in-time network snapshot and renders it as an HTML report section. Collect
 * starts ICMP latency probes to up to two gateways and to the external targets, plus one
 * traceroute, all on the thread pool. While those run, it runs an embedded PowerShell script that
 * returns VPN, route and raw Wi-Fi text as JSON. It then waits for every probe before returning.
 * ParseWifi turns the raw text into records, Measure feeds Finish to compute statistics, and Html
 * reads the finished NetworkEvidence together with the adapter list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Flare
{
    /// <summary>
    /// Root of the snapshot; timestamps are round-trip ("o") UTC strings. Collect creates every
    /// list up front, so Html can iterate them without null checks even when collection fails.
    /// </summary>
    sealed class NetworkEvidence
    {
        public string collected { get; set; } public string wifiStatus { get; set; } public string wifiRaw { get; set; }
        public List<WifiEvidence> wifi { get; set; } public List<VpnEvidence> vpns { get; set; }
        public List<RouteEvidence> routes { get; set; } public List<LatencyEvidence> latency { get; set; }
        public TraceEvidence trace { get; set; }
    }
    sealed class WifiEvidence
    {
        public string name { get; set; } public string state { get; set; } public string ssid { get; set; }
        public string bssid { get; set; } public string radio { get; set; } public string band { get; set; }
        public string channel { get; set; } public int? signal { get; set; }
        public string receive { get; set; } public string transmit { get; set; }
    }
    sealed class VpnEvidence { public string name { get; set; } public string server { get; set; } public string status { get; set; } public string tunnel { get; set; } public bool split { get; set; } public string scope { get; set; } }
    sealed class RouteEvidence { public string destination { get; set; } public string nextHop { get; set; } public string adapter { get; set; } public int metric { get; set; } }
    /// <summary>
    /// Shape of the JSON printed by the embedded script; wifi carries unparsed command text that
    /// ParseWifi breaks into records.
    /// </summary>
    sealed class NetworkPayload { public List<VpnEvidence> vpns { get; set; } public List<RouteEvidence> routes { get; set; } public string wifi { get; set; } public List<string> notes { get; set; } }
    /// <summary>
    /// The nullable statistics stay null when no probe was sent or no reply arrived, and Html shows
    /// them as "Unavailable" or a dash.
    /// </summary>
    sealed class LatencyEvidence
    {
        public string target { get; set; } public string label { get; set; } public string started { get; set; } public string finished { get; set; }
        public int requested { get; set; } public int sent { get; set; } public int received { get; set; } public int errors { get; set; }
        public double? loss { get; set; } public double? minimum { get; set; } public double? average { get; set; } public double? maximum { get; set; } public double? variation { get; set; }
    }
    sealed class TraceEvidence
    {
        public string target { get; set; } public string started { get; set; } public string finished { get; set; } public string status { get; set; }
        public List<TraceHop> hops { get; set; }
    }
    sealed class TraceHop
    {
        public int hop { get; set; } public string address { get; set; } public string status { get; set; } public long? milliseconds { get; set; }
    }
    static class NetworkCollector
    {
        /// <summary>
        /// Appends any script notes, or a single failure note, to the caller's notes list; the
        /// returned evidence always has latency results and a trace, whether or not the script
        /// succeeds.
        /// </summary>
        internal static NetworkEvidence Collect(List<AdapterResult> adapters, List<string> notes)
        {
            NetworkEvidence result = new NetworkEvidence { collected = DateTime.UtcNow.ToString("o"), wifiStatus = "Unavailable", wifi = new List<WifiEvidence>(), vpns = new List<VpnEvidence>(), routes = new List<RouteEvidence>(), latency = new List<LatencyEvidence>() };
            List<Task<LatencyEvidence>> latencyTasks = new List<Task<LatencyEvidence>>();
            // Shared across all adapters, so a gateway listed by two adapters is probed once.
            // Because Count is checked before Add, at most two gateways are probed in total.
            HashSet<string> gateways = new HashSet<string>();
            foreach (AdapterResult adapter in adapters)
            {
                // Only adapters whose status is exactly "Up" contribute gateways.
                if (adapter.status != "Up") continue;
                foreach (string gateway in adapter.gateways)
                    if (gateways.Count < 2 && gateways.Add(gateway)) { string label = "Gateway · " + adapter.name; latencyTasks.Add(Task.Run(() => Measure(gateway, label))); }
            }
            // FLARE_PROBE_TARGETS (comma-separated) replaces the external targets; its first entry is also traced.
            string[] external = Array.ConvertAll((Environment.GetEnvironmentVariable("FLARE_PROBE_TARGETS") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), t => t.Trim()); if (external.Length == 0) external = new[] { "1.1.1.1", "8.8.8.8" };
            // Each target gets its own task; with the default targets and two gateways, four
            // Measure runs overlap.
            foreach (string target in external) latencyTasks.Add(Task.Run(() => Measure(target, "External ICMP")));
            // Traces only the first external target, so an override list decides which host is
            // traced.
            Task<TraceEvidence> traceTask = Task.Run(() => Trace(external[0]));
            // Any failure in this block, from a missing resource to a non-zero exit or bad JSON,
            // lands in the single catch. vpns and routes then stay empty and wifiStatus stays
            // "Unavailable".
            try
            {
                string script;
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Flare.Network.ps1"))
                    if (stream == null) throw new InvalidOperationException();
                    else using (StreamReader reader = new StreamReader(stream)) script = reader.ReadToEnd();
                // -EncodedCommand expects Base64 of UTF-16LE text, which is why Encoding.Unicode
                // is used; passing the script this way avoids quoting it on the command line.
                using (Process process = Process.Start(new ProcessStartInfo(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    // Reading starts before waiting so the child cannot stall on a full output
                    // pipe while WaitForExit blocks.
                    Task<string> output = process.StandardOutput.ReadToEndAsync(); process.StandardError.ReadToEndAsync();
                    // The 12-second limit matches the wording of the failure note; a kill error is
                    // ignored so the timeout still propagates.
                    if (!process.WaitForExit(12000)) { try { process.Kill(); } catch { } throw new TimeoutException(); }
                    if (process.ExitCode != 0) throw new InvalidOperationException();
                    NetworkPayload data = new JavaScriptSerializer().Deserialize<NetworkPayload>(output.Result);
                    // A null list in the JSON keeps the empty list created earlier rather than
                    // overwriting it with null.
                    result.vpns = data.vpns ?? result.vpns; result.routes = data.routes ?? result.routes; result.wifiRaw = data.wifi;
                    result.wifi = ParseWifi(data.wifi); result.wifiStatus = result.wifi.Count > 0 ? "Interface details returned" : "No structured Wi-Fi details returned";
                    if (data.notes != null) notes.AddRange(data.notes);
                }
            }
            catch { notes.Add("Wi-Fi/VPN details unavailable or exceeded the 12-second collection limit."); }
            // Blocks until each probe finishes; results keep task order, so gateways come first,
            // then external targets in the configured order.
            foreach (Task<LatencyEvidence> task in latencyTasks) result.latency.Add(task.Result);
            result.trace = traceTask.Result;
            return result;
        }

        /// <summary>
        /// TTL-limited ICMP traceroute that stops at the first reply from the target itself, at the
        /// first local exception, or after 20 hops.
        /// </summary>
        internal static TraceEvidence Trace(string target)
        {
            // Stays "Hop limit reached" when no break occurs.
            TraceEvidence result = new TraceEvidence { target = target, started = DateTime.UtcNow.ToString("o"), status = "Hop limit reached", hops = new List<TraceHop>() };
            using (Ping ping = new Ping())
                for (int ttl = 1; ttl <= 20; ttl++)
                {
                    TraceHop hop = new TraceHop { hop = ttl }; Stopwatch stopwatch = Stopwatch.StartNew();
                    try
                    {
                        // The TTL rises by one each pass. A 400 ms timeout and a 32-byte zero
                        // payload with fragmentation allowed give at most about 8 seconds of
                        // waiting over 20 silent hops. A target that is not an IP literal makes
                        // Parse throw on the first hop.
                        PingReply reply = ping.Send(IPAddress.Parse(target), 400, new byte[32], new PingOptions(ttl, false));
                        hop.status = reply.Status.ToString();
                        // The time is the stopwatch span around Send, not reply.RoundtripTime;
                        // hops that time out keep a null address and time.
                        if (reply.Status == IPStatus.Success || reply.Status == IPStatus.TtlExpired) { hop.address = reply.Address == null ? null : reply.Address.ToString(); hop.milliseconds = stopwatch.ElapsedMilliseconds; }
                        result.hops.Add(hop);
                        // Success from an address other than the target does not end the trace.
                        if (reply.Status == IPStatus.Success && hop.address == target) { result.status = "Destination reached"; break; }
                    }
                    catch { hop.status = "Local probe error"; result.hops.Add(hop); result.status = "Probe unavailable"; break; }
                }
            result.finished = DateTime.UtcNow.ToString("o"); return result;
        }

        /// <summary>
        /// Ten sequential pings per target with a 500 ms timeout and a 150 ms gap between them, so
        /// one target takes between 1.35 s (all fast replies) and 6.35 s (all timeouts).
        /// </summary>
        internal static LatencyEvidence Measure(string target, string label)
        {
            LatencyEvidence result = new LatencyEvidence { target = target, label = label, requested = 10, started = DateTime.UtcNow.ToString("o") };
            List<long> replies = new List<long>(); List<double> variations = new List<double>(); long? previous = null;
            using (Ping ping = new Ping())
            for (int index = 0; index < result.requested; index++)
            {
                try
                {
                    // sent is counted only after Send returns, so a thrown probe counts as an
                    // error and not as a lost packet. A non-IP target therefore ends with sent 0,
                    // errors 10 and a null loss.
                    PingReply reply = ping.Send(IPAddress.Parse(target), 500); result.sent++;
                    if (reply.Status == IPStatus.Success)
                    {
                        result.received++; replies.Add(reply.RoundtripTime);
                        // previous is cleared after any failure, so variation only compares
                        // back-to-back successes. For replies 20, 26, timeout, 30, 27 the
                        // differences are 6 and 3, giving a variation of 4.5.
                        if (previous.HasValue) variations.Add(Math.Abs((double)reply.RoundtripTime - previous.Value));
                        previous = reply.RoundtripTime;
                    }
                    else previous = null;
                }
                catch { result.errors++; previous = null; }
                // No sleep after the final probe.
                if (index + 1 < result.requested) Thread.Sleep(150);
            }
            Finish(result, replies, variations); return result;
        }
        /// <summary>
        /// Turns the raw counts into rounded summary statistics and stamps the finish time.
        /// </summary>
        internal static void Finish(LatencyEvidence result, List<long> replies, List<double> variations)
        {
            // Example: 10 sent and 8 received gives 20.0; errors do not enter the denominator.
            if (result.sent > 0) result.loss = Math.Round(100.0 * (result.sent - result.received) / result.sent, 1);
            // For replies 20, 26, 30 and 27 the minimum is 20, the maximum is 30 and the average
            // is 103 / 4 = 25.75, which rounds to 25.8.
            if (replies.Count > 0) { long low = long.MaxValue, high = 0, total = 0; foreach (long value in replies) { low = Math.Min(low, value); high = Math.Max(high, value); total += value; } result.minimum = low; result.maximum = high; result.average = Math.Round((double)total / replies.Count, 1); }
            if (variations.Count > 0) { double total = 0; foreach (double value in variations) total += value; result.variation = Math.Round(total / variations.Count, 1); }
            result.finished = DateTime.UtcNow.ToString("o");
        }

        /// <summary>
        /// Parses "Key : Value" text into one record per "Name" line; lines before the first Name
        /// are ignored. Keys are matched against English labels only, so output in another language
        /// yields an empty list.
        /// </summary>
        internal static List<WifiEvidence> ParseWifi(string raw)
        {
            List<WifiEvidence> result = new List<WifiEvidence>(); WifiEvidence current = null;
            foreach (string line in (raw ?? "").Split('\n'))
            {
                // Splitting at the first colon keeps colon-containing values such as BSSIDs whole,
                // and Trim removes any trailing carriage return.
                int split = line.IndexOf(':'); if (split < 0) continue;
                string key = line.Substring(0, split).Trim(), value = line.Substring(split + 1).Trim(); int number;
                // A new record starts on each Name key, and later keys fill that record until the
                // next Name.
                if (key == "Name") { current = new WifiEvidence { name = value }; result.Add(current); } if (current == null) continue;
                switch (key)
                {
                    case "State": current.state = value; break;
                    case "SSID": current.ssid = value; break;
                    case "BSSID": current.bssid = value; break;
                    case "Radio type": current.radio = value; break;
                    case "Band": current.band = value; break;
                    case "Channel": current.channel = value; break;
                    case "Receive rate (Mbps)": current.receive = value; break;
                    case "Transmit rate (Mbps)": current.transmit = value; break;
                    // "87%" becomes 87; values that do not parse or fall outside 0–100 leave
                    // signal null.
                    case "Signal": if (int.TryParse(value.TrimEnd('%'), out number) && number >= 0 && number <= 100) current.signal = number; break;
                }
            }
            return result;
        }

        /// <summary>
        /// Encodes any value for HTML, with null becoming an empty string; every text field passes
        /// through it.
        /// </summary>
        static string H(object value) { return WebUtility.HtmlEncode(value == null ? "" : value.ToString()); }
        /// <summary>
        /// Shows a dash for missing timings.
        /// </summary>
        static string Ms(double? value) { return value.HasValue ? H(value.Value) + " ms" : "—"; }
        /// <summary>
        /// Builds the network section in a fixed order: latency, Wi-Fi, traceroute, VPN, adapters,
        /// then routes. Lists and rows are printed in the order Collect stored them.
        /// </summary>
        internal static string Html(NetworkEvidence result, List<AdapterResult> adapters)
        {
            // A null snapshot yields a short placeholder section instead of an empty table.
            if (result == null) return "<section id=network><h3>Network health</h3><p class=empty>Additional network evidence was not collected in this snapshot.</p></section>";
            StringBuilder report = new StringBuilder("<section id=network><h3>Network health</h3><p class=muted>Collected " + ReportTime.Html(result.collected) + ". Short samples describe this moment; they do not establish long-term connection quality.</p><h3>Packet loss & latency</h3><p class=muted>Ten ICMP probes per target, 500 ms timeout, 150 ms between probes. Targets run in parallel over Windows routing (including any active VPN). Missing ICMP replies can reflect firewall policy or rate limiting. These are endpoint samples, not a route trace.</p><div class=table-wrap><table><thead><tr><th>Target</th><th>Replies</th><th>No-reply rate</th><th>Min / average / max</th><th>RTT variation</th><th>Sample time</th></tr></thead><tbody>");
            foreach (LatencyEvidence sample in result.latency)
            {
                // A row is flagged only for partial loss; a target with no replies at all (loss
                // 100, received 0) is not marked as a warning.
                report.Append("<tr class='" + ((sample.loss ?? 0) > 0 && sample.received > 0 ? "warning" : "") + "'><td>" + H(sample.label) + "<small>" + H(sample.target) + "</small></td><td>" + sample.received + " / " + sample.sent + "<small>" + sample.errors + " local probe errors</small></td><td>" + (sample.loss.HasValue ? H(sample.loss) + "%" : "Unavailable") + "</td><td>" + Ms(sample.minimum) + " / " + Ms(sample.average) + " / " + Ms(sample.maximum) + "</td><td>" + Ms(sample.variation) + "</td><td>" + ReportTime.Html(sample.started) + "<small>Finished " + ReportTime.Html(sample.finished) + "</small></td></tr>");
            }
            report.Append("</tbody></table></div><p class=muted>RTT variation is the mean absolute difference between consecutive successful replies. Local errors are excluded from the no-reply percentage.</p><h3>Wi-Fi connection</h3><p class=muted>" + H(result.wifiStatus) + ". Signal is Windows-reported quality (%), not dBm. Link rates are negotiated speeds, not measured throughput.</p>");
            if (result.wifi.Count == 0) report.Append("<p class=empty>No Wi-Fi connection details available. This can mean no wireless adapter, a stopped WLAN service, restricted location permissions or an unsupported output language.</p>");
            else
            {
                report.Append("<div class=table-wrap><table><thead><tr><th>Adapter / state</th><th>Network</th><th>Signal</th><th>Radio / band / channel</th><th>Receive / transmit</th></tr></thead><tbody>");
                // A missing signal counts as 100, so only a reported quality below 50 is flagged.
                foreach (WifiEvidence wifi in result.wifi)
                    report.Append("<tr class='" + ((wifi.signal ?? 100) < 50 ? "warning" : "") + "'><td>" + H(wifi.name) + "<small>" + H(wifi.state) + "</small></td><td>" + H(wifi.ssid) + "<small>" + H(wifi.bssid) + "</small></td><td>" + (wifi.signal.HasValue ? H(wifi.signal) + "%<meter min=0 max=100 value='" + wifi.signal + "'></meter>" : "Unavailable") + "</td><td>" + H(wifi.radio) + "<small>" + H(wifi.band) + " · Channel " + H(wifi.channel) + "</small></td><td>" + H(wifi.receive) + " / " + H(wifi.transmit) + " Mbps</td></tr>");
                report.Append("</tbody></table></div>");
            }
            // Raw command text is shown only when at least one record was parsed.
            if (result.wifi.Count > 0 && !string.IsNullOrWhiteSpace(result.wifiRaw)) report.Append("<details class=event-detail><summary>Windows Wi-Fi command output</summary><pre>" + H(result.wifiRaw) + "</pre></details>");
            // Skipped when trace is null; the hop rows use a dash for an unknown address or time.
            if (result.trace != null) report.Append("<details open class=data-section><summary>Traceroute <small>" + H(result.trace.target) + " · " + H(result.trace.status) + "</small></summary><p class=muted>One ICMP probe per hop, up to 20 hops, 400 ms timeout. Response times are measured probe elapsed time. No reply can mean filtering or a slow response; a later responding hop demonstrates the route continues. Different probes can take different paths. VPNs and virtual networking can hide or synthesize hops. This is not MTR loss sampling.</p><p class=muted>Started " + ReportTime.Html(result.trace.started) + " · Finished " + ReportTime.Html(result.trace.finished) + "</p><table><thead><tr><th>Hop</th><th>Address</th><th>Response time</th><th>Result</th></tr></thead><tbody>" + string.Join("", Array.ConvertAll(result.trace.hops.ToArray(), hop => "<tr><td>" + hop.hop + "</td><td>" + H(hop.address ?? "—") + "</td><td>" + (hop.milliseconds.HasValue ? H(hop.milliseconds) + " ms" : "—") + "</td><td>" + H(hop.status) + "</td></tr>")) + "</tbody></table></details>");
            report.Append("<h3>VPN connections</h3><p class=muted>Built-in Windows VPN profiles in current-user and machine scope. Third-party clients may not register here; their interfaces appear below. An adapter name alone does not prove a VPN is connected.</p>");
            if (result.vpns.Count == 0) report.Append("<p class=empty>No Windows VPN profiles returned. Check collection limitations and tunnel interfaces before concluding no VPN is in use.</p>");
            else
            {
                report.Append("<div class=table-wrap><table><thead><tr><th>Connection / scope</th><th>Status</th><th>Server</th><th>Tunnel</th><th>Routing mode</th></tr></thead><tbody>");
                foreach (VpnEvidence vpn in result.vpns) report.Append("<tr><td>" + H(vpn.name) + "<small>" + H(vpn.scope) + "</small></td><td>" + H(vpn.status) + "</td><td>" + H(vpn.server) + "</td><td>" + H(vpn.tunnel) + "</td><td>" + (vpn.split ? "Split tunneling enabled" : "Split tunneling disabled") + "</td></tr>");
                report.Append("</tbody></table></div>");
            }
            report.Append("<details class=data-section><summary>Adapter & tunnel context</summary><table><thead><tr><th>Interface</th><th>Type / status</th><th>Link speed</th><th>Addresses</th></tr></thead><tbody>");
            foreach (AdapterResult adapter in adapters) report.Append("<tr><td>" + H(adapter.name) + "<small>" + H(adapter.description) + "</small></td><td>" + H(adapter.type) + " / " + H(adapter.status) + "</td><td>" + (adapter.speedMbps.HasValue ? H(adapter.speedMbps) + " Mbps" : "Unavailable") + "</td><td>" + H(string.Join(", ", adapter.addresses)) + "</td></tr>");
            report.Append("</tbody></table></details><details class=data-section><summary>IPv4 routes <small>Up to 80 · lowest route metric first</small></summary><p class=muted>Includes physical and tunnel interfaces. Selection also depends on prefix length and interface metric; route metric alone does not determine the chosen path.</p><table><thead><tr><th>Destination</th><th>Next hop</th><th>Interface</th><th>Route metric</th></tr></thead><tbody>");
            foreach (RouteEvidence route in result.routes) report.Append("<tr><td>" + H(route.destination) + "</td><td>" + H(route.nextHop) + "</td><td>" + H(route.adapter) + "</td><td>" + route.metric + "</td></tr>");
            return report.Append("</tbody></table></details></section>").ToString();
        }
    }
}
