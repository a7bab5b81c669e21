# Stand-in for the package's installer (the real one also creates Windows shortcuts): copies the
# tray (built from the package's src/ when it has no bin/) and the rotation engine into the state
# folder's rotation/, the package's wallpaper sets into the sets root, and records the package
# folder in theme-source.json.
param([switch]$SkipStartupShortcut)
$ErrorActionPreference = 'Stop'
$package = Split-Path -Parent $PSScriptRoot
$local = [Environment]::GetFolderPath('LocalApplicationData', 'DoNotVerify')
$state = Join-Path $local 'Crimson Obsidian'
$setsRoot = Join-Path $local 'Microsoft/Windows/Themes/Crimson Obsidian/wallpaper-sets'
$runtime = Join-Path $state 'rotation'
New-Item -ItemType Directory -Force -Path $runtime, (Split-Path -Parent $setsRoot) | Out-Null
$tray = Join-Path $package 'bin/CrimsonObsidianTray.exe'
if (Test-Path -LiteralPath $tray) { Copy-Item -LiteralPath $tray -Destination $runtime -Force }
else {
    & (Join-Path $PSScriptRoot 'Build-CrimsonObsidianTray.ps1') -ProjectRoot $package -OutputPath (Join-Path $runtime 'CrimsonObsidianTray.exe')
    if ($LASTEXITCODE -ne 0) { throw 'Could not build CrimsonObsidianTray.exe from the package sources.' }
}
Copy-Item -LiteralPath (Join-Path $PSScriptRoot 'Rotate-CrimsonObsidianWallpapers.ps1') -Destination $runtime -Force
if (Test-Path -LiteralPath $setsRoot) { Remove-Item -LiteralPath $setsRoot -Recurse -Force }
Copy-Item -LiteralPath (Join-Path $package 'wallpaper-sets') -Destination $setsRoot -Recurse
[ordered]@{ ProjectRoot = $package; SourceRoot = $package } | ConvertTo-Json | Set-Content -LiteralPath (Join-Path $state 'theme-source.json')
Write-Output "Installed the Wallpaper Library runtime in $runtime and the wallpaper sets in $setsRoot."
