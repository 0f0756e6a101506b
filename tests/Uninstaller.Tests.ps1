# Tests of the Rennono Apps Uninstaller: each drives the built program as a person does, with
# arguments and typed lines, in a Windows account of its own under a temporary folder.
# Run after the build, with the PowerShell that stubs/env brings: pwsh tests/Uninstaller.Tests.ps1
$ErrorActionPreference = 'Stop'
$Exe = Join-Path $PSScriptRoot '../src/bin/Release/net10.0/JalsaTia Uninstaller'
$Temp = [System.IO.Path]::GetTempPath()
$Passed = 0
$Failed = 0

# Runs the program; returns what it printed and its exit code.
function Invoke-App([string[]]$Arguments, [string]$Typed = '', [hashtable]$Environment = @{}) {
    $psi = [System.Diagnostics.ProcessStartInfo]::new($Exe)
    foreach ($a in $Arguments) { $psi.ArgumentList.Add($a) }
    $psi.RedirectStandardInput = $true
    $psi.RedirectStandardOutput = $true
    $psi.RedirectStandardError = $true
    foreach ($key in $Environment.Keys) { $psi.Environment[$key] = $Environment[$key] }
    $process = [System.Diagnostics.Process]::Start($psi)
    $process.StandardInput.Write($Typed)
    $process.StandardInput.Close()
    $errors = $process.StandardError.ReadToEndAsync()
    $out = $process.StandardOutput.ReadToEnd()
    $process.WaitForExit()
    [pscustomobject]@{ Out = $out + $errors.Result; Code = $process.ExitCode }
}

# A Windows account with JalsaTia (CORE) installed for all users, with local data, sign-ins and
# documents; JalsaTia (DEMS) installed for this account, with documents; and Rennono Accelerator
# (CORE) in a folder D that only a search finds.
function New-Account {
    $root = Join-Path $Temp ('uninstaller-test-' + [guid]::NewGuid().ToString('N'))
    $env:USERPROFILE = "$root/user"
    $env:LOCALAPPDATA = "$root/user/AppData/Local"
    $env:APPDATA = "$root/user/AppData/Roaming"
    $env:ProgramFiles = "$root/Program Files"
    $a = [pscustomobject]@{
        Root           = $root
        Search         = "$root/D"
        Drive          = "$root/Program Files/Rennono/JalsaTia"
        DriveLocal     = "$root/user/AppData/Local/Rennono/JalsaTia"
        DriveRoaming   = "$root/user/AppData/Roaming/Rennono/JalsaTia"
        DriveSessions  = "$root/user/AppData/Roaming/Rennono/JalsaTia/Sessions"
        DriveDocuments = "$root/user/JalsaTia"
        Fusion         = "$root/user/AppData/Local/Programs/Rennono/JalsaTia DEMS"
        FusionDocuments = "$root/user/JalsaTia DEMS"
        Accelerator    = "$root/D/Apps/Rennono Accelerator"
    }
    foreach ($file in @("$($a.Drive)/JalsaTia.exe", "$($a.DriveLocal)/cache.db", "$($a.DriveRoaming)/settings.json",
                        "$($a.DriveSessions)/token", "$($a.DriveDocuments)/notes.txt", "$($a.Fusion)/JalsaTiaDEMS.exe",
                        "$($a.FusionDocuments)/upload.bin", "$($a.Accelerator)/RennonoAccelerator.exe", "$root/temp/.keep")) {
        New-Item -ItemType File -Path $file -Force | Out-Null
    }
    $env:TMPDIR = "$root/temp"   # the launcher's work folders and logs go with the account
    $a
}

function Assert($Condition, [string]$Message) { if (-not $Condition) { throw $Message } }
function Assert-Output($Result, [string]$Pattern) {
    Assert ($Result.Out -match $Pattern) "expected /$Pattern/ in:`n$($Result.Out)"
}
function Assert-Exists($Account, [string[]]$Names) {
    foreach ($name in $Names) { Assert (Test-Path -LiteralPath $Account.$name) "$name should still be there" }
}
function Assert-Gone($Account, [string[]]$Names) {
    foreach ($name in $Names) { Assert (-not (Test-Path -LiteralPath $Account.$name)) "$name should be removed" }
}

function Test([string]$Name, [scriptblock]$Body) {
    $account = New-Account
    try {
        & $Body $account
        $script:Passed++
        Write-Host "PASS $Name"
    }
    catch {
        $script:Failed++
        Write-Host "FAIL ${Name}: $_"
    }
    finally { Remove-Item -LiteralPath $account.Root -Recurse -Force -ErrorAction SilentlyContinue }
}

$Everything = @('Drive', 'DriveLocal', 'DriveRoaming', 'DriveSessions', 'DriveDocuments', 'Fusion', 'FusionDocuments', 'Accelerator')

Test 'help prints the usage' {
    $r = Invoke-App @('/?')
    Assert ($r.Code -eq 0) "exit code $($r.Code)"
    Assert-Output $r 'Exit code 1 means something could not be\s+removed'
}

Test 'menu asks again for an unknown key and Q quits without running anything' {
    param($a)
    $r = Invoke-App @() "x`nQ`n"
    Assert ($r.Code -eq 0) "exit code $($r.Code)"
    Assert (([regex]::Matches($r.Out, 'Type 1, 2 or Q')).Count -eq 2) "the menu should ask twice:`n$($r.Out)"
    Assert ($r.Out -notmatch 'Looking for Rennono apps') "nothing should run:`n$($r.Out)"
}

Test 'preview lists the apps, one found only by the search, and changes nothing' {
    param($a)
    $r = Invoke-App @('-WhatIf', '-SearchPath', $a.Search)
    Assert ($r.Code -eq 0) "exit code $($r.Code)"
    foreach ($pattern in @('JalsaTia \(CORE\)', 'JalsaTia \(DEMS\)', [regex]::Escape($a.Accelerator), 'nothing was changed')) {
        Assert-Output $r $pattern
    }
    Assert-Exists $a $Everything
}

Test 'preview from the menu, then no at the offer to uninstall' {
    param($a)
    $r = Invoke-App @() "2`nn`n"
    Assert-Output $r 'Searching /'
    Assert-Output $r 'That was a preview. Nothing was changed.'
    Assert-Output $r 'Do you want to uninstall now\?'
    Assert-Exists $a $Everything
}

Test 'unattended uninstall removes the named apps and stops their processes' {
    param($a)
    Copy-Item (Get-Command sleep).Source "$($a.Root)/JalsaTia"
    $running = Start-Process "$($a.Root)/JalsaTia" -ArgumentList '300' -PassThru
    try {
        $r = Invoke-App @('-Yes', '-Product', 'Drive,Accelerator', '-SearchPath', $a.Search)
        Assert ($r.Code -eq 0) "exit code $($r.Code):`n$($r.Out)"
        Assert ($running.WaitForExit(5000)) 'the running JalsaTia process should be stopped'
    }
    finally { if (-not $running.HasExited) { $running.Kill() } }
    Assert-Gone $a @('Drive', 'DriveLocal', 'DriveRoaming', 'Accelerator')
    Assert-Exists $a @('Fusion', 'DriveDocuments', 'FusionDocuments')
}

Test 'with several apps the choice and the word delete decide what is removed' {
    param($a)
    $r = Invoke-App @('-SearchPath', $a.Search) "2`nyes`n"
    Assert-Output $r '\[2\] JalsaTia \(DEMS\)'
    Assert-Output $r 'Nothing was removed'
    Assert-Exists $a $Everything

    $r = Invoke-App @('-SearchPath', $a.Search) "2`ndelete`n"
    Assert ($r.Code -eq 0) "exit code $($r.Code):`n$($r.Out)"
    Assert-Gone $a @('Fusion')
    Assert-Exists $a @('Drive', 'DriveLocal', 'DriveRoaming', 'Accelerator', 'FusionDocuments')
}

Test '-KeepSessions keeps the sign-ins and -NoSearch leaves what only a search finds' {
    param($a)
    $r = Invoke-App @('-Yes', '-KeepSessions', '-NoSearch')
    Assert ($r.Code -eq 0) "exit code $($r.Code):`n$($r.Out)"
    Assert-Gone $a @('Drive', 'DriveLocal', 'Fusion')
    Assert (-not (Test-Path -LiteralPath "$($a.DriveRoaming)/settings.json")) 'the rest of the roaming data should be removed'
    Assert-Exists $a @('DriveSessions', 'Accelerator', 'DriveDocuments')
}

Test 'after an uninstall the documents folders are listed and opened' {
    param($a)
    $r = Invoke-App @('--elevated-child', '-Yes', '-SearchPath', $a.Search) "y`n"
    Assert-Output $r 'Your documents were not deleted. They are in these folders:'
    # Explorer is not waited for, so its listings may interleave with the launcher's output.
    foreach ($pattern in @(('explorer.exe: ' + [regex]::Escape($a.DriveDocuments) + '\r?\n'), 'notes\.txt',
                           ('explorer.exe: ' + [regex]::Escape($a.FusionDocuments) + '\r?\n'), 'upload\.bin')) {
        Assert-Output $r $pattern
    }
    Assert-Gone $a @('Drive', 'Fusion', 'Accelerator')
}

Test 'an unknown product is refused, and a missing PowerShell is reported with exit code 2' {
    param($a)
    $r = Invoke-App @('-Yes', '-Product', 'Drive,Everything', '-SearchPath', $a.Search)
    Assert-Output $r "Cannot validate argument on parameter 'Product'"
    Assert ($r.Code -eq 1) "exit code $($r.Code)"
    Assert ($r.Out -notmatch 'Removed') "nothing should be removed:`n$($r.Out)"
    Assert-Exists $a $Everything

    $r = Invoke-App @('-Yes', '-NoSearch') '' @{ PATH = '/usr/bin:/bin' }
    Assert ($r.Code -eq 2) "exit code $($r.Code)"
    Assert-Output $r 'Could not start the uninstaller'
    Assert-Exists $a $Everything
}

Write-Host "$Passed passed, $Failed failed"
if ($Failed -gt 0) { exit 1 }
