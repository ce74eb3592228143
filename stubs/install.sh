#!/usr/bin/env bash
# Stand-in for the installer: records the install folder in the registry, as VersionUtils reads it
# (HKCU\Software\selletia.ESign, value selletia.ESign, ending in the path separator).
# Usage: bash stubs/install.sh FOLDER_OF_selletia.ESign.Application.exe
set -euo pipefail
folder=$(cd "$1" && pwd)/
csharp -e "Microsoft.Win32.Registry.SetValue(@\"HKEY_CURRENT_USER\\Software\\selletia.ESign\", \"selletia.ESign\", @\"$folder\");"
