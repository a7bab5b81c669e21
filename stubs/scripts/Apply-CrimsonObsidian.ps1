# Stand-in for the package's theme script (the real one changes Windows' palette, sounds, Terminal
# and cursors): records the applied layers in the state folder and takes them back off on Restore,
# installs the library for the Rotation layer and applies the given set through the rotate script.
param([string]$Mode = 'Stable', [string]$WallpaperSet, [string[]]$Layers = @(), [switch]$SkipValidation)
$ErrorActionPreference = 'Stop'
$state = Join-Path ([Environment]::GetFolderPath('LocalApplicationData', 'DoNotVerify')) 'Crimson Obsidian'
$operation = Join-Path $state 'theme-operation.json'
$record = Join-Path $state 'theme-layers.txt'
New-Item -ItemType Directory -Force -Path $state | Out-Null
[ordered]@{ ProcessId = $PID; StartedAt = (Get-Process -Id $PID).StartTime.ToString('o') } | ConvertTo-Json | Set-Content -LiteralPath $operation
try {
    $applied = @(if (Test-Path -LiteralPath $record) { Get-Content -LiteralPath $record | Where-Object { $_ } })
    if ($Mode -eq 'Restore') {
        $applied = @($applied | Where-Object { $Layers -notcontains $_ })
        Write-Output ("Restored layers: {0}" -f ($Layers -join ', '))
    } else {
        if ($Layers -contains 'Rotation') { & (Join-Path $PSScriptRoot 'Install-CrimsonObsidianRotation.ps1') }
        $applied = @($applied + $Layers | Select-Object -Unique)
        Write-Output ("Applied layers: {0}" -f ($Layers -join ', '))
        if ($WallpaperSet) {
            & (Join-Path $PSScriptRoot 'Rotate-CrimsonObsidianWallpapers.ps1') -WallpaperSet $WallpaperSet -Manual
            if ($LASTEXITCODE -ne 0) { throw "Wallpaper set '$WallpaperSet' was not applied." }
        }
    }
    Set-Content -LiteralPath $record -Value $applied
} finally {
    Remove-Item -LiteralPath $operation -Force -ErrorAction SilentlyContinue
}
