#!/usr/bin/env bash
# Makes a stand-in game folder: copies template/ (MelroTra.ini, fdb/, Interface/Addons/ with a
# sample addon, client.exe), packs update-inf/*.ini into update.inf (a password zip, as the
# launcher reads it), and publishes the launcher's desktop apphost (SoltaLor.Desktop) into it,
# since the launcher takes its own folder as the game folder.
# SOLTALOR_GAME_VERSION=<version> puts that Current_Version in version.ini and update.ini instead
# of update-inf's (e.g. 11.1.1.5002.en, the patch mirror's latest, for a game that needs no update).
# Also makes the game's settings folder where the launcher looks by default (Documents, the folder
# BackupService.GetInterfaceSavePath names) from settings-template/, as a played game leaves it,
# only when it does not exist yet: an existing one is never touched.
# Usage: stubs/GameFolder/make-game-folder.sh <game folder> [--no-launcher]
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
root="$(cd "$here/../.." && pwd)"
dest="${1:?usage: make-game-folder.sh <game folder> [--no-launcher]}"
# The password literal the launcher's code uses for update.inf (ViewModels/MainViewModel.ServerStatus.cs).
update_inf_password='<update-inf-password>'

command -v zip >/dev/null || { echo "make-game-folder: 'zip' is missing (apt-get install zip)" >&2; exit 1; }
mkdir -p "$dest"
dest="$(cd "$dest" && pwd)"
cp -a "$here/template/." "$dest/"
rm -f "$dest/update.inf"
inf="$(mktemp -d)"
trap 'rm -rf "$inf"' EXIT
cp "$here/update-inf/"*.ini "$inf/"
if [[ -n "${SOLTALOR_GAME_VERSION:-}" ]]; then
  sed -i "s/^Current_Version=.*/Current_Version=$SOLTALOR_GAME_VERSION/" "$inf/version.ini" "$inf/update.ini"
fi
(cd "$inf" && zip -q -X -P "$update_inf_password" "$dest/update.inf" ./*.ini)

settings="$HOME/Documents/Chronicles of Arcadia"
if [[ ! -e "$settings" ]]; then
  mkdir -p "$settings"
  cp -a "$here/settings-template/." "$settings/"
fi

if [[ "${2:-}" != "--no-launcher" ]]; then
  dotnet publish "$root/SoltaLor.Desktop/SoltaLor.Desktop.csproj" -c Debug -o "$dest" -nologo -v q
fi
echo "Game folder ready: $dest"
