# ANNA update installer: started by ANNA with the verified MSI next to this script.
# Waits for ANNA to exit, checks the MSI once more, installs it silently and starts ANNA again.
param(
    [Parameter(Mandatory = $true)][int]$ParentId,
    [Parameter(Mandatory = $true)][string]$MsiPath,
    [Parameter(Mandatory = $true)][string]$ExpectedHash,
    [Parameter(Mandatory = $true)][string]$InstallFolder
)
$ErrorActionPreference = 'Stop'
$log = Join-Path (Split-Path -Parent $MsiPath) 'InstallUpdate.log'
try {
    Wait-Process -Id $ParentId -ErrorAction SilentlyContinue
    $hash = (Get-FileHash -LiteralPath $MsiPath -Algorithm SHA256).Hash
    if ($hash -ne $ExpectedHash) { throw 'Die Prüfsumme des Updates stimmt nicht. Es wird nicht installiert.' }
    $msi = Start-Process -FilePath (Join-Path $env:SystemRoot 'System32\msiexec.exe') -Wait -PassThru `
        -ArgumentList @('/i', "`"$MsiPath`"", '/qn', '/norestart')
    if ($msi.ExitCode -notin 0, 3010) { throw "msiexec beendet mit Code $($msi.ExitCode)." }
}
catch {
    Add-Content -LiteralPath $log -Value "$(Get-Date -Format s) Update nicht installiert: $_"
}
finally {
    $anna = Join-Path $InstallFolder 'ANNA.exe'
    if (Test-Path -LiteralPath $anna) { Start-Process -FilePath $anna -WorkingDirectory $InstallFolder }
}
