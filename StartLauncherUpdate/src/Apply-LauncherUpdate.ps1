# Apply-LauncherUpdate.ps1, started hidden by StartLauncherUpdate.exe as -JobFile <job>: replaces the
# install folder with the new launcher files and reopens the launcher. The outcome goes to files
# beside the job, which the exe reads: .armed, then .ready on success or .result on failure.
param([Parameter(Mandatory = $true)][string]$JobFile)
$ErrorActionPreference = 'Stop'
# A job that can't be read fails here, before .armed, so the exe writes the startup error.
$job = Get-Content -LiteralPath $JobFile -Raw | ConvertFrom-Json
Set-Content -LiteralPath "$JobFile.armed" -Value '' -NoNewline
$backup = "$JobFile.backup"
try {
    # The asking launcher keeps its files in use until it exits, so it is waited on first.
    if ($job.launcherPid) { Get-Process -Id $job.launcherPid -ErrorAction SilentlyContinue | Wait-Process }
    Copy-Item -LiteralPath $job.target -Destination $backup -Recurse
    # Get-ChildItem fails on a missing source, where a wildcard copy would silently copy nothing.
    Get-ChildItem -LiteralPath $job.source | Copy-Item -Destination $job.target -Recurse -Force
    $launcher = Start-Process -FilePath $job.launcher -PassThru
    @{ pid = $launcher.Id; ui = $job.ui } | ConvertTo-Json -Compress | Set-Content -LiteralPath "$JobFile.ready"
    exit 0
} catch {
    # The backup goes back only where it was made, and the launcher is started as it was before.
    if (Test-Path -LiteralPath $backup) { Get-ChildItem -LiteralPath $backup | Copy-Item -Destination $job.target -Recurse -Force }
    $fallback = Start-Process -FilePath $job.launcher -PassThru
    @{ fallbackPid = $fallback.Id; error = "$_" } | ConvertTo-Json -Compress | Set-Content -LiteralPath "$JobFile.result"
    exit 1
}
