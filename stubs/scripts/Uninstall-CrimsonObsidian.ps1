# Stand-in for the package's uninstaller (the real one also restores Windows settings and removes
# shortcuts): takes the recorded layers off and removes what the installer put in place.
$ErrorActionPreference = 'Stop'
$local = [Environment]::GetFolderPath('LocalApplicationData', 'DoNotVerify')
$state = Join-Path $local 'Crimson Obsidian'
$record = Join-Path $state 'theme-layers.txt'
if (Test-Path -LiteralPath $record) {
    Write-Output ("Restored layers: {0}" -f ((Get-Content -LiteralPath $record | Where-Object { $_ }) -join ', '))
    Remove-Item -LiteralPath $record -Force
}
foreach ($path in (Join-Path $state 'rotation'), (Join-Path $state 'theme-source.json'), (Join-Path $local 'Microsoft/Windows/Themes/Crimson Obsidian')) {
    if (Test-Path -LiteralPath $path) { Remove-Item -LiteralPath $path -Recurse -Force }
}
Write-Output 'Removed the Wallpaper Library runtime and the installed wallpaper sets.'
