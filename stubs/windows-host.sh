#!/usr/bin/env bash
# Start of the launcher (QuabeRen) on a stand-in Windows host: lays out XAMPP, the web app's
# folder and the browsers in a new temporary folder, runs `mono QuabeRen.exe ARGS` there with the
# stand-ins of stubs/windows on PATH, then prints that folder and the stand-ins' log.
# HOST_SETUP, when set, is a shell command run in that folder before the launcher starts.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)/windows
exe=$stubs/../../src/QuabeRen/bin/Debug/net48/QuabeRen.exe
w=$(mktemp -d)
x='C:\xampp'
mkdir -p "$w/$x/apache/bin" "$w/$x/mysql/bin" "$w/$x/php" "$w/C:"
ln -s "../$x" "$w/C:/xampp"
cp "$stubs/httpd.exe" "$w/$x/apache/bin/"
cp "$stubs/mysqld.exe" "$w/$x/mysql/bin/"
cp "$stubs/php.exe" "$w/$x/php/"
app=$w/htdocs/quaroza-restaurant
mkdir -p "$app/launcher" "$app/bin" "$app/database" "$app/storage/config" "$app/storage/locks" "$app/storage/logs"
touch "$app/index.html" "$app/database/migrate.php" "$app/storage/locks/.servicios_detenidos"
cp "$stubs/cloudflared.exe" "$app/bin/"
echo tok123 > "$app/storage/config/tunnel_master.token"
truncate -s 6M "$app/storage/logs/cloudflared.log"
cp "$exe" "$app/launcher/"
export HOME=$w/home HOST_LOG=$w/host.log PATH=$stubs:$PATH
unset XDG_DATA_HOME
# Under Mono, LocalApplicationData is $HOME/.local/share; File.Exists takes the launcher's
# backslashes as part of a name, so each browser also gets a link under that one name.
for b in BraveSoftware/Brave-Browser/Application/brave.exe Google/Chrome/Application/chrome.exe Microsoft/Edge/Application/msedge.exe; do
  mkdir -p "$HOME/.local/share/${b%/*}"
  cp "$stubs/${b##*/}" "$HOME/.local/share/$b"
  ln -s "$b" "$HOME/.local/share/${b//\//\\}"
done
cd "$w"
[ -z "$HOST_SETUP" ] || eval "$HOST_SETUP"
touch "$HOST_LOG"
# cat ends once every stand-in that the launcher started has closed the output it inherited.
mono "$app/launcher/QuabeRen.exe" "$@" | cat
echo "$w"
cat "$HOST_LOG"
