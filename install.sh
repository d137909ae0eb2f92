#!/usr/bin/env bash
# Installs NPoint into one folder: bash install.sh [DIR]   (DIR defaults to ./install)
# The Manager (NPointManager), NPointReader.exe, NPointWriter.exe and the NPointUpdater.exe
# stand-in with their <Assembly>.dll.config files, plus NPointConfiguration/ and logs/.
set -euo pipefail
cd "$(dirname "$0")"
DIR="$(realpath -m "${1:-install}")"
mkdir -p "$DIR/NPointConfiguration" "$DIR/logs"

for project in Solneno.NPoint.Manager/NPointManager.csproj NPoint.Reader/NPointReader.csproj NPoint.Writer/NPointWriter.csproj \
               stubs/NPointUpdater/NPointUpdater.csproj; do
    dotnet publish "$project" -c Release -o "$DIR" -nologo -v q
done

# The Manager starts the workers and the updater by these names (CreateDefaultConfiguration,
# NPointSettingsCollection.Read), so the Linux apphosts take the .exe names.
for name in NPointReader NPointWriter NPointUpdater; do
    mv -f "$DIR/$name" "$DIR/$name.exe"
done

# The Config Manager (net48, run with Mono) in DIR/ConfigurationManager/; its NPointConfiguration
# and logs are links to DIR's, so it edits the same data.bin and logs into the same folder.
dotnet publish NPointConfigurationManager/NPointConfigurationManager.csproj -c Release -o "$DIR/ConfigurationManager" -nologo -v q
ln -sfn "$DIR/NPointConfiguration" "$DIR/ConfigurationManager/NPointConfiguration"
ln -sfn "$DIR/logs" "$DIR/ConfigurationManager/logs"
# Its About box reads the versions of NPointManager.exe, NPointReader.exe and NPointWriter.exe beside it.
for name in NPointManager NPointReader NPointWriter; do
    ln -sfn "$DIR/$name.dll" "$DIR/ConfigurationManager/$name.exe"
done

echo "Installed into $DIR; start with: $DIR/NPointManager"
