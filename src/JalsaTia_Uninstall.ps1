<#
    JalsaTia_Uninstall.ps1 - the engine of the Rennono Apps Uninstaller.

    Finds the Rennono apps of this Windows account - their installs, for all users and for this
    account, and any other install that a search of the fixed drives finds - and removes the
    installs and the apps' local data. Documents are never deleted. Nothing is removed until the
    word delete is typed, unless -Yes is given. Runs in Windows PowerShell 5.1 and PowerShell 7.

    Exit code 1 means something could not be removed, else 0. When JALSATIA_RESULT names a file,
    what the run found is written there as KEY=VALUE lines for the launcher.
#>
[CmdletBinding()]
param(
    [switch]$WhatIf,         # preview: list what would be removed, change nothing
    [switch]$Yes,            # unattended: ask nothing
    [switch]$NoSearch,       # no drive search
    [switch]$KeepSessions,   # leave the sign-ins in place
    [ValidateSet('All', 'Drive', 'Fusion', 'Accelerator', 'S3Gateway')]
    [string[]]$Product,
    [string[]]$SearchPath    # folders to search instead of every fixed drive
)

$Apps = @(
    [pscustomobject]@{ Key = 'Drive';       Name = 'JalsaTia (CORE)';            Folder = 'JalsaTia';            Exe = 'JalsaTia.exe';           Documents = 'JalsaTia' }
    [pscustomobject]@{ Key = 'Fusion';      Name = 'JalsaTia (DEMS)';            Folder = 'JalsaTia DEMS';       Exe = 'JalsaTiaDEMS.exe';       Documents = 'JalsaTia DEMS' }
    [pscustomobject]@{ Key = 'Accelerator'; Name = 'Rennono Accelerator (CORE)'; Folder = 'Rennono Accelerator'; Exe = 'RennonoAccelerator.exe'; Documents = $null }
    [pscustomobject]@{ Key = 'S3Gateway';   Name = 'Rennono S3 Gateway (CORE)';  Folder = 'Rennono S3 Gateway';  Exe = 'RennonoS3Gateway.exe';   Documents = $null }
)

$Searched = -not $NoSearch -and -not $SearchPath   # every fixed drive is searched
$Found = $false
$DataLeft = @()                                     # documents folders of the removed apps

# Headings take the launcher's cyan (#22D3EE) where the console takes VT sequences.
function Write-Heading([string]$Text) {
    Write-Host ''
    if ($env:RENNONO_VT -eq '1') {
        $esc = [string][char]27
        Write-Host ($esc + '[38;2;34;211;238m' + $Text + $esc + '[0m')
    }
    else {
        Write-Host $Text -ForegroundColor Cyan
    }
}

function Join-Parts([string]$Base, [string[]]$Parts) {
    $path = $Base
    foreach ($part in $Parts) { $path = Join-Path $path $part }
    [System.IO.Path]::GetFullPath($path)
}

function Get-DocumentsFolder($App) {
    if ($App.Documents) { Join-Parts $env:USERPROFILE @($App.Documents) }
}

# Walks each root once for folders named like an app's folder that hold its exe. Folders that
# cannot be read and links to other folders are passed over. Returns app key -> list of folders.
function Search-Installs([string[]]$Roots) {
    $hits = @{}
    $byName = @{}
    foreach ($app in $Apps) { $byName[$app.Folder] = $app; $hits[$app.Key] = @() }
    $documents = @($Apps | ForEach-Object { Get-DocumentsFolder $_ })

    foreach ($root in $Roots) {
        Write-Host "  Searching $root for Rennono apps..."
        $stack = New-Object System.Collections.Stack
        $stack.Push((New-Object System.IO.DirectoryInfo ([System.IO.Path]::GetFullPath($root))))
        while ($stack.Count -gt 0) {
            $dir = $stack.Pop()
            try { $subs = $dir.GetDirectories() } catch { continue }
            foreach ($sub in $subs) {
                if (($sub.Attributes -band [System.IO.FileAttributes]::ReparsePoint) -ne 0) { continue }
                $app = $byName[$sub.Name]
                if ($app -and $documents -notcontains $sub.FullName -and $hits[$app.Key] -notcontains $sub.FullName -and
                    (Test-Path -LiteralPath (Join-Path $sub.FullName $app.Exe) -PathType Leaf)) {
                    $hits[$app.Key] += $sub.FullName
                }
                $stack.Push($sub)
            }
        }
    }
    $hits
}

function Find-Apps($Considered) {
    $hits = @{}
    if (-not $NoSearch) {
        if ($SearchPath) { $roots = $SearchPath }
        else {
            $roots = @([System.IO.DriveInfo]::GetDrives() | Where-Object { $_.DriveType -eq 'Fixed' } |
                ForEach-Object { $_.RootDirectory.FullName })
        }
        $hits = Search-Installs $roots
    }

    foreach ($app in $Considered) {
        $installs = @()
        foreach ($path in @((Join-Parts $env:ProgramFiles @('Rennono', $app.Folder)),
                            (Join-Parts $env:LOCALAPPDATA @('Programs', 'Rennono', $app.Folder)))) {
            if (Test-Path -LiteralPath $path -PathType Container) { $installs += $path }
        }
        foreach ($path in $hits[$app.Key]) {
            if ($installs -notcontains $path) { $installs += $path }
        }

        $roaming = Join-Parts $env:APPDATA @('Rennono', $app.Folder)
        $data = @()
        foreach ($path in @((Join-Parts $env:LOCALAPPDATA @('Rennono', $app.Folder)), $roaming)) {
            if (Test-Path -LiteralPath $path -PathType Container) { $data += $path }
        }

        if ($installs.Count + $data.Count -gt 0) {
            [pscustomobject]@{
                App       = $app
                Installs  = $installs
                Data      = $data
                Roaming   = $roaming
                Sessions  = Join-Path $roaming 'Sessions'
                Documents = Get-DocumentsFolder $app
            }
        }
    }
}

function Show-Plan($Chosen, [string]$Heading) {
    foreach ($found in $Chosen) {
        Write-Heading "  $($found.App.Name)"
        Write-Host "    $Heading"
        foreach ($path in $found.Installs) { Write-Host "      $path" }
        foreach ($path in $found.Data) {
            if ($KeepSessions -and $path -eq $found.Roaming -and (Test-Path -LiteralPath $found.Sessions)) {
                Write-Host "      $path (all but Sessions)"
            }
            else { Write-Host "      $path" }
        }
        $kept = @()
        if ($found.Documents -and (Test-Path -LiteralPath $found.Documents)) { $kept += "$($found.Documents) (your documents)" }
        if ($KeepSessions -and (Test-Path -LiteralPath $found.Sessions)) { $kept += "$($found.Sessions) (your sign-ins)" }
        if ($kept.Count -gt 0) {
            Write-Host '    Kept:'
            foreach ($line in $kept) { Write-Host "      $line" -ForegroundColor Green }
        }
    }
}

# A numbered list answered with numbers (1,3) or A for all. An empty answer or the end of input
# chooses nothing; anything else asks again.
function Select-Apps($FoundApps) {
    Write-Heading '  More than one Rennono app was found. Which do you want to remove?'
    for ($i = 0; $i -lt $FoundApps.Count; $i++) {
        Write-Host ('    [{0}] {1}' -f ($i + 1), $FoundApps[$i].App.Name)
    }
    while ($true) {
        $answer = Read-Host '  Type the numbers (for example 1,3) or A for all, or press Enter to remove nothing'
        if ($null -eq $answer -or $answer.Trim() -eq '') { return }
        if ($answer.Trim() -eq 'A') { return $FoundApps }

        $picked = @()
        foreach ($part in $answer.Split(',')) {
            $n = 0
            if (-not [int]::TryParse($part.Trim(), [ref]$n) -or $n -lt 1 -or $n -gt $FoundApps.Count) { $picked = $null; break }
            $picked += $n - 1
        }
        if ($null -ne $picked) {
            for ($i = 0; $i -lt $FoundApps.Count; $i++) {
                if ($picked -contains $i) { $FoundApps[$i] }
            }
            return
        }
        Write-Host "  Please type numbers from 1 to $($FoundApps.Count), separated by commas, or A." -ForegroundColor Yellow
    }
}

# Removes one file or folder; says why it could not, and lets the run go on.
function Remove-Path([string]$Path) {
    try {
        Remove-Item -LiteralPath $Path -Recurse -Force -ErrorAction Stop
        Write-Host "    Removed $Path"
        $true
    }
    catch {
        Write-Host "    Could not remove ${Path}: $($_.Exception.Message)" -ForegroundColor Yellow
        $false
    }
}

function Uninstall-App($Found) {
    $ok = $true
    Write-Heading "  Removing $($Found.App.Name)"

    $name = [System.IO.Path]::GetFileNameWithoutExtension($Found.App.Exe)
    foreach ($process in @(Get-Process -Name $name -ErrorAction SilentlyContinue)) {
        try {
            Stop-Process -Id $process.Id -Force -ErrorAction Stop
            $process.WaitForExit(10000) | Out-Null
            Write-Host "    Stopped $name (process $($process.Id))"
        }
        catch { Write-Host "    Could not stop $name (process $($process.Id)): $($_.Exception.Message)" -ForegroundColor Yellow }
    }

    foreach ($path in $Found.Installs) {
        if (-not (Remove-Path $path)) { $ok = $false }
    }
    foreach ($path in $Found.Data) {
        if ($KeepSessions -and $path -eq $Found.Roaming -and (Test-Path -LiteralPath $Found.Sessions)) {
            foreach ($item in @(Get-ChildItem -LiteralPath $path -Force)) {
                if ($item.Name -ne 'Sessions' -and -not (Remove-Path $item.FullName)) { $ok = $false }
            }
        }
        elseif (-not (Remove-Path $path)) { $ok = $false }
    }
    $ok
}

function Invoke-Uninstaller {
    if (-not $Product -or $Product -contains 'All') { $keys = @($Apps | ForEach-Object { $_.Key }) }
    else { $keys = $Product }
    $considered = @($Apps | Where-Object { $keys -contains $_.Key })

    Write-Heading '  Looking for Rennono apps'
    $foundApps = @(Find-Apps $considered)
    $script:Found = $foundApps.Count -gt 0
    if (-not $script:Found) {
        Write-Host ''
        Write-Host '  No Rennono apps were found. There is nothing to remove.'
        return 0
    }

    if ($WhatIf) {
        Show-Plan $foundApps 'Would be removed:'
        Write-Host ''
        Write-Host '  Preview only: nothing was changed.' -ForegroundColor Green
        return 0
    }

    $chosen = $foundApps
    if ($foundApps.Count -gt 1 -and -not $Product -and -not $Yes) {
        $chosen = @(Select-Apps $foundApps)
        if ($chosen.Count -eq 0) {
            Write-Host ''
            Write-Host '  No app was chosen. Nothing was removed.'
            return 0
        }
    }

    Show-Plan $chosen 'Will be removed:'
    if (-not $Yes) {
        Write-Host ''
        $answer = Read-Host '  Type delete to remove these, or press Enter to cancel'
        if ($null -eq $answer -or $answer.Trim() -ne 'delete') {
            Write-Host '  Cancelled. Nothing was removed.'
            return 0
        }
    }

    $failed = $false
    foreach ($found in $chosen) {
        if (-not (Uninstall-App $found)) { $failed = $true }
        if ($found.Documents -and (Test-Path -LiteralPath $found.Documents)) { $script:DataLeft += $found.Documents }
    }

    Write-Host ''
    if ($failed) {
        Write-Host '  Finished, but some items could not be removed (see above).' -ForegroundColor Yellow
        return 1
    }
    Write-Host '  Finished. Everything listed was removed.' -ForegroundColor Green
    return 0
}

$code = Invoke-Uninstaller

if ($env:JALSATIA_RESULT) {
    $lines = @(('Found=' + [int]$Found), ('Searched=' + [int]$Searched))
    foreach ($path in $DataLeft) { $lines += 'Data=' + $path }
    try { [System.IO.File]::WriteAllLines($env:JALSATIA_RESULT, [string[]]$lines) }
    catch { Write-Host "  Could not write the result file: $($_.Exception.Message)" -ForegroundColor Yellow }
}
exit $code
