# PINGdBm: the app. PINGdBm.exe starts it in Windows PowerShell 5.1 as
#   -File PINGdBm.ps1 -LaunchTicks <ticks> [switches]
# It loads the UI assembly that the launcher compiles into cache\ (or compiles GlutUI.cs itself
# while that is not there yet), reads settings.ini and shows the main window until it is closed.
param([long]$LaunchTicks = 0)

Add-Type -AssemblyName System.Drawing, System.Windows.Forms

# The name that Launcher.PrecompileUi gives: "glutui-" and the first 6 bytes of
# SHA-256(source + "|" + runtime version) in hex.
$code = [IO.File]::ReadAllText((Join-Path $PSScriptRoot 'GlutUI.cs'), [Text.Encoding]::UTF8)
$sha  = [Security.Cryptography.SHA256]::Create()
$hash = -join ($sha.ComputeHash([Text.Encoding]::UTF8.GetBytes($code + '|' + [Environment]::Version.ToString()))[0..5] | ForEach-Object { $_.ToString('x2') })
$dll  = Join-Path $PSScriptRoot "cache\glutui-$hash.dll"
if (Test-Path -LiteralPath $dll) { Add-Type -Path $dll }
else { Add-Type -TypeDefinition $code -ReferencedAssemblies System.Drawing, System.Windows.Forms, Accessibility }

$settings = @{}
foreach ($line in Get-Content -LiteralPath (Join-Path $PSScriptRoot 'settings.ini') -Encoding UTF8) {
    if ($line -match '^\s*([^;#\[][^=]*)=(.*)$') { $settings[$Matches[1].Trim()] = $Matches[2].Trim() }
}

[Windows.Forms.Application]::EnableVisualStyles()
[Windows.Forms.Application]::Run([GlutUI.MainWindow]::new($settings))
