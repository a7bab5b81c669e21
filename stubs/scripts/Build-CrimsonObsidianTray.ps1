# Stand-in for the package's build script (the real one uses the .NET Framework compiler on
# Windows): compiles the package's src/ with Mono's mcs into -OutputPath.
param([Parameter(Mandatory)][string]$ProjectRoot, [Parameter(Mandatory)][string]$OutputPath)
$ErrorActionPreference = 'Stop'
$sources = @(Get-ChildItem -LiteralPath (Join-Path $ProjectRoot 'src') -Filter '*.cs' | ForEach-Object { $_.FullName })
& mcs -target:winexe "-out:$OutputPath" -r:System.Windows.Forms -r:System.Drawing -r:System.Web.Extensions @sources
exit $LASTEXITCODE
