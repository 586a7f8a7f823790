# HUSH install step, run by Engine.InstallPayload from the setup's workspace beside the other
# embedded files. Puts the panel (the package's dist folder) into the CEP extensions folder, links
# the scroll styling, gives the speech tools their paths, adds the sound library and checks it.
# Stops at the first failure with a non-zero exit code; Engine writes the output to setup-error.log.
param(
  [Parameter(Mandatory = $true)][string]$Package,
  [Parameter(Mandatory = $true)][string]$Node,
  [Parameter(Mandatory = $true)][string]$FFmpeg,
  [Parameter(Mandatory = $true)][string]$FFprobe,
  # Installs into a folder inside the package, so a test run touches nothing outside it.
  [switch]$IsolatedTest
)
$ErrorActionPreference = 'Stop'

function Invoke-Node([string]$script) {
  & $Node (Join-Path $PSScriptRoot $script) @args
  if ($LASTEXITCODE -ne 0) { throw "$script завершился с кодом $LASTEXITCODE." }
}

$extensions = if ($IsolatedTest) { Join-Path $Package 'isolated-test' } else { Join-Path $env:APPDATA 'Adobe\CEP\extensions' }
$panel = Join-Path $extensions 'HUSH'
# An earlier copy is replaced whole, so no file of an older version stays behind.
if (Test-Path $panel) { Remove-Item $panel -Recurse -Force }
New-Item -ItemType Directory -Path $extensions -Force | Out-Null
Copy-Item (Join-Path $Package 'dist') $panel -Recurse

Copy-Item (Join-Path $PSScriptRoot 'scroll-controls.css') $panel
$link = '<link rel="stylesheet" href="scroll-controls.css">'
foreach ($page in Get-ChildItem $panel -Filter '*.html') {
  $html = [IO.File]::ReadAllText($page.FullName)
  if ($html.Contains('scroll-controls.css')) { continue }
  $html = if ($html -match '</head>') { $html -replace '</head>', "$link`n</head>" } else { "$link`n$html" }
  [IO.File]::WriteAllText($page.FullName, $html)
}
Invoke-Node 'patch-speech.cjs' $panel $FFmpeg $FFprobe

'HUSH_STAGE_LIBRARY'
& (Join-Path (Join-Path $Package 'scripts') 'install-cc0-pack.ps1') -Panel $panel -Node $Node -FFmpeg $FFmpeg -FFprobe $FFprobe
if ($LASTEXITCODE) { throw "install-cc0-pack.ps1 завершился с кодом $LASTEXITCODE." }

'HUSH_STAGE_VERIFY'
Invoke-Node 'verify-library.cjs' $panel $FFprobe
