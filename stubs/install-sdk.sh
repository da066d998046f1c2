#!/usr/bin/env bash
# Plays the installer of the Content Manager .NET SDK for its stand-in (stubs/HP.HPTRIM.SDK):
# builds it and writes its folder as INSTALLDIR into Mono's registry, where the library looks.
set -e
sdk="$(cd "$(dirname "$0")" && pwd)/HP.HPTRIM.SDK"
dotnet build "$sdk" -c Release -nologo -v q
csharp -e "Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@\"SOFTWARE\Micro Focus\Content Manager\MSISettings\").SetValue(\"INSTALLDIR\", \"$sdk/bin/Release/net48\");"
