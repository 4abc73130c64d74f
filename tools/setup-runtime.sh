#!/usr/bin/env bash
# Installs the 32-bit runtime Lanrivo.dll runs on here (../shared/host-standin.md): Debian's armhf Mono under
# qemu-arm, Xvfb for WinForms, the armhf cross compiler for the native stand-ins, and the dotnet SDK's
# build side. Safe to run again: it skips what is already there.
set -euo pipefail
DIR=${MONO32_DIR:-/opt/mono32}
if [ -x "$DIR/usr/bin/mono-sgen" ] && [ -f "$DIR/config" ] && command -v qemu-arm >/dev/null \
   && command -v arm-linux-gnueabihf-gcc >/dev/null && command -v Xvfb >/dev/null \
   && [ -f /usr/lib/mono/4.5/Mono.Data.Sqlite.dll ]; then
  exit 0
fi
export DEBIAN_FRONTEND=noninteractive
dpkg --add-architecture armhf
apt-get update -qq
apt-get install -y -qq --no-install-recommends qemu-user xvfb mono-devel libmono-system-windows-forms4.0-cil \
  libmono-system-data4.0-cil libmono-system-xml-linq4.0-cil libmono-sqlite4.0-cil \
  gcc-arm-linux-gnueabihf libc6-dev-armhf-cross \
  libc6:armhf zlib1g:armhf libgssapi-krb5-2:armhf libsqlite3-0:armhf libcairo2:armhf libglib2.0-0:armhf \
  libgif7:armhf libjpeg62-turbo:armhf libpng16-16:armhf libtiff6:armhf libexif12:armhf libx11-6:armhf \
  libfontconfig1:armhf libfreetype6:armhf libharfbuzz0b:armhf libpango-1.0-0:armhf libpangocairo-1.0-0:armhf \
  >/dev/null
tmp=$(mktemp -d); chmod 777 "$tmp"  # apt downloads as _apt
(cd "$tmp" && apt-get download -qq mono-runtime-sgen:armhf mono-runtime-common:armhf libgdiplus:armhf)
mkdir -p "$DIR"
for f in "$tmp"/*.deb; do dpkg-deb -x "$f" "$DIR"; done
rm -rf "$tmp"
sed "s#\$mono_libdir#$DIR/usr/lib#" "$DIR/etc/mono/config" > "$DIR/config"
