# Removes what setup installed: the shortcuts, the Add/Remove Programs entry and, in the install
# folder beside this script, the app, models, runtime, downloads and setup's own files. Everything
# else in the folder, patient records among it, stays.
$ErrorActionPreference = 'SilentlyContinue'
Remove-Item -Force (Join-Path ([Environment]::GetFolderPath('DesktopDirectory')) 'Acute Window.lnk')
$startMenu = Join-Path ([Environment]::GetFolderPath('Programs')) 'Acute Window'
Remove-Item -Force (Join-Path $startMenu 'Acute Window.lnk'), (Join-Path $startMenu 'Uninstall Acute Window.lnk')
Remove-Item -Force $startMenu
Remove-Item -Recurse -Force 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\AcuteWindow'
foreach ($name in 'app', 'models', 'runtime', 'downloads', 'edition.txt', 'setup-log.txt', 'Start-AcuteWindow.ps1', 'Uninstall-AcuteWindow.ps1')
{
    Remove-Item -Recurse -Force (Join-Path $PSScriptRoot $name)
}
