#!/bin/sh
# Stand-in for the product's installer: writes InstallDir (this folder, which holds the
# HD-OptiPng.exe stand-in) under HKLM\Software\BrilaLix in Mono's registry. Run as root.
set -e
dir=$(cd "$(dirname "$0")" && pwd)
csharp -e "Microsoft.Win32.Registry.LocalMachine.CreateSubKey(\"Software\\\\BrilaLix\").SetValue(\"InstallDir\", \"$dir\");"
