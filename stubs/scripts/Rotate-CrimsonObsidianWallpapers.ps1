# Stand-in for the package's rotation engine (the real one sets each monitor's wallpaper through
# Windows). It does the file work the tray and the Library read: picks the set, writes
# rotation-state.json, keeps the earlier setups that Previous restores in wallpaper-history.json
# and prints what it applied.
param([string]$RequestPath, [string]$WallpaperSet, [switch]$Manual)
$ErrorActionPreference = 'Stop'
$local = [Environment]::GetFolderPath('LocalApplicationData', 'DoNotVerify')
$state = Join-Path $local 'Crimson Obsidian'
$setsRoot = Join-Path $local 'Microsoft/Windows/Themes/Crimson Obsidian/wallpaper-sets'
$art = [ordered]@{
    SAM7089 = 'DISPLAY1-primary-SAM7089-2560x1440.png'
    ACR03F0 = 'DISPLAY2-lower-left-ACR03F0-2560x1440.png'
    BVT623C = 'DISPLAY3-upper-left-BVT623C-2560x1440.png'
    SAM711A = 'DISPLAY4-upper-right-SAM711A-3440x1440.png'
}

function Read-Json([string]$Path) {
    if (Test-Path -LiteralPath $Path) { Get-Content -Raw -LiteralPath $Path | ConvertFrom-Json } else { $null }
}
function Read-List([string]$Name) {
    $path = Join-Path $state $Name
    if (-not (Test-Path -LiteralPath $path)) { return @() }
    @(Get-Content -LiteralPath $path | ForEach-Object { $_.Trim() } | Where-Object { $_ -and -not $_.StartsWith('#') })
}
function Test-Complete($Set) {
    foreach ($file in $art.Values) { if (-not (Test-Path -LiteralPath (Join-Path (Join-Path $setsRoot $Set.Id) $file))) { return $false } }
    $true
}

try {
    $catalog = Read-Json (Join-Path $setsRoot 'catalog.json')
    if (-not $catalog) { throw "Wallpaper catalog is missing under $setsRoot." }
    $sets = @($catalog.Sets | Sort-Object Sequence)
    $action = if ($WallpaperSet) { 'Apply' } else { 'Next' }
    $requested = $WallpaperSet
    if ($RequestPath) {
        $request = Read-Json $RequestPath
        $action = $request.Action
        $requested = $request.RequestedSet
    }
    $settings = Read-Json (Join-Path $state 'rotation-settings.json')
    $mode = if ($settings -and $settings.Mode) { $settings.Mode } else { 'Shuffle' }
    $current = Read-Json (Join-Path $state 'rotation-state.json')
    $currentSet = if ($current) { [string]$current.CurrentSet } else { '' }
    $historyPath = Join-Path $state 'wallpaper-history.json'
    $historyDocument = Read-Json $historyPath
    $history = @($historyDocument.Entries | Where-Object { $_ })

    switch ($action) {
        'Apply' {
            $chosen = $sets | Where-Object { $_.Id -eq $requested } | Select-Object -First 1
            if (-not $chosen -or $chosen.Status -eq 'archived' -or -not (Test-Complete $chosen)) { throw "Wallpaper set '$requested' is not available to apply." }
        }
        'Previous' {
            $chosen = $null
            for ($i = $history.Count - 1; $i -ge 0 -and -not $chosen; $i--) {
                $candidate = $sets | Where-Object { $_.Id -eq $history[$i].CurrentSet -and $_.Status -ne 'archived' } | Select-Object -First 1
                if ($candidate -and $candidate.Id -ne $currentSet -and (Test-Complete $candidate)) { $chosen = $candidate; $restored = $i }
            }
            if (-not $chosen) { throw 'No earlier wallpaper set can be restored.' }
            # The restored setup and anything newer leave the history.
            $history = @($history | Select-Object -First $restored)
        }
        default {
            $disabled = Read-List 'disabled-wallpaper-sets.txt'
            $favorites = Read-List 'favorite-wallpaper-sets.txt'
            $exclusions = Read-List 'wallpaper-exclusions.txt'
            $eligible = @($sets | Where-Object {
                $set = $_
                $set.Status -eq 'live' -and $disabled -notcontains $set.Id -and (Test-Complete $set) -and
                    ($mode -ne 'Arc' -or $set.Arc -eq $settings.Arc) -and
                    -not ($art.Keys | Where-Object { $exclusions -contains ($_ + '|' + $set.Id + '/' + $art[$_]) })
            })
            if ($eligible.Count -eq 0) { throw 'No enabled wallpaper set is eligible for rotation.' }
            if ($mode -eq 'Shuffle') {
                # Favorites weigh three times; the current set is skipped when another is eligible.
                $pool = @($eligible | Where-Object { $_.Id -ne $currentSet })
                if ($pool.Count -eq 0) { $pool = $eligible }
                $weighted = @($pool | ForEach-Object { $_; if ($favorites -contains $_.Id) { $_; $_ } })
                $chosen = $weighted | Get-Random
            } else {
                $position = $sets | Where-Object { $_.Id -eq $currentSet } | Select-Object -ExpandProperty Sequence -First 1
                $chosen = $eligible | Where-Object { $null -eq $position -or $_.Sequence -gt $position } | Select-Object -First 1
                if (-not $chosen) { $chosen = $eligible[0] }
            }
        }
    }

    $assignments = [ordered]@{}
    foreach ($id in $art.Keys) { $assignments[$id] = [ordered]@{ Key = $chosen.Id + '/' + $art[$id]; Set = $chosen.Id; Filename = $art[$id] } }
    $entry = [ordered]@{ CurrentSet = $chosen.Id; Mode = $mode; Assignments = $assignments }
    New-Item -ItemType Directory -Force -Path $state | Out-Null
    $entry | ConvertTo-Json -Depth 5 | Set-Content -LiteralPath (Join-Path $state 'rotation-state.json')
    # Apply and Next keep the outgoing setup, newest last, for Previous, when the set changes.
    if ($action -ne 'Previous' -and $current -and $currentSet -ne $chosen.Id) { $history = @($history) + @($current) }
    if ($history.Count -gt 20) { $history = $history[($history.Count - 20)..($history.Count - 1)] }
    [ordered]@{ SchemaVersion = 1; Entries = $history } | ConvertTo-Json -Depth 6 | Set-Content -LiteralPath $historyPath

    $mapping = Read-Json (Join-Path $state 'display-mapping.json')
    foreach ($id in $art.Keys) {
        if ($mapping) {
            $display = $mapping.Roles.$id
            if ($display) { Write-Output ("{0} ({1}): {2}" -f $display, $id, $assignments[$id].Key) }
        } else { Write-Output ("{0}: {1}" -f $id, $assignments[$id].Key) }
    }
    Write-Output ("Applied {0} · {1}." -f $chosen.Id, $chosen.Title)
    exit 0
} catch {
    Write-Output $_.Exception.Message
    exit 1
}
