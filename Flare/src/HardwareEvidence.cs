/*
 * Plain data holders for a hardware-health snapshot: one root object with summary status strings,
 * lists of per-drive, SMART, disk, device, battery, thermal and event records, and free-text
 * notes. No member carries logic, and every property is a public get/set with no default value.
 */
using System.Collections.Generic;

namespace Flare
{
    internal sealed class HardwareEvidence
    {
        /// <summary>
        /// Kept as a string and never parsed here, so no timestamp format is enforced by this type.
        /// </summary>
        public string collected { get; set; }
        public string smartStatus { get; set; }
        public string thermalStatus { get; set; }
        /// <summary>
        /// Nothing initializes these lists, so each starts null; code reading a partly filled
        /// instance must check before iterating.
        /// </summary>
        public List<DriveHealth> drives { get; set; }
        public List<SmartHealth> smart { get; set; }
        public List<DiskState> diskStates { get; set; }
        public List<DeviceHealth> devices { get; set; }
        public List<BatteryHealth> batteries { get; set; }
        public List<ThermalHealth> thermals { get; set; }
        public List<HardwareEvent> events { get; set; }
        public List<string> notes { get; set; }
    }
    /// <summary>
    /// The nullable readings let a value that was never reported stay null instead of showing as 0,
    /// while sizeBytes has no such distinction and defaults to 0.
    /// </summary>
    internal sealed class DriveHealth { public string name { get; set; } public string id { get; set; } public string media { get; set; } public string bus { get; set; } public long sizeBytes { get; set; } public string health { get; set; } public string operational { get; set; } public string firmware { get; set; } public string counterStatus { get; set; } public int? temperature { get; set; } public int? wear { get; set; } public long? powerOnHours { get; set; } public long? readErrors { get; set; } public long? readUncorrected { get; set; } public long? writeErrors { get; set; } public long? writeUncorrected { get; set; } public long? readLatencyMax { get; set; } public long? writeLatencyMax { get; set; } public long? flushLatencyMax { get; set; } }
    internal sealed class SmartHealth { public string instance { get; set; } public bool active { get; set; } public bool predictsFailure { get; set; } public int reason { get; set; } }
    internal sealed class DiskState { public int number { get; set; } public string name { get; set; } public string bus { get; set; } public string health { get; set; } public string operational { get; set; } public bool offline { get; set; } public bool readOnly { get; set; } public string partition { get; set; } }
    /// <summary>
    /// present is tri-state: null means presence is unknown, which is different from false.
    /// </summary>
    internal sealed class DeviceHealth { public string name { get; set; } public string deviceClass { get; set; } public string id { get; set; } public bool? present { get; set; } public int code { get; set; } public string status { get; set; } }
    /// <summary>
    /// status is a raw integer with no mapping here; charge and the capacities are nullable so a
    /// missing value stays distinct from 0.
    /// </summary>
    internal sealed class BatteryHealth { public string name { get; set; } public int? charge { get; set; } public int status { get; set; } public long? designCapacity { get; set; } public long? fullCapacity { get; set; } }
    internal sealed class ThermalHealth { public string name { get; set; } public double celsius { get; set; } }
    internal sealed class HardwareEvent { public string time { get; set; } public string provider { get; set; } public int id { get; set; } public string level { get; set; } public string message { get; set; } }
}
