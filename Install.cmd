@echo off
rem Installs the folder this file stands in (the build output) for the current user, records the
rem Node.js runtime and the installation time, then opens the setup dialog.
setlocal
set "APP=%LOCALAPPDATA%\CodexOfficialUsage\app"
set "DATA=%LOCALAPPDATA%\CodexOfficialUsage\data"
if exist "%APP%\OfficialUsage.exe" "%APP%\OfficialUsage.exe" --stop
robocopy "%~dp0." "%APP%" /E /NFL /NDL /NJH /NJS /NP >nul
if errorlevel 8 echo Copy failed.& exit /b 1
if not exist "%APP%\runtime" mkdir "%APP%\runtime"
if exist "%APP%\runtime\node.exe" goto data
set "NODE="
for /f "delims=" %%N in ('where node.exe 2^>nul') do if not defined NODE set "NODE=%%N"
if not defined NODE echo Node.js was not found on PATH.& exit /b 1
> "%APP%\runtime\node-path.txt" echo %NODE%
:data
if not exist "%DATA%" mkdir "%DATA%"
for /f "delims=" %%T in ('powershell -NoProfile -Command "(Get-Date).ToUniversalTime().ToString('o')"') do set "NOW=%%T"
if not exist "%DATA%\installation.json" > "%DATA%\installation.json" echo {"installedAt": "%NOW%"}
start "" "%APP%\OfficialUsage.exe" --configure
