# Prints one JSON object for NetworkCollector: raw "netsh wlan show interfaces" text (parsed in
# C#), Windows VPN profiles for the user and the machine, and up to 80 IPv4 routes.
$ErrorActionPreference = 'SilentlyContinue'
$notes = @()
$wifi = (netsh.exe wlan show interfaces | Out-String)
$vpns = @()
foreach ($scope in 'Current user', 'All users') {
    try {
        $list = if ($scope -eq 'All users') { Get-VpnConnection -AllUserConnection -ErrorAction Stop } else { Get-VpnConnection -ErrorAction Stop }
        foreach ($v in @($list)) { $vpns += [ordered]@{ name = [string]$v.Name; server = [string]$v.ServerAddress; status = [string]$v.ConnectionStatus; tunnel = [string]$v.TunnelType; split = [bool]$v.SplitTunneling; scope = $scope } }
    } catch { $notes += "VPN profiles ($scope) could not be read." }
}
$routes = @()
try {
    foreach ($r in @(Get-NetRoute -AddressFamily IPv4 -ErrorAction Stop | Sort-Object RouteMetric | Select-Object -First 80)) {
        $routes += [ordered]@{ destination = [string]$r.DestinationPrefix; nextHop = [string]$r.NextHop; adapter = [string]$r.InterfaceAlias; metric = [int]$r.RouteMetric }
    }
} catch { $notes += 'IPv4 routes could not be read.' }
[ordered]@{ wifi = $wifi; vpns = @($vpns); routes = @($routes); notes = @($notes) } | ConvertTo-Json -Depth 4 -Compress
