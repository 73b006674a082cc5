using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Flare
{
    /// <summary>
    /// One snapshot of the PC, serialized as-is into report-data.json; lowercase names are the
    /// keys readers of that file see. Nullable readings stay null when the platform did not
    /// report them, which the report shows as unavailable rather than zero.
    /// </summary>
    internal sealed class DiagnosticReport
    {
        public string collected { get; set; }
        public string machine { get; set; }
        public string os { get; set; }
        public string architecture { get; set; }
        public string lastBoot { get; set; }
        public int processors { get; set; }
        public double? cpuLoad { get; set; }
        public int? memoryLoad { get; set; }
        public long? memoryTotalBytes { get; set; }
        public long? memoryAvailableBytes { get; set; }
        public List<DiskResult> disks { get; set; }
        public List<AdapterResult> adapters { get; set; }
        public List<ProcessResult> processes { get; set; }
        public List<InstallationResult> recentInstallations { get; set; }
        public NetworkEvidence network { get; set; }
        public PeripheralEvidence peripherals { get; set; }
        public HardwareEvidence hardware { get; set; }
        public ServiceEvidence services { get; set; }
        public SecurityEvidence security { get; set; }
        public SupportContext context { get; set; }
        public List<string> unavailable { get; set; }
    }
    internal sealed class DiskResult { public string name { get; set; } public string label { get; set; } public string format { get; set; } public long totalBytes { get; set; } public long freeBytes { get; set; } }
    internal sealed class AdapterResult
    {
        public string name { get; set; } public string description { get; set; } public string type { get; set; } public string status { get; set; }
        public long? speedMbps { get; set; } public List<string> addresses { get; set; } public List<string> gateways { get; set; }
    }
    /// <summary>
    /// cpu is percent of the whole machine over the sample; the I/O rates cover file, device and
    /// network I/O as Windows counts it.
    /// </summary>
    internal sealed class ProcessResult
    {
        public string name { get; set; } public int pid { get; set; } public string title { get; set; }
        public double? cpu { get; set; } public long? memoryBytes { get; set; }
        public long? readBytesPerSecond { get; set; } public long? writeBytesPerSecond { get; set; }
    }
    internal sealed class SoftwareResult { public string name { get; set; } public string version { get; set; } public string publisher { get; set; } }
    /// <summary>
    /// installed is the text ChangeTimeline parses; a source containing "date only" tells it the
    /// day is known but not the time.
    /// </summary>
    internal sealed class InstallationResult { public string installed { get; set; } public string kind { get; set; } public string name { get; set; } public string source { get; set; } }

    internal static class ReportTime
    {
        /// <summary>
        /// A time element the report's script rewrites into the viewer's locale and zone. The
        /// datetime attribute is UTC with millisecond precision, the form every browser's Date
        /// parses; the text is the server's reading, kept if the script does not run. Blank values
        /// read "Unavailable" and unparseable ones are shown as given.
        /// </summary>
        internal static string Html(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Unavailable";
            DateTimeOffset when;
            if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out when)) return WebUtility.HtmlEncode(value);
            return "<time datetime='" + when.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) + "'>" +
                WebUtility.HtmlEncode(when.ToString("yyyy-MM-dd HH:mm:ss 'UTC'zzz", CultureInfo.InvariantCulture)) + "</time>";
        }
    }

    internal static class Diagnostics
    {
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessIoCounters(IntPtr process, out IoCounters counters);
        [StructLayout(LayoutKind.Sequential)] private struct IoCounters { public ulong reads, writes, others, readBytes, writeBytes, otherBytes; }

        /// <summary>
        /// Runs when the request form opens. The script collectors run in parallel with the process
        /// sample, so the whole snapshot takes about as long as the slowest collector (20 s).
        /// The subject-specific context is added later by ContextCollector.Enrich.
        /// </summary>
        internal static DiagnosticReport Collect()
        {
            DiagnosticReport r = new DiagnosticReport { collected = DateTime.UtcNow.ToString("o"), machine = Environment.MachineName, processors = Environment.ProcessorCount,
                architecture = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit", unavailable = new List<string>() };
            // The network collector adds its notes to unavailable; it is the only task that does
            // until all of them have finished.
            r.adapters = Adapters();
            Task<NetworkEvidence> network = Task.Run(() => NetworkCollector.Collect(r.adapters, r.unavailable));
            Task<PeripheralEvidence> peripherals = Task.Run(() => PeripheralCollector.Collect());
            Task<HardwareEvidence> hardware = Task.Run(() => HardwareCollector.Collect());
            Task<ServiceEvidence> services = Task.Run(() => ServiceCollector.Collect());
            Task<SecurityEvidence> security = Task.Run(() => SecurityCollector.Collect());
            Task<SupportContext> context = Task.Run(() => ContextCollector.Collect("basic"));
            List<string> notes = new List<string>();
            r.os = OperatingSystem();
            r.lastBoot = DateTime.UtcNow.AddSeconds(-System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency).ToString("o");
            Memory(r, notes);
            r.disks = Disks();
            r.processes = Processes(r, notes);
            List<SoftwareResult> related;
            r.recentInstallations = Installations(out related);
            r.network = network.Result; r.peripherals = peripherals.Result; r.hardware = hardware.Result;
            r.services = services.Result; r.security = security.Result; r.context = context.Result;
            if (r.peripherals.relatedSoftware == null) r.peripherals.relatedSoftware = related;
            // The report drops a section that holds nothing but its collector's notes, so every
            // collector's notes are also listed under the collection limitations.
            r.unavailable.AddRange(notes);
            foreach (List<string> more in new[] { r.peripherals.notes, r.hardware.notes, r.services.notes, r.security.notes, r.context.notes })
                if (more != null) r.unavailable.AddRange(more);
            return r;
        }

        private static string OperatingSystem()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    if (key != null && key.GetValue("ProductName") != null)
                        return key.GetValue("ProductName") + " " + key.GetValue("DisplayVersion", "") + " (build " + key.GetValue("CurrentBuild", "") + "." + key.GetValue("UBR", "") + ")";
            }
            catch { }
            return Environment.OSVersion.VersionString;
        }

        private static void Memory(DiagnosticReport r, List<string> notes)
        {
            // kernel32 is absent off Windows; the memory readings then stay unavailable.
            try
            {
                Native.MemoryStatus status = new Native.MemoryStatus { length = (uint)Marshal.SizeOf(typeof(Native.MemoryStatus)) };
                if (!Native.GlobalMemoryStatusEx(ref status)) throw new InvalidOperationException();
                r.memoryLoad = (int)status.load; r.memoryTotalBytes = (long)status.totalPhysical; r.memoryAvailableBytes = (long)status.availablePhysical;
            }
            catch { notes.Add("Memory status could not be collected."); }
        }

        private static List<DiskResult> Disks()
        {
            List<DiskResult> result = new List<DiskResult>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
                try { if (drive.DriveType == DriveType.Fixed && drive.IsReady) result.Add(new DiskResult { name = drive.Name, label = drive.VolumeLabel, format = drive.DriveFormat, totalBytes = drive.TotalSize, freeBytes = drive.AvailableFreeSpace }); }
                catch { }
            return result;
        }

        private static List<AdapterResult> Adapters()
        {
            List<AdapterResult> result = new List<AdapterResult>();
            try
            {
                foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (item.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    AdapterResult adapter = new AdapterResult { name = item.Name, description = item.Description, type = item.NetworkInterfaceType.ToString(), status = item.OperationalStatus.ToString(), addresses = new List<string>(), gateways = new List<string>() };
                    try { if (item.Speed > 0) adapter.speedMbps = item.Speed / 1000000; } catch { }
                    try
                    {
                        IPInterfaceProperties properties = item.GetIPProperties();
                        foreach (UnicastIPAddressInformation address in properties.UnicastAddresses) adapter.addresses.Add(address.Address.ToString());
                        // Only IPv4 gateways: the latency probes ping them as IPv4 literals.
                        foreach (GatewayIPAddressInformation gateway in properties.GatewayAddresses)
                            if (gateway.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !gateway.Address.Equals(IPAddress.Any)) adapter.gateways.Add(gateway.Address.ToString());
                    }
                    catch { }
                    result.Add(adapter);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Two readings one second apart give each process's CPU share and I/O rate. A process the
        /// user may not inspect keeps null readings instead of being dropped.
        /// </summary>
        private static List<ProcessResult> Processes(DiagnosticReport r, List<string> notes)
        {
            Dictionary<int, TimeSpan> cpu = new Dictionary<int, TimeSpan>();
            Dictionary<int, IoCounters> io = new Dictionary<int, IoCounters>();
            System.Diagnostics.Process[] first = System.Diagnostics.Process.GetProcesses();
            foreach (System.Diagnostics.Process p in first)
            {
                try { cpu[p.Id] = p.TotalProcessorTime; } catch { }
                IoCounters counters; if (Io(p, out counters)) io[p.Id] = counters;
                p.Dispose();
            }
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            Thread.Sleep(1000);
            List<ProcessResult> result = new List<ProcessResult>();
            double seconds = 0, total = 0; bool anyCpu = false;
            foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcesses())
            {
                if (seconds == 0) seconds = clock.Elapsed.TotalSeconds;
                ProcessResult item = new ProcessResult { pid = p.Id };
                try { item.name = p.ProcessName; } catch { item.name = "Process " + p.Id; }
                // Only a process with a main window has a title worth showing (Mono reports "null" otherwise).
                try { if (p.MainWindowHandle != IntPtr.Zero) item.title = p.MainWindowTitle; } catch { }
                try { item.memoryBytes = p.WorkingSet64; } catch { }
                try
                {
                    TimeSpan before;
                    if (cpu.TryGetValue(p.Id, out before)) { double used = (p.TotalProcessorTime - before).TotalSeconds; item.cpu = Math.Round(Math.Max(0, 100.0 * used / seconds / Environment.ProcessorCount), 1); total += item.cpu.Value; anyCpu = true; }
                }
                catch { }
                IoCounters earlier, now;
                if (io.TryGetValue(p.Id, out earlier) && Io(p, out now))
                {
                    item.readBytesPerSecond = (long)((now.readBytes - earlier.readBytes) / seconds);
                    item.writeBytesPerSecond = (long)((now.writeBytes - earlier.writeBytes) / seconds);
                }
                result.Add(item);
                p.Dispose();
            }
            if (anyCpu) r.cpuLoad = Math.Round(Math.Min(100, total), 1); else notes.Add("Processor load could not be collected.");
            if (io.Count == 0) notes.Add("Process I/O rates could not be collected.");
            result.Sort(delegate(ProcessResult a, ProcessResult b) { return (b.cpu ?? 0).CompareTo(a.cpu ?? 0) != 0 ? (b.cpu ?? 0).CompareTo(a.cpu ?? 0) : (b.memoryBytes ?? 0).CompareTo(a.memoryBytes ?? 0); });
            return result;
        }

        private static bool Io(System.Diagnostics.Process p, out IoCounters counters)
        {
            counters = new IoCounters();
            // kernel32 is absent off Windows and protected processes refuse the handle; both
            // leave the rate unavailable.
            try { return GetProcessIoCounters(p.Handle, out counters); } catch { return false; }
        }

        /// <summary>
        /// Programs and Features entries installed in the last 30 days, newest first. Windows keeps
        /// only the day (yyyyMMdd), so each is marked date only. Entries from printer and scanner
        /// vendors also go to the peripherals section as related software.
        /// </summary>
        private static List<InstallationResult> Installations(out List<SoftwareResult> related)
        {
            List<InstallationResult> result = new List<InstallationResult>();
            related = new List<SoftwareResult>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            DateTime cutoff = DateTime.Today.AddDays(-30);
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                foreach (string root in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                    try
                    {
                        using (RegistryKey uninstall = hive.OpenSubKey(root))
                            if (uninstall != null)
                                foreach (string name in uninstall.GetSubKeyNames())
                                    using (RegistryKey entry = uninstall.OpenSubKey(name))
                                    {
                                        string display = entry == null ? null : entry.GetValue("DisplayName") as string;
                                        if (string.IsNullOrWhiteSpace(display) || Equals(entry.GetValue("SystemComponent"), 1)) continue;
                                        string version = entry.GetValue("DisplayVersion") as string, publisher = entry.GetValue("Publisher") as string;
                                        if (!seen.Add(display + "|" + version)) continue;
                                        if (Regex.IsMatch(display + " " + publisher, @"(?i)print|scan|twain|hewlett|\bhp\b|epson|canon|brother|xerox|lexmark|ricoh|kyocera|konica|fujitsu|papercut"))
                                            related.Add(new SoftwareResult { name = display, version = version, publisher = publisher });
                                        DateTime day;
                                        if (DateTime.TryParseExact(entry.GetValue("InstallDate") as string, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day) && day >= cutoff && day <= DateTime.Today)
                                            result.Add(new InstallationResult { installed = day.ToString("yyyy-MM-dd"), kind = "App", name = display + (string.IsNullOrEmpty(version) ? "" : " " + version), source = "Programs and Features · date only" });
                                    }
                    }
                    catch { }
            result.Sort(delegate(InstallationResult a, InstallationResult b) { return string.CompareOrdinal(b.installed, a.installed); });
            return result;
        }
    }
}
