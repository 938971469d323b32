@echo off
rem Removes the endpoint agent. Argument: the product code it is registered under
rem (HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\<code>).
rem EAUninstall.dat, when sent, lies beside this file for the agent's tamper protection to read.
rem The uninstall log is written beside this file as EAInstallMsi.log.
setlocal
msiexec /x "%~1" /qn /norestart /l*v "%~dp0EAInstallMsi.log"
exit /b %ERRORLEVEL%
