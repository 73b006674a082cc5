# Prints one JSON object for ServiceCollector: automatic services that are not running (delayed and
# trigger-start ones excluded) and the last day's Service Control Manager failures.
$ErrorActionPreference = 'SilentlyContinue'
$notes = @()
$issues = @()
foreach ($s in @(Get-CimInstance Win32_Service -Filter "StartMode='Auto' AND State<>'Running'")) {
    $key = "HKLM:\SYSTEM\CurrentControlSet\Services\$($s.Name)"
    if ((Get-ItemProperty $key).DelayedAutostart -eq 1 -or (Test-Path "$key\TriggerInfo")) { continue }
    $issues += [ordered]@{ name = [string]$s.Name; display = [string]$s.DisplayName; state = [string]$s.State; start = [string]$s.StartMode
        exitCode = [long]$s.ExitCode; serviceExitCode = [long]$s.ServiceSpecificExitCode; reason = 'Automatic start but not running' }
}
$events = @()
try {
    $filter = @{ LogName = 'System'; ProviderName = 'Service Control Manager'; Id = 7000, 7001, 7009, 7011, 7022, 7023, 7024, 7031, 7034; StartTime = (Get-Date).AddHours(-24) }
    foreach ($e in @(Get-WinEvent -FilterHashtable $filter -MaxEvents 20 -ErrorAction Stop)) {
        $events += [ordered]@{ time = $e.TimeCreated.ToUniversalTime().ToString('o'); provider = [string]$e.ProviderName; id = [int]$e.Id; level = [string]$e.LevelDisplayName; message = [string]$e.Message }
    }
} catch { if ($_.FullyQualifiedErrorId -notlike 'NoMatchingEventsFound*') { $notes += 'Service Control Manager events could not be read.' } }
[ordered]@{ collected = (Get-Date).ToUniversalTime().ToString('o'); issues = @($issues); events = @($events); notes = @($notes) } | ConvertTo-Json -Depth 5 -Compress
