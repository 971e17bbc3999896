@echo off
rem Opens the setup dialog of the installed helper, starting it when it is not running.
start "" "%LOCALAPPDATA%\CodexOfficialUsage\app\OfficialUsage.exe" --configure
