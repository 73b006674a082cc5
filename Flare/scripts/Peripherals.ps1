# Prints one JSON object for PeripheralCollector: print spooler and WIA service state, printer
# queues with job metadata (no titles, owners or content), peripheral devices and their recent
# arrival/removal/install dates, WIA and TWAIN registrations and recent print/device events.
$ErrorActionPreference = 'SilentlyContinue'
$notes = @()
$now = Get-Date
$services = @()
foreach ($s in @(Get-Service Spooler, stisvc)) { $services += [ordered]@{ name = [string]$s.Name; status = [string]$s.Status } }
$printers = @()
try {
    foreach ($p in @(Get-CimInstance Win32_Printer -ErrorAction Stop)) {
        $queue = Get-Printer -Name $p.Name; $port = Get-PrinterPort -Name $p.PortName; $driver = Get-PrinterDriver -Name $p.DriverName | Select-Object -First 1
        $v = [uint64]$driver.DriverVersion
        $jobs = @()
        foreach ($j in @(Get-PrintJob -PrinterName $p.Name | Select-Object -First 50)) {
            $jobs += [ordered]@{ id = [int]$j.Id; totalPages = [int]$j.TotalPages; pagesPrinted = [int]$j.PagesPrinted; status = [string]$j.JobStatus
                submitted = $(if ($j.SubmittedTime) { $j.SubmittedTime.ToUniversalTime().ToString('o') } else { $null })
                ageMinutes = $(if ($j.SubmittedTime) { [math]::Round(($now - $j.SubmittedTime).TotalMinutes, 1) } else { $null }); bytes = [long]$j.Size }
        }
        $printers += [ordered]@{ name = [string]$p.Name; driver = [string]$p.DriverName; driverVersion = $(if ($driver) { '{0}.{1}.{2}.{3}' -f (($v -shr 48) -band 0xffff), (($v -shr 32) -band 0xffff), (($v -shr 16) -band 0xffff), ($v -band 0xffff) } else { '' })
            port = [string]$p.PortName; address = [string]$port.PrinterHostAddress; server = [string]$p.ServerName; queueStatus = [string]$queue.PrinterStatus
            default = [bool]$p.Default; offline = [bool]$p.WorkOffline; shared = [bool]$p.Shared; statusCode = [int]$p.PrinterStatus; errorCode = [int]$p.DetectedErrorState
            portNumber = [int]$port.PortNumber; jobs = @($jobs) }
    }
} catch { $notes += 'Printer queues could not be read.' }
$devices = @(); $changes = @()
try {
    $peripheral = 'Printer', 'PrintQueue', 'Image', 'SmartCardReader', 'Camera', 'USB', 'HIDClass', 'Keyboard', 'Mouse', 'Bluetooth', 'Monitor', 'MEDIA', 'WPD'
    $found = @(Get-PnpDevice -ErrorAction Stop | Where-Object { $peripheral -contains $_.Class -or [int]$_.ConfigManagerErrorCode -ne 0 } | Select-Object -First 300)
    $drivers = @{}; foreach ($d in @(Get-CimInstance Win32_PnPSignedDriver)) { if ($d.DeviceID) { $drivers[[string]$d.DeviceID] = $d } }
    foreach ($d in $found) {
        $drv = $drivers[[string]$d.InstanceId]
        $devices += [ordered]@{ name = [string]$d.FriendlyName; deviceClass = [string]$d.Class; id = [string]$d.InstanceId; status = [string]$d.Status
            driver = [string]$drv.DriverVersion; provider = [string]$drv.DriverProviderName; present = $d.Present; problem = [int]$d.ConfigManagerErrorCode }
    }
    $names = @{}; foreach ($d in $found) { $names[[string]$d.InstanceId] = [string]$d.FriendlyName }
    $actions = @{ DEVPKEY_Device_InstallDate = 'Installed'; DEVPKEY_Device_LastArrivalDate = 'Connected'; DEVPKEY_Device_LastRemovalDate = 'Removed' }
    $ids = @($found | ForEach-Object { $_.InstanceId })
    if ($ids.Count -gt 0) {
        foreach ($x in @(Get-PnpDeviceProperty -InstanceId $ids -KeyName DEVPKEY_Device_InstallDate, DEVPKEY_Device_LastArrivalDate, DEVPKEY_Device_LastRemovalDate)) {
            if ($x.Data -is [datetime] -and $x.Data -gt $now.AddDays(-30)) {
                $changes += [ordered]@{ name = $names[[string]$x.InstanceId]; action = $actions[[string]$x.KeyName]; time = $x.Data.ToUniversalTime().ToString('o'); source = [string]$x.KeyName }
            }
        }
    }
} catch { $notes += 'Peripheral devices could not be read.' }
$wia = @()
try {
    foreach ($w in @((New-Object -ComObject WIA.DeviceManager).DeviceInfos)) {
        $wia += [ordered]@{ name = [string]$w.Properties.Item('Name').Value; description = [string]$w.Properties.Item('Description').Value; manufacturer = [string]$w.Properties.Item('Manufacturer').Value
            port = [string]$w.Properties.Item('Port').Value; type = [int]$w.Type }
    }
} catch { $notes += 'WIA registrations could not be read.' }
$twain = @()
foreach ($folder in 'twain_32', 'twain_64') {
    foreach ($f in @(Get-ChildItem (Join-Path $env:WINDIR $folder) -Recurse -Filter *.ds)) {
        $twain += [ordered]@{ name = [string]$f.BaseName; path = [string]$f.FullName; version = [string]$f.VersionInfo.FileVersion; architecture = "$folder folder" }
    }
}
$events = @()
foreach ($log in 'Microsoft-Windows-PrintService/Admin', 'Microsoft-Windows-Kernel-PnP/Configuration') {
    $filter = @{ LogName = $log; StartTime = $now.AddDays(-7) }
    if ($log -like '*PrintService*') { $filter.Level = 1, 2, 3 }
    try {
        foreach ($e in @(Get-WinEvent -FilterHashtable $filter -MaxEvents 25 -ErrorAction Stop)) {
            # Print events keep only their record number: their text can name documents.
            $context = if ($log -like '*Kernel-PnP*') { [string]$e.Properties[0].Value } else { "Record $($e.RecordId)" }
            $events += [ordered]@{ time = $e.TimeCreated.ToUniversalTime().ToString('o'); provider = [string]$e.ProviderName; level = [string]$e.LevelDisplayName; context = $context; id = [int]$e.Id }
        }
    } catch { if ($_.FullyQualifiedErrorId -notlike 'NoMatchingEventsFound*') { $notes += "Events from $log could not be read." } }
}
[ordered]@{ collected = $now.ToUniversalTime().ToString('o'); services = @($services); printers = @($printers); devices = @($devices); changes = @($changes); wia = @($wia)
    twain = @($twain); events = @($events); notes = @($notes) } | ConvertTo-Json -Depth 6 -Compress
