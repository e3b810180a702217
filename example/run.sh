#!/usr/bin/env bash
# Publishes and packs the example as 1.0.0 and 2.0.0, installs 1.0.0, updates it from the folder
# feed, then packs 3.0.0 and updates from a web feed on 127.0.0.1 through the delta package, and
# finally shows a rejected feed URI. Needs the .NET SDK, python3 and Debian's squashfs-tools.
set -euo pipefail
cd "$(dirname "$0")"
id=IxvidorUpdaterExample
exe=Ixvidor.Updater.Velopack.Example
case "$(uname -m)" in aarch64|arm64) rid=linux-arm64 ;; *) rid=linux-x64 ;; esac
command -v mksquashfs >/dev/null || { apt-get update -qq && apt-get install -y -qq squashfs-tools >/dev/null; }
out=$PWD/out
rm -rf "$out" && mkdir -p "$out/install"
[ -x "$out/../.tools/vpk" ] || dotnet tool install vpk --version 1.2.161 --tool-path "$PWD/.tools" >/dev/null
pack() { # $1: version
	dotnet publish . -c Release -r "$rid" --self-contained -p:Version="$1" -o "$out/publish-$1" -v q -nologo >/dev/null
	echo "Version $1: built by example/run.sh" > "$out/notes-$1.md"
	.tools/vpk pack -u "$id" -v "$1" -r "$rid" -p "$out/publish-$1" -e "$exe" -o "$out/releases" \
		--releaseNotes "$out/notes-$1.md" >/dev/null
}
app() { # the working folder is the content root; Velopack's updater logs only its warnings here
	(cd "$out" && APPIMAGE_EXTRACT_AND_RUN=1 "$out/install/$id.AppImage" "$@") | grep -v '\] \[INFO\] ' || true
}
settle() { sleep 2; while pgrep -f UpdateNix >/dev/null; do sleep 1; done; }
pack 1.0.0
cp "$out/releases/$id.AppImage" "$out/install/"
cp appsettings.json "$out/"
pack 2.0.0
rm -rf "/var/tmp/velopack/$id/packages"
echo "== Folder feed (\"releases\" from appsettings.json)"
app; settle
echo "== Installed now"
app releases
pack 3.0.0
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$out/releases" >/dev/null 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 1
echo "== Web feed (http://127.0.0.1:$port/)"
app "http://127.0.0.1:$port/"; settle
echo "== Installed now"
app "http://127.0.0.1:$port/"
echo "== Rejected feed (ftp://127.0.0.1/feed)"
app ftp://127.0.0.1/feed
