# The start of TALLAVO on this Linux machine: `source stubs/start.sh` from the checkout's root.
# It builds tallavo, starts the stand-ins (stubs/standins.sh), points the manifest update at the
# update-server stand-in (TALLAVO_MANIFEST_URL), puts tallavo and the msiexec and winget stand-ins
# (stubs/bin) on PATH, then runs `tallavo --help`.
_tallavo_root=$(realpath "$(dirname "${BASH_SOURCE[0]}")/..")
export WINDOWS_HOST_DIR=${WINDOWS_HOST_DIR:-$_tallavo_root/.standins/windows}
export TALLAVO_MANIFEST_URL=http://127.0.0.1:${TALLAVO_SERVER_PORT:-8554}/Manifest.json
export PATH="$_tallavo_root/stubs/bin:$_tallavo_root/src/bin/Debug/net10.0:$PATH"
dotnet build "$_tallavo_root/src" -nologo -v q && bash "$_tallavo_root/stubs/standins.sh" start && tallavo --help
