# Prints Windows troubleshooting context for ContextCollector, one JSON object per line: a group
# {id, title, description, headers, rows} or a {note}. Every cell is a string; event rows start with
# the UTC time and a description, which the change timeline reads. "basic" runs when the request
# window opens; a subject mode runs at submission and adds only its own groups; "extended" runs all.
$ErrorActionPreference = 'SilentlyContinue'
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false
$mode = '#MODE#'
$now = Get-Date
function Wants($name) { $mode -eq 'extended' -or $mode -eq $name }
function Note($text) { [ordered]@{ note = $text } | ConvertTo-Json -Compress }
function Emit($id, $title, $description, $headers, $rows) {
    if ($rows.Count -gt 0) { [ordered]@{ id = $id; title = $title; description = $description; headers = @($headers); rows = @($rows) } | ConvertTo-Json -Depth 4 -Compress }
}
function Events($id, $title, $description, $filter) {
    $filter.StartTime = $now.AddDays(-10)
    $rows = New-Object System.Collections.ArrayList
    try {
        foreach ($e in @(Get-WinEvent -FilterHashtable $filter -MaxEvents 20 -ErrorAction Stop)) {
            [void]$rows.Add([string[]]@($e.TimeCreated.ToUniversalTime().ToString('o'), ("$($e.ProviderName) $($e.Id): " + ([string]$e.Message -split "`n")[0].Trim())))
        }
    } catch { if ($_.FullyQualifiedErrorId -notlike 'NoMatchingEventsFound*') { Note "$title could not be read." } }
    Emit $id $title $description @('Time', 'Event') $rows
}
function Tcp($target, $port) {
    try { $null = [System.Net.Dns]::GetHostAddresses($target) } catch { return 'Query failed' }
    $client = New-Object System.Net.Sockets.TcpClient
    try {
        $attempt = $client.BeginConnect($target, $port, $null, $null)
        if (-not $attempt.AsyncWaitHandle.WaitOne(1000)) { return 'TCP timeout' }
        $client.EndConnect($attempt); 'TCP connected'
    } catch { 'TCP connection failed' } finally { $client.Close() }
}
function Reachability($id, $title, $description, $targets) {
    $rows = New-Object System.Collections.ArrayList
    foreach ($t in $targets) { [void]$rows.Add([string[]]@($t[0], "$($t[1])", (Tcp $t[0] $t[1]))) }
    Emit $id $title $description @('Target', 'Port', 'Result') $rows
}

if (Wants 'basic') {
    Events 'restarts' 'Unexpected restarts' 'Unexpected shutdowns and stop errors in the last 10 days.' @{ LogName = 'System'; ProviderName = 'Microsoft-Windows-Kernel-Power', 'EventLog', 'Microsoft-Windows-WER-SystemErrorReporting'; Id = 41, 1001, 6008 }
    $rows = New-Object System.Collections.ArrayList
    if (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending') { [void]$rows.Add([string[]]@('Component servicing', 'Restart pending')) }
    if (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired') { [void]$rows.Add([string[]]@('Windows Update', 'Restart required')) }
    if ((Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager').PendingFileRenameOperations) { [void]$rows.Add([string[]]@('Pending file operations', 'Restart pending')) }
    Emit 'reboot' 'Pending restart' 'Windows reports work that completes only after a restart.' @('Source', 'State') $rows
    $states = 'Unlicensed', 'Licensed', 'Out-of-box grace', 'Out-of-tolerance grace', 'Non-genuine grace', 'Notification', 'Extended grace'
    $rows = New-Object System.Collections.ArrayList
    foreach ($p in @(Get-CimInstance SoftwareLicensingProduct -Filter "PartialProductKey IS NOT NULL AND ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f'")) { [void]$rows.Add([string[]]@([string]$p.Name, $states[[int]$p.LicenseStatus])) }
    Emit 'activation' 'Windows activation' 'License state of the installed Windows edition.' @('Product', 'State') $rows
    $rows = New-Object System.Collections.ArrayList
    try {
        foreach ($e in @(Get-WinEvent -FilterHashtable @{ LogName = 'Application'; ProviderName = 'Application Error', 'Application Hang'; Id = 1000, 1002; StartTime = $now.AddDays(-10) } -MaxEvents 20 -ErrorAction Stop)) {
            [void]$rows.Add([string[]]@($e.TimeCreated.ToUniversalTime().ToString('o'), $(if ($e.Id -eq 1002) { "Hang: $($e.Properties[0].Value)" } else { "Crash: $($e.Properties[0].Value)" }), $(if ($e.Id -eq 1000) { "Module $($e.Properties[3].Value)" } else { '' })))
        }
    } catch { if ($_.FullyQualifiedErrorId -notlike 'NoMatchingEventsFound*') { Note 'Application crashes could not be read.' } }
    Emit 'crashes-apps' 'Application crashes & hangs' 'Application Error and Application Hang records in the last 10 days.' @('Time', 'Application', 'Detail') $rows
    Events 'update-errors' 'Windows Update failures' 'Update installation failures in the last 10 days.' @{ LogName = 'System'; ProviderName = 'Microsoft-Windows-WindowsUpdateClient'; Id = 20 }
}
if (Wants 'performance') {
    $m = Get-CimInstance Win32_PerfFormattedData_PerfOS_Memory
    $rows = New-Object System.Collections.ArrayList
    if ($m) {
        [void]$rows.Add([string[]]@('PercentCommittedBytesInUse', ([double]$m.PercentCommittedBytesInUse).ToString([Globalization.CultureInfo]::InvariantCulture)))
        [void]$rows.Add([string[]]@('CommittedMB', ([math]::Round($m.CommittedBytes / 1MB)).ToString()))
        [void]$rows.Add([string[]]@('CommitLimitMB', ([math]::Round($m.CommitLimit / 1MB)).ToString()))
        [void]$rows.Add([string[]]@('AvailableMB', ([string]$m.AvailableMBytes)))
    }
    Emit 'memory-commit' 'Memory commit' 'Committed virtual memory against the commit limit (RAM plus page file).' @('Counter', 'Value') $rows
    Events 'memory-errors' 'Low memory warnings' 'Resource exhaustion records in the last 10 days.' @{ LogName = 'System'; ProviderName = 'Microsoft-Windows-Resource-Exhaustion-Detector'; Id = 2004 }
    Events 'display-errors' 'Display driver resets' 'Display driver stopped responding and recovered, last 10 days.' @{ LogName = 'System'; ProviderName = 'Display'; Id = 4101 }
}
if (Wants 'application') {
    Reachability 'office-connectivity' 'Microsoft 365 reachability' 'DNS lookup and a TCP connection on port 443; no sign-in is attempted.' @(@('outlook.office365.com', 443), @('login.microsoftonline.com', 443), @('teams.microsoft.com', 443))
    $rows = New-Object System.Collections.ArrayList
    foreach ($t in @(Get-ScheduledTask | Where-Object { $_.State -ne 'Disabled' } | Get-ScheduledTaskInfo | Where-Object { $_.LastRunTime -gt $now.AddDays(-10) -and 0, 267009, 267011 -notcontains $_.LastTaskResult } | Select-Object -First 20)) {
        [void]$rows.Add([string[]]@($t.LastRunTime.ToUniversalTime().ToString('o'), "$($t.TaskPath)$($t.TaskName)", ('0x{0:X8}' -f $t.LastTaskResult)))
    }
    Emit 'task-results' 'Scheduled task failures' 'Enabled tasks whose last run in the last 10 days returned an error.' @('Last run', 'Task', 'Result') $rows
}
if (Wants 'network') {
    $rows = New-Object System.Collections.ArrayList
    try { $r = Invoke-WebRequest 'https://www.msftconnecttest.com/connecttest.txt' -UseBasicParsing -TimeoutSec 5 -ErrorAction Stop; $result = "HTTP $([int]$r.StatusCode)" }
    catch { $result = $(if ($_.Exception.Response) { "HTTP $([int]$_.Exception.Response.StatusCode)" } else { "Connection error: $($_.Exception.Message)" }) }
    [void]$rows.Add([string[]]@('https://www.msftconnecttest.com/', $result))
    Emit 'https' 'HTTPS check' 'One HTTPS request to the Windows connectivity test page.' @('Address', 'Result') $rows
    $rows = New-Object System.Collections.ArrayList
    foreach ($s in @(Get-SmbMapping)) { [void]$rows.Add([string[]]@([string]$s.LocalPath, [string]$s.RemotePath, [string]$s.Status)) }
    Emit 'shares' 'Mapped drives' 'Network drive mappings of this user.' @('Drive', 'Share', 'Status') $rows
    Events 'share-errors' 'File share connection errors' 'SMB client connectivity errors in the last 10 days.' @{ LogName = 'Microsoft-Windows-SMBClient/Connectivity'; Level = 2 }
    Events 'tls-errors' 'TLS errors' 'Schannel errors in the last 10 days.' @{ LogName = 'System'; ProviderName = 'Schannel'; Level = 2 }
}
if (Wants 'authentication') {
    $rows = New-Object System.Collections.ArrayList
    [void]$rows.Add([string[]]@('Local time', $now.ToUniversalTime().ToString('o')))
    [void]$rows.Add([string[]]@('Time source', ((w32tm.exe /query /source) -join ' ').Trim()))
    Emit 'clock' 'Clock' 'Sign-in fails when the clock is more than a few minutes off.' @('Setting', 'Value') $rows
    if ($env:USERDNSDOMAIN) {
        $dcs = @(Resolve-DnsName "_ldap._tcp.dc._msdcs.$($env:USERDNSDOMAIN)" -Type SRV | Where-Object { $_.NameTarget } | Select-Object -First 3)
        if ($dcs.Count -eq 0) { Emit 'auth-connectivity' 'Domain controller reachability' 'Domain controller lookup and LDAP port.' @('Target', 'Port', 'Result') @(, [string[]]@($env:USERDNSDOMAIN, '389', 'Query failed')) }
        else { Reachability 'auth-connectivity' 'Domain controller reachability' 'Domain controller lookup and LDAP port.' @($dcs | ForEach-Object { , @($_.NameTarget, 389) }) }
    }
    Events 'logon-errors' 'Domain logon errors' 'Netlogon and Kerberos errors in the last 10 days.' @{ LogName = 'System'; ProviderName = 'NETLOGON', 'Microsoft-Windows-Security-Kerberos'; Level = 2 }
    Events 'profile-errors' 'User profile errors' 'User profile service errors in the last 10 days.' @{ LogName = 'Application'; ProviderName = 'Microsoft-Windows-User Profiles Service'; Level = 2 }
}
if (Wants 'printing') {
    $targets = @()
    foreach ($p in @(Get-Printer | Select-Object -First 10)) {
        $port = Get-PrinterPort -Name $p.PortName
        if ($port.PrinterHostAddress) { $targets += , @([string]$port.PrinterHostAddress, $(if ($port.PortNumber) { [int]$port.PortNumber } else { 9100 })) }
    }
    Reachability 'printer-connectivity' 'Network printer reachability' 'DNS lookup and a TCP connection to each network printer port; nothing is printed.' $targets
}
