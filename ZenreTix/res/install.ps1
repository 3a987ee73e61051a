# Installs the launcher payload that sits next to this script (app/, VERSION.txt, uninstall.ps1)
# into <LocalAppData>/<RootDirName>. Run by SelfInstaller with the arguments of InstallScriptArgs.
# Exit 0 on success; on failure prints one line "Install failed: <reason>" and exits 1.
param(
    [switch]$Quiet,
    [string]$Flavor = 'public',
    [switch]$AdConsent,
    [string]$AdConsentMethod = '',
    [switch]$NoAgent,
    [string]$AdRegRoot = '',
    [string]$LocalAppData = '',
    [string]$DesktopDir = '',
    [string]$ProgramsDir = '',
    [string]$UninstallRegRoot = ''
)
$ErrorActionPreference = 'Stop'

# Names per flavor (FlavorProfile). Name = product name, shortcut file name and uninstall DisplayName.
$dev = $Flavor.Trim() -eq 'dev'
if ($dev) {
    $P = @{ Root = 'VallevelGameLauncherDev'; Name = '몬스타게임 런처 개발버전'; RunValue = 'VALLEVELGAME Launcher Dev'; ConsentLeaf = 'GameLauncherDev' }
} else {
    $P = @{ Root = 'VallevelGameLauncher'; Name = '몬스타게임 런처'; RunValue = 'VALLEVELGAME Launcher'; ConsentLeaf = 'GameLauncher' }
}

$onWindows = ($IsWindows -eq $true) -or ($env:OS -eq 'Windows_NT')
# Same layout as SetupPaths: Root = <LocalAppData>/<RootDirName>, AppDir = Root/app.
$sandbox = $LocalAppData.Trim() -ne ''
$local = if ($sandbox) { [IO.Path]::GetFullPath($LocalAppData.Trim()) } else { [Environment]::GetFolderPath('LocalApplicationData', 'DoNotVerify') }
$Root = Join-Path $local $P.Root
$AppDir = Join-Path $Root 'app'
$Exe = Join-Path $AppDir 'ZenreTix.exe'
$src = $PSScriptRoot
if ($AdRegRoot.Trim() -eq '' -and $env:VALLEVEL_AD_REG) { $AdRegRoot = $env:VALLEVEL_AD_REG }

function Log([string]$msg) {
    try { Add-Content -LiteralPath (Join-Path $Root 'install.log') -Value ((Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + ' ' + $msg) -Encoding UTF8 } catch { }
    if (-not $Quiet) { Write-Host $msg }
}

# "Software\X" or "HKCU:\Software\X" -> a registry provider path.
function RegPath([string]$key) {
    $key = $key.Trim()
    if ($key -match '^HK\w*:') { return $key.TrimEnd('\') }
    return 'HKCU:\' + $key.Trim('\')
}

function SetReg([string]$key, [string]$name, $value) {
    # New-Item -Force would wipe an existing key's values, so create only when missing.
    if (-not (Test-Path -LiteralPath $key)) { New-Item -Path $key -Force | Out-Null }
    Set-ItemProperty -LiteralPath $key -Name $name -Value $value
}

# Quotes a command-line argument; trailing backslashes are doubled so they do not escape the
# closing quote.
function Quote([string]$s) { '"' + ($s -replace '\\+$', '$0$0') + '"' }

# Kills the agent recorded in agent.pid ("pid;utcTicks") when the process still matches it.
# Under mono the process is named "mono". Best effort: errors are ignored.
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
    foreach ($f in 'app/ZenreTix.exe', 'app/ui/index.html', 'VERSION.txt', 'uninstall.ps1') {
        if (-not (Test-Path -LiteralPath (Join-Path $src $f))) { throw "payload file missing: $f" }
    }
    $version = (Get-Content -LiteralPath (Join-Path $src 'VERSION.txt') -Raw).Trim()
    New-Item -ItemType Directory -Path $Root -Force | Out-Null
    Log "install v$version to $Root (flavor $(if ($dev) { 'dev' } else { 'public' }), sandbox $sandbox)"

    # Files: app/ is replaced as a whole; VERSION.txt and uninstall.ps1 go to the root.
    StopAgent
    if (Test-Path -LiteralPath $AppDir) { Remove-Item -LiteralPath $AppDir -Recurse -Force }
    Copy-Item -LiteralPath (Join-Path $src 'app') -Destination $AppDir -Recurse -Force
    Copy-Item -LiteralPath (Join-Path $src 'VERSION.txt') -Destination (Join-Path $Root 'VERSION.txt') -Force
    Copy-Item -LiteralPath (Join-Path $src 'uninstall.ps1') -Destination (Join-Path $Root 'uninstall.ps1') -Force
    Log "copied app, VERSION.txt, uninstall.ps1"

    # Where consent and autostart live, as AdKeys.Resolve decides: test key, file, or real registry.
    $regBase = $null
    if ($onWindows -and $AdRegRoot.Trim() -ne '') {
        $regBase = RegPath $AdRegRoot; $runKey = "$regBase\Run"
    } elseif ($onWindows -and -not $sandbox) {
        $regBase = 'HKCU:\Software\VALLEVEL'; $runKey = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run'
    }

    if ($AdConsent) {
        $now = Get-Date
        $value = '1;' + $now.ToString('yyyy-MM-dd HH:mm', [Globalization.CultureInfo]::InvariantCulture)
        if ($AdConsentMethod) { $value += ";$AdConsentMethod" }
        $utf8 = New-Object Text.UTF8Encoding $false
        if ($regBase) {
            SetReg "$regBase\$($P.ConsentLeaf)" 'AdConsent' $value
            Log "ad consent recorded in $regBase\$($P.ConsentLeaf)"
        } else {
            # FileKeyStore format: one name=value per line; other entries are kept.
            $file = Join-Path $Root 'ad-consent.txt'
            $lines = @()
            if (Test-Path -LiteralPath $file) { $lines = @([IO.File]::ReadAllLines($file) | Where-Object { $_ -notlike 'AdConsent=*' }) }
            $lines += "AdConsent=$value"
            [IO.File]::WriteAllLines($file, [string[]]$lines, $utf8)
            Log "ad consent recorded in $file"
        }
    }

    if ($onWindows) {
        # Desktop and Start-menu shortcuts.
        $desk = if ($DesktopDir.Trim()) { $DesktopDir.Trim() } else { [Environment]::GetFolderPath('DesktopDirectory', 'DoNotVerify') }
        $progs = if ($ProgramsDir.Trim()) { $ProgramsDir.Trim() } else { [Environment]::GetFolderPath('Programs', 'DoNotVerify') }
        $wsh = New-Object -ComObject WScript.Shell
        foreach ($dir in $desk, $progs) {
            New-Item -ItemType Directory -Path $dir -Force | Out-Null
            $lnk = $wsh.CreateShortcut((Join-Path $dir "$($P.Name).lnk"))
            $lnk.TargetPath = $Exe; $lnk.WorkingDirectory = $AppDir
            $lnk.IconLocation = "$Exe,0"; $lnk.Description = $P.Name
            $lnk.Save()
        }
        Log "shortcuts created in $desk and $progs"

        # Uninstall entry; its command repeats this run's flavor and overrides.
        $uninstBase = if ($UninstallRegRoot.Trim()) { RegPath $UninstallRegRoot } else { 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall' }
        $uKey = "$uninstBase\$($P.Root)"   # UninstallKeyName equals RootDirName
        $cmd = "powershell.exe -NoProfile -ExecutionPolicy Bypass -File `"$(Join-Path $Root 'uninstall.ps1')`""
        if ($dev) { $cmd += ' -Flavor dev' }
        if ($sandbox) { $cmd += " -LocalAppData $(Quote $local)" }
        if ($DesktopDir.Trim()) { $cmd += " -DesktopDir $(Quote $desk)" }
        if ($ProgramsDir.Trim()) { $cmd += " -ProgramsDir $(Quote $progs)" }
        if ($UninstallRegRoot.Trim()) { $cmd += " -UninstallRegRoot $(Quote $UninstallRegRoot.Trim())" }
        if ($AdRegRoot.Trim()) { $cmd += " -AdRegRoot `"$($AdRegRoot.Trim())`"" }
        SetReg $uKey 'DisplayName' $P.Name
        SetReg $uKey 'DisplayVersion' $version
        SetReg $uKey 'Publisher' 'VALLEVEL CORP.'
        SetReg $uKey 'InstallLocation' $Root
        SetReg $uKey 'DisplayIcon' $Exe
        SetReg $uKey 'UninstallString' $cmd
        SetReg $uKey 'NoModify' 1
        SetReg $uKey 'NoRepair' 1
        if ($AdConsent -and $AdConsentMethod) { SetReg $uKey 'ConsentMethod' $AdConsentMethod }
        Log "uninstall entry written to $uKey"

        # Autostart of the agent (none in file mode, like AdKeys' NoAutoStart).
        if ($regBase) {
            SetReg $runKey $P.RunValue "`"$Exe`" --agent"
            Log "autostart written to $runKey"
        }
    }

    if (-not $NoAgent) {
        # The agent reads its root from ZENRETIX_HOME in sandbox mode, like SelfInstaller.Launch.
        if ($sandbox) { $env:ZENRETIX_HOME = $Root } else { Remove-Item Env:ZENRETIX_HOME -ErrorAction SilentlyContinue }
        try {
            if ($onWindows) {
                Start-Process -FilePath $Exe -ArgumentList '--agent' -WorkingDirectory $AppDir
                Log "agent started"
            } elseif (Get-Command mono -ErrorAction SilentlyContinue) {
                # Through sh so the agent gets real file handles (not this script's stdout) and
                # outlives this process.
                $psi = New-Object Diagnostics.ProcessStartInfo '/bin/sh'
                foreach ($a in '-c', 'exec "$0" "$1" --agent >"$2" 2>&1 </dev/null &', 'mono', $Exe, (Join-Path $Root 'agent.log')) { $psi.ArgumentList.Add($a) }
                $psi.UseShellExecute = $false
                $psi.WorkingDirectory = $AppDir
                [Diagnostics.Process]::Start($psi).WaitForExit()
                Log "agent started with mono"
            } else {
                Log "agent not started: mono not found"
            }
        } catch {
            Log "agent not started: $($_.Exception.Message)"
        }
    }

    Log "install done"
    exit 0
} catch {
    $reason = ($_.Exception.Message -replace '\s+', ' ').Trim()
    try { Add-Content -LiteralPath (Join-Path $Root 'install.log') -Value ((Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + " install failed: $reason") -Encoding UTF8 } catch { }
    Write-Host "Install failed: $reason"
    exit 1
}
