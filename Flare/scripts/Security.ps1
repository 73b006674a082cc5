# Prints one JSON object for SecurityCollector: Defender status, antivirus products registered with
# Security Center, effective firewall profiles and the last day's Defender warnings and errors.
# Security Center health itself is read by the collector.
$ErrorActionPreference = 'SilentlyContinue'
$notes = @()
$defender = $null
try {
    $m = Get-MpComputerStatus -ErrorAction Stop
    $defender = [ordered]@{ mode = [string]$m.AMRunningMode; service = $m.AMServiceEnabled; antivirus = $m.AntivirusEnabled; realtime = $m.RealTimeProtectionEnabled
        behavior = $m.BehaviorMonitorEnabled; tamper = $m.IsTamperProtected; reboot = $m.RebootRequired; signatures = [string]$m.AntivirusSignatureVersion
        ageDays = $m.AntivirusSignatureAge; updated = $(if ($m.AntivirusSignatureLastUpdated) { $m.AntivirusSignatureLastUpdated.ToUniversalTime().ToString('o') } else { $null })
        engine = [string]$m.AMEngineVersion; product = [string]$m.AMProductVersion }
} catch { $notes += 'Microsoft Defender status could not be read.' }
$antivirus = @()
foreach ($a in @(Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntiVirusProduct)) { $antivirus += [ordered]@{ name = [string]$a.displayName; registeredState = [long]$a.productState } }
$firewalls = @()
try {
    # A profile is active when a connected network uses that category.
    $active = @(Get-NetConnectionProfile | ForEach-Object { if ([string]$_.NetworkCategory -eq 'DomainAuthenticated') { 'Domain' } else { [string]$_.NetworkCategory } })
    foreach ($f in @(Get-NetFirewallProfile -PolicyStore ActiveStore -ErrorAction Stop)) {
        $firewalls += [ordered]@{ name = [string]$f.Name; enabled = [string]$f.Enabled; active = ($active -contains [string]$f.Name); inbound = [string]$f.DefaultInboundAction; outbound = [string]$f.DefaultOutboundAction }
    }
} catch { $notes += 'Firewall profiles could not be read.' }
$events = @()
try {
    foreach ($e in @(Get-WinEvent -FilterHashtable @{ LogName = 'Microsoft-Windows-Windows Defender/Operational'; Level = 1, 2, 3; StartTime = (Get-Date).AddHours(-24) } -MaxEvents 15 -ErrorAction Stop)) {
        $events += [ordered]@{ time = $e.TimeCreated.ToUniversalTime().ToString('o'); provider = [string]$e.ProviderName; id = [int]$e.Id; level = [string]$e.LevelDisplayName; message = ([string]$e.Message -split "`n")[0].Trim() }
    }
} catch { if ($_.FullyQualifiedErrorId -notlike 'NoMatchingEventsFound*') { $notes += 'Defender events could not be read.' } }
[ordered]@{ collected = (Get-Date).ToUniversalTime().ToString('o'); defender = $defender; antivirus = @($antivirus); firewalls = @($firewalls); events = @($events); notes = @($notes) } | ConvertTo-Json -Depth 5 -Compress
