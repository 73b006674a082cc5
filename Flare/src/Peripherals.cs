/*
 * Data shapes for a snapshot of printers, print jobs, devices, device changes, scanners, services
 * and related events, grouped under PeripheralEvidence. Nullable members distinguish values that
 * were not reported from zero or false.
 */
using System.Collections.Generic;

namespace Flare
{
    /// <summary>
    /// Root container; each list holds one category of evidence, and notes carries free-text
    /// remarks alongside them.
    /// </summary>
    sealed class PeripheralEvidence
    {
        public string collected { get; set; } public List<PeripheralService> services { get; set; }
        public List<PrinterEvidence> printers { get; set; } public List<DeviceEvidence> devices { get; set; }
        public List<DeviceChange> changes { get; set; } public List<ScannerEvidence> wia { get; set; }
        public List<TwainEvidence> twain { get; set; } public List<PeripheralEvent> events { get; set; }
        public List<string> notes { get; set; } public List<SoftwareResult> relatedSoftware { get; set; }
    }
    sealed class PeripheralService { public string name { get; set; } public string status { get; set; } }
    sealed class PrinterEvidence
    {
        public string name { get; set; } public string driver { get; set; } public string driverVersion { get; set; } public string port { get; set; } public string address { get; set; } public string server { get; set; } public string queueStatus { get; set; }
        /// <summary>
        /// The @ prefix lets a property be named with the C# keyword default.
        /// </summary>
        public bool @default { get; set; } public bool offline { get; set; } public bool shared { get; set; }
        /// <summary>
        /// Each printer carries its own queued jobs.
        /// </summary>
        public int statusCode { get; set; } public int errorCode { get; set; } public int portNumber { get; set; } public List<PrintJobEvidence> jobs { get; set; }
    }
    /// <summary>
    /// ageMinutes is nullable, so a job with no computed age stays distinct from a job aged zero
    /// minutes.
    /// </summary>
    sealed class PrintJobEvidence { public int id { get; set; } public int totalPages { get; set; } public int pagesPrinted { get; set; } public string status { get; set; } public string submitted { get; set; } public double? ageMinutes { get; set; } public long bytes { get; set; } }
    /// <summary>
    /// present and problem are nullable, so an unreported value is not read as false or as code
    /// zero.
    /// </summary>
    sealed class DeviceEvidence { public string name { get; set; } public string deviceClass { get; set; } public string id { get; set; } public string status { get; set; } public string driver { get; set; } public string provider { get; set; } public bool? present { get; set; } public int? problem { get; set; } }
    sealed class DeviceChange { public string name { get; set; } public string action { get; set; } public string time { get; set; } public string source { get; set; } }
    sealed class ScannerEvidence { public string name { get; set; } public string description { get; set; } public string manufacturer { get; set; } public string port { get; set; } public int type { get; set; } }
    sealed class TwainEvidence { public string name { get; set; } public string path { get; set; } public string version { get; set; } public string architecture { get; set; } }
    sealed class PeripheralEvent { public string time { get; set; } public string provider { get; set; } public string level { get; set; } public string context { get; set; } public int id { get; set; } }
}
