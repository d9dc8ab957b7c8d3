# Run by Setup after it wrote config.json: checks that config.json in the install folder
# holds the values Setup passed here. The designer app it would register is not part of this source.
param([string]$CloudApi, [string]$ApiKey, [string]$VaultRoot)
$cfgPath = Join-Path (Split-Path $PSScriptRoot -Parent) 'config.json'
if (-not (Test-Path $cfgPath)) { Write-Error "config.json not found: $cfgPath"; exit 2 }
$cfg = Get-Content -Raw $cfgPath | ConvertFrom-Json
$bad = 0
foreach ($c in @(@('cloudApi', $CloudApi), @('apiKey', $ApiKey), @('vaultRoot', $VaultRoot))) {
    if ($cfg.($c[0]) -ceq $c[1]) { Write-Output "config.json $($c[0]): ok" }
    else { Write-Output "config.json $($c[0]): '$($cfg.($c[0]))' differs from '$($c[1])'"; $bad++ }
}
if ($bad -gt 0) { Write-Error "config.json does not match the installer's values"; exit 3 }
Write-Output "install.ps1: config.json matches"
