#!/bin/bash
# Builds the generator as an assembly named LanlaNor with the game's own property classes, so the
# serialized files name the same assembly and types as the game, then writes Media/ at the root.
# Needs mono's mcs and the built DirectX stand-in (dotnet build LanlaNor.csproj first).
set -e
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "$here/../.." && pwd)
out=${1:-/tmp/MakeAirBattleMedia}
mkdir -p "$out"
cp "$root/stubs/DirectX/bin/Debug/net48/Microsoft.DirectX.dll" "$out/"
mcs -nologo -out:"$out/LanlaNor.exe" -r:"$out/Microsoft.DirectX.dll" -r:System.Drawing.dll -r:System.Windows.Forms.dll \
  "$here/MakeAirBattleMedia.cs" "$root/LanlaNor/AirplaneMisProperties.cs" \
  "$root/LanlaNor/IslandProperty.cs" "$root/LanlaNor/AircraftType.cs"
mono "$out/LanlaNor.exe" "$root"
