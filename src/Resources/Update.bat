@echo off
rem Replaces EvdeVo with its newer build: asks the running program to close, so that it still
rem saves its settings, copies the new build over it until the copy succeeds, then starts it.
for %%F in ("@__executingLocation") do taskkill /im "%%~nxF" >nul 2>&1
:copy
timeout /t 1 /nobreak >nul
copy /y "@__updateLocation" "@__executingLocation" >nul 2>&1 || goto copy
start "" "@__executingLocation"
