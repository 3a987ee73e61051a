# Removes what install.ps1 put in place: stops the agent, deletes app/, VERSION.txt, the consent
# record and copy, ads/ and this script; on Windows also shortcuts, the uninstall entry and the
# autostart value. settings.json and the logs stay. Takes the same flavor/override arguments.
# Exit 0 on success; on failure prints one line "Uninstall failed: <reason>" and exits 1.
param(
    [switch]$Quiet,
    [string]$Flavor = 'public',
    [string]$AdRegRoot = '',
    [string]$LocalAppData = '',
    [string]$DesktopDir = '',
    [string]$ProgramsDir = '',
    [string]$UninstallRegRoot = ''
)
$ErrorActionPreference = 'Stop'

# Names per flavor (FlavorProfile); UninstallKeyName equals RootDirName.
if ($Flavor.Trim() -eq 'dev') {
    $P = @{ Root = 'VallevelGameLauncherDev'; Name = '몬스타게임 런처 개발버전'; RunValue = 'VALLEVELGAME Launcher Dev'; ConsentLeaf = 'GameLauncherDev' }
} else {
    $P = @{ Root = 'VallevelGameLauncher'; Name = '몬스타게임 런처'; RunValue = 'VALLEVELGAME Launcher'; ConsentLeaf = 'GameLauncher' }
}

$onWindows = ($IsWindows -eq $true) -or ($env:OS -eq 'Windows_NT')
$sandbox = $LocalAppData.Trim() -ne ''
$local = if ($sandbox) { [IO.Path]::GetFullPath($LocalAppData.Trim()) } else { [Environment]::GetFolderPath('LocalApplicationData', 'DoNotVerify') }
$Root = Join-Path $local $P.Root
if ($AdRegRoot.Trim() -eq '' -and $env:VALLEVEL_AD_REG) { $AdRegRoot = $env:VALLEVEL_AD_REG }

function Log([string]$msg) {
    try { Add-Content -LiteralPath (Join-Path $Root 'install.log') -Value ((Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + ' ' + $msg) -Encoding UTF8 } catch { }
    if (-not $Quiet) { Write-Host $msg }
}

function RegPath([string]$key) {
    $key = $key.Trim()
    if ($key -match '^HK\w*:') { return $key.TrimEnd('\') }
    return 'HKCU:\' + $key.Trim('\')
}

# Kills the agent recorded in agent.pid ("pid;utcTicks") when the process still matches it,
# as install.ps1 does. Under mono the process is named "mono". Best effort: errors are ignored.
function StopAgent {
    $pidFile = Join-Path $Root 'agent.pid'
    if (-not (Test-Path -LiteralPath $pidFile)) { return }
    try {
        $parts = (Get-Content -LiteralPath $pidFile -Raw).Trim().Split(';')
        $proc = Get-Process -Id ([int]$parts[0]) -ErrorAction SilentlyContinue
        if ($proc -and $proc.Name -in 'ZenreTix', 'mono' -and
            [Math]::Abs($proc.StartTime.ToUniversalTime().Ticks - [long]$parts[1]) -le 20000000) {
            Stop-Process -Id $proc.Id -Force
            $proc.WaitForExit(5000) | Out-Null
            Log "stopped agent (pid $($proc.Id))"
        }
        Remove-Item -LiteralPath $pidFile -Force
    } catch { }
}

try {
    Log "uninstall from $Root"
    StopAgent

    foreach ($item in 'app', 'ads', 'VERSION.txt', 'ad-consent.txt', 'install-consent.txt', 'agent.log', 'uninstall.ps1') {
        $path = Join-Path $Root $item
        if (Test-Path -LiteralPath $path) { Remove-Item -LiteralPath $path -Recurse -Force }
    }
    Log "removed app, ads, VERSION.txt, consent files"

    if ($onWindows) {
        $desk = if ($DesktopDir.Trim()) { $DesktopDir.Trim() } else { [Environment]::GetFolderPath('DesktopDirectory', 'DoNotVerify') }
        $progs = if ($ProgramsDir.Trim()) { $ProgramsDir.Trim() } else { [Environment]::GetFolderPath('Programs', 'DoNotVerify') }
        foreach ($dir in $desk, $progs) {
            Remove-Item -LiteralPath (Join-Path $dir "$($P.Name).lnk") -Force -ErrorAction SilentlyContinue
        }
        $uninstBase = if ($UninstallRegRoot.Trim()) { RegPath $UninstallRegRoot } else { 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall' }
        Remove-Item -LiteralPath "$uninstBase\$($P.Root)" -Recurse -Force -ErrorAction SilentlyContinue

        # Consent key and autostart value, where AdKeys.Resolve keeps them (file mode has neither).
        $regBase = $null
        if ($AdRegRoot.Trim() -ne '') {
            $regBase = RegPath $AdRegRoot; $runKey = "$regBase\Run"
        } elseif (-not $sandbox) {
            $regBase = 'HKCU:\Software\VALLEVEL'; $runKey = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run'
        }
        if ($regBase) {
            Remove-Item -LiteralPath "$regBase\$($P.ConsentLeaf)" -Recurse -Force -ErrorAction SilentlyContinue
            Remove-ItemProperty -LiteralPath $runKey -Name $P.RunValue -Force -ErrorAction SilentlyContinue
        }
        Log "removed shortcuts, uninstall entry, consent key and autostart"
    }

    Log "uninstall done"
    exit 0
} catch {
    $reason = ($_.Exception.Message -replace '\s+', ' ').Trim()
    try { Add-Content -LiteralPath (Join-Path $Root 'install.log') -Value ((Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + " uninstall failed: $reason") -Encoding UTF8 } catch { }
    Write-Host "Uninstall failed: $reason"
    exit 1
}
