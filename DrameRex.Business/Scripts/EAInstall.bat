@echo off
rem Installs the endpoint agent with the bootstrapper sent beside this file (the admin share).
rem Arguments, each quoted and " " when not set: Sirius channel, proxy server, proxy port,
rem proxy user, proxy password (encrypted), bypass proxy on local, console group id.
rem The bootstrapper log is written beside this file as EAInstallMsi.log.
setlocal
set "HERE=%~dp0"
set "SETUP=%HERE%EndpointAgentSetup.exe"
rem Windows XP and Server 2003 (version 5.x) take their own bootstrapper.
ver | find "Version 5." >nul && set "SETUP=%HERE%EndpointAgentSetupXP.exe"
set PROPERTIES=NEBULA_SIRIUS_CHANNEL="%~1"
if not "%~2"==" " if not "%~2"=="" set PROPERTIES=%PROPERTIES% NEBULA_PROXY_SERVER="%~2" NEBULA_PROXY_PORT="%~3" NEBULA_PROXY_USER="%~4" NEBULA_PROXY_PWD_ENCRYPT="%~5" NEBULA_BYPASS_ON_LOCAL="%~6"
if not "%~7"==" " if not "%~7"=="" set PROPERTIES=%PROPERTIES% GROUP="%~7"
"%SETUP%" %PROPERTIES% /quiet /log "%HERE%EAInstallMsi.log"
exit /b %ERRORLEVEL%
