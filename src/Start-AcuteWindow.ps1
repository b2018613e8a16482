# Starts Acute Window from the app folder beside this script, with this folder as the working
# directory.
Start-Process -FilePath (Join-Path $PSScriptRoot 'app\AcuteWindow.exe') -WorkingDirectory $PSScriptRoot
