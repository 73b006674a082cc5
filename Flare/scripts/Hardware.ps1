# Prints one JSON object for HardwareCollector: storage health and reliability counters, SMART
# predictions, disk states, devices with problem codes, batteries, ACPI thermal zones and the last
# day's hardware and storage events. Readings Windows does not give stay null.
$ErrorActionPreference = 'SilentlyContinue'
$notes = @()
$drives = @()
try {
    foreach ($d in @(Get-PhysicalDisk -ErrorAction Stop)) {
        $c = $d | Get-StorageReliabilityCounter
        $drives += [ordered]@{ name = [string]$d.FriendlyName; id = [string]$d.DeviceId; media = [string]$d.MediaType; bus = [string]$d.BusType; sizeBytes = [long]$d.Size
            health = [string]$d.HealthStatus; operational = ($d.OperationalStatus -join ', '); firmware = [string]$d.FirmwareVersion
            counterStatus = $(if ($c) { 'Reliability counters returned' } else { 'Reliability counters unavailable' })
            temperature = $c.Temperature; wear = $c.Wear; powerOnHours = $c.PowerOnHours; readErrors = $c.ReadErrorsTotal; readUncorrected = $c.ReadErrorsUncorrected
            writeErrors = $c.WriteErrorsTotal; writeUncorrected = $c.WriteErrorsUncorrected; readLatencyMax = $c.ReadLatencyMax; writeLatencyMax = $c.WriteLatencyMax; flushLatencyMax = $c.FlushLatencyMax }
    }
} catch { $notes += 'Physical disk health could not be read.' }
$smart = @(); $smartStatus = 'Unavailable'
try {
    foreach ($s in @(Get-CimInstance -Namespace root/wmi -ClassName MSStorageDriver_FailurePredictStatus -ErrorAction Stop)) {
        $smart += [ordered]@{ instance = [string]$s.InstanceName; active = [bool]$s.Active; predictsFailure = [bool]$s.PredictFailure; reason = [int]$s.Reason }
    }
    $smartStatus = "$($smart.Count) failure-prediction records returned"
} catch { $smartStatus = 'Unavailable (not supported or access denied)' }
$diskStates = @()
foreach ($d in @(Get-Disk)) {
    $diskStates += [ordered]@{ number = [int]$d.Number; name = [string]$d.FriendlyName; bus = [string]$d.BusType; health = [string]$d.HealthStatus; operational = ($d.OperationalStatus -join ', ')
        offline = [bool]$d.IsOffline; readOnly = [bool]$d.IsReadOnly; partition = [string]$d.PartitionStyle }
}
$devices = @()
try {
    foreach ($d in @(Get-PnpDevice -ErrorAction Stop | Where-Object { [int]$_.ConfigManagerErrorCode -ne 0 } | Select-Object -First 100)) {
        $devices += [ordered]@{ name = [string]$d.FriendlyName; deviceClass = [string]$d.Class; id = [string]$d.InstanceId; present = $d.Present; code = [int]$d.ConfigManagerErrorCode; status = [string]$d.Status }
    }
} catch { $notes += 'Device problem codes could not be read.' }
$batteries = @()
$design = @(Get-CimInstance -Namespace root/wmi -ClassName BatteryStaticData)
$full = @(Get-CimInstance -Namespace root/wmi -ClassName BatteryFullChargedCapacity)
$i = 0
foreach ($b in @(Get-CimInstance Win32_Battery)) {
    $batteries += [ordered]@{ name = [string]$b.Name; charge = $b.EstimatedChargeRemaining; status = [int]$b.BatteryStatus; designCapacity = $design[$i].DesignedCapacity; fullCapacity = $full[$i].FullChargedCapacity }
    $i++
}
$thermals = @(); $thermalStatus = 'Unavailable'
try {
    foreach ($t in @(Get-CimInstance -Namespace root/wmi -ClassName MSAcpi_ThermalZoneTemperature -ErrorAction Stop)) {
        $thermals += [ordered]@{ name = [string]$t.InstanceName; celsius = [math]::Round($t.CurrentTemperature / 10 - 273.15, 1) }
    }
    $thermalStatus = 'ACPI thermal zones'
} catch { $thermalStatus = 'Unavailable (no ACPI thermal zone exposed or access denied)' }
$events = @()
try {
    $filter = @{ LogName = 'System'; ProviderName = 'Microsoft-Windows-WHEA-Logger', 'disk', 'Ntfs', 'Microsoft-Windows-Ntfs', 'stornvme', 'storahci', 'volmgr'; Level = 1, 2, 3; StartTime = (Get-Date).AddHours(-24) }
    foreach ($e in @(Get-WinEvent -FilterHashtable $filter -MaxEvents 20 -ErrorAction Stop)) {
        $events += [ordered]@{ time = $e.TimeCreated.ToUniversalTime().ToString('o'); provider = [string]$e.ProviderName; id = [int]$e.Id; level = [string]$e.LevelDisplayName; message = [string]$e.Message }
    }
} catch { if ($_.FullyQualifiedErrorId -notlike 'NoMatchingEventsFound*') { $notes += 'Hardware and storage events could not be read.' } }
[ordered]@{ collected = (Get-Date).ToUniversalTime().ToString('o'); smartStatus = $smartStatus; thermalStatus = $thermalStatus; drives = @($drives); smart = @($smart); diskStates = @($diskStates)
    devices = @($devices); batteries = @($batteries); thermals = @($thermals); events = @($events); notes = @($notes) } | ConvertTo-Json -Depth 5 -Compress
