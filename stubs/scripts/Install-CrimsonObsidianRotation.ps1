# Stand-in for the package's installer (the real one also creates Windows shortcuts): copies the
# tray and the rotation engine into the state folder's rotation/, the package's wallpaper sets into
# the sets root, and records the package folder in theme-source.json.
param([switch]$SkipStartupShortcut)
$ErrorActionPreference = 'Stop'
$package = Split-Path -Parent $PSScriptRoot
$local = [Environment]::GetFolderPath('LocalApplicationData', 'DoNotVerify')
$state = Join-Path $local 'Crimson Obsidian'
$setsRoot = Join-Path $local 'Microsoft/Windows/Themes/Crimson Obsidian/wallpaper-sets'
$runtime = Join-Path $state 'rotation'
New-Item -ItemType Directory -Force -Path $runtime, (Split-Path -Parent $setsRoot) | Out-Null
Copy-Item -LiteralPath (Join-Path $package 'bin/CrimsonObsidianTray.exe'), (Join-Path $PSScriptRoot 'Rotate-CrimsonObsidianWallpapers.ps1') -Destination $runtime -Force
if (Test-Path -LiteralPath $setsRoot) { Remove-Item -LiteralPath $setsRoot -Recurse -Force }
Copy-Item -LiteralPath (Join-Path $package 'wallpaper-sets') -Destination $setsRoot -Recurse
[ordered]@{ ProjectRoot = $package; SourceRoot = $package } | ConvertTo-Json | Set-Content -LiteralPath (Join-Path $state 'theme-source.json')
Write-Output "Installed the Wallpaper Library runtime in $runtime and the wallpaper sets in $setsRoot."
