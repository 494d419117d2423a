#!/usr/bin/env bash
# Starts the program's Windows build under Wine with the stand-ins of this folder:
#   stubs/run-windows.sh ARGS...
#   stubs/run-windows.sh --game WAVFILE [SECONDS]
# The publish, the stand-ins, cables.txt, the wire files and the Wine prefix live in .wine/ (ignored by git).
set -euo pipefail
if [ "$(uname -m)" != x86_64 ]; then echo "The Wine runs need an x86_64 machine." >&2; exit 1; fi
root=$(cd "$(dirname "$0")/.." && pwd)
app=$root/.wine/app
export WINEPREFIX=$root/.wine/prefix WINEDEBUG=-all
log=$root/.wine/build.log
mkdir -p "$app"
# Debian's wine64 package keeps its loader out of PATH.
wine=$(command -v wine64 || echo /usr/lib/wine/wine64)
if [ ! -x "$wine" ] || ! command -v x86_64-w64-mingw32-gcc >/dev/null; then
  (apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q wine64 gcc-mingw-w64-x86-64) >"$log" 2>&1 || { cat "$log" >&2; exit 1; }
fi
for source in "$root"/stubs/*.c; do
  case $(basename "$source" .c) in vrchat) target=$app/VRChat.exe; kind=;; *) target=$app/$(basename "$source" .c).dll; kind=-shared;; esac
  if [ "$source" -nt "$target" ]; then x86_64-w64-mingw32-gcc -O2 -Wall $kind -o "$target" "$source" -lole32 -luuid; fi
done
dotnet publish "$root/src" -r win-x64 --self-contained -o "$app" -v q >"$log" 2>&1 || { cat "$log" >&2; exit 1; }
[ -f "$app/cables.txt" ] || cp "$root/stubs/cables.txt" "$app/cables.txt"
if [ ! -f "$WINEPREFIX/.ready" ]; then
  "$wine" wineboot -i >/dev/null 2>&1
  "$wine" winecfg -v win10 >/dev/null 2>&1
  for value in CurrentBuildNumber CurrentBuild; do
    "$wine" reg add 'HKLM\Software\Microsoft\Windows NT\CurrentVersion' /v $value /t REG_SZ /d 22000 /f >/dev/null 2>&1
  done
  # The MIDI service stand-in serves the service class; Wine's Z: drive is the root folder.
  server='HKCR\CLSID\{2BA15E4E-5417-4A66-85B8-2B2260EFBC84}\InprocServer32'
  "$wine" reg add "$server" /ve /t REG_SZ /d "Z:${app//\//\\}\\midisrv.dll" /f >/dev/null 2>&1
  "$wine" reg add "$server" /v ThreadingModel /t REG_SZ /d Both /f >/dev/null 2>&1
  touch "$WINEPREFIX/.ready"
fi
export WINEDLLOVERRIDES="winmm,mmdevapi=n"
# --game WAVFILE [SECONDS] starts the game stand-in in the background, in the caller's folder, and prints its pid.
if [ "${1:-}" = --game ]; then
  shift
  out=$root/.wine/game.out; : >"$out"
  "$wine" "$app/VRChat.exe" "$@" >"$out" 2>&1 &
  for _ in $(seq 300); do
    pid=$(tr -d '\r' <"$out" | grep -x '[0-9][0-9]*') && { echo "$pid"; exit 0; }
    kill -0 $! 2>/dev/null || break; sleep 0.1
  done
  cat "$out" >&2; exit 1
fi
cd "$app"
exec "$wine" Overpass.WorldMidi.exe "$@"
