#!/usr/bin/env bash
# Stand-in for the publisher's update server: static files beside each other, built for FILE with
# a build stamp newer than now and served on 127.0.0.1:PORT (settings.json's UpdateUrl:
# http://127.0.0.1:PORT/). The package is signed with the stand-in key beside this script, whose
# certificate is the ReadCI.UpdateSigner.cer that ReadCI.Core embeds.
#   latest.json     UpdateInfo: version, build, and the linux-x64 package's url, size and sha256
#   changelog.json  two ChangelogEntry, notes in ro and en
#   <package>       a tar.gz holding FILE as its one executable
#   <package>.sig   RSA PKCS#1 v1.5 over SHA-256 of the package bytes
# Usage: serve.sh PORT FILE
set -euo pipefail
[ $# -eq 2 ] || { echo "usage: $0 PORT FILE" >&2; exit 2; }
port=$1
file=$(realpath "$2")
here=$(cd "$(dirname "$0")" && pwd)
www=$(mktemp -d)
trap 'rm -rf "$www"' EXIT

build=$(date -u -d '+1 minute' +%Y%m%d.%H%M)
earlier=$(date -u +%Y%m%d.%H%M)
package=ReadCI.Gui-linux-x64.tar.gz
tar -czf "$www/$package" -C "$(dirname "$file")" "$(basename "$file")"
openssl dgst -sha256 -sign "$here/signing-key.pem" -out "$www/$package.sig" "$www/$package"
size=$(stat -c %s "$www/$package")
sha=$(sha256sum "$www/$package" | cut -d' ' -f1)

cat > "$www/latest.json" <<JSON
{
  "version": "1.0.1",
  "build": "$build",
  "linux-x64": { "url": "$package", "size": $size, "sha256": "$sha" }
}
JSON
cat > "$www/changelog.json" <<JSON
[
  { "date": "$build", "ro": ["Actualizările se instalează dintr-un clic."], "en": ["Updates install with one click."] },
  { "date": "$earlier", "ro": ["Fișa de identitate se tipărește mai repede."], "en": ["The identity sheet prints faster."] }
]
JSON
echo "Serving build $build of $(basename "$file") on http://127.0.0.1:$port/"
cd "$www"
python3 -m http.server "$port" --bind 127.0.0.1
