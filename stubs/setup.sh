#!/usr/bin/env bash
# Brings up what stands in for ReadCI's hosts; idempotent, run as root by
# .ci/run and before a manual start:
# - the Debian packages: Xvfb for a machine without a display, SoftHSM2 and p11tool for the MAI
#   middleware, CUPS with a PDF queue for the printer, python3 for the card stand-in;
# - the MAI middleware's PKCS#11 module: SoftHSM2, linked where PlatformPaths looks on Linux, with
#   the card's two applications made afresh (keys and certificates by openssl, none committed);
# - CUPS with the queue PDF (jobs land as PDF files in the user's ~/PDF).
set -euo pipefail

packages=(xvfb xauth softhsm2 gnutls-bin openssl cups cups-client printer-driver-cups-pdf
          python3 fonts-dejavu-core libfontconfig1 libice6 libsm6 poppler-utils)
missing=()
for p in "${packages[@]}"; do
  dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

# ── MAI middleware: SoftHSM2 at the IDPlugClassic module path ─────────────────
module=/usr/lib/softhsm/libsofthsm2.so
mkdir -p /usr/lib/idplugclassic
ln -sf "$module" /usr/lib/idplugclassic/libidplug-pkcs11.so

auth_token="PKI Application"
sign_token="Advanced Signature"
holder="/C=RO/SN=EXEMPLU/GN=MARIA ELENA/CN=EXEMPLU MARIA ELENA"   # the sample card's MRZ
for t in "$auth_token" "$sign_token"; do
  softhsm2-util --delete-token --token "$t" >/dev/null 2>&1 || true
done
softhsm2-util --init-token --free --label "$auth_token" --so-pin 12345678 --pin 1234 >/dev/null
softhsm2-util --init-token --free --label "$sign_token" --so-pin 12345678 --pin 123456 >/dev/null

work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cd "$work"
cat > ca.cnf <<EOF
[ca]
default_ca = standin
[standin]
database = $work/index.txt
new_certs_dir = $work
serial = $work/serial
default_md = sha384
policy = any
unique_subject = no
email_in_dn = no
[any]
countryName = optional
organizationName = optional
surname = optional
givenName = optional
commonName = supplied
[root]
basicConstraints = critical, CA:true
keyUsage = critical, keyCertSign, cRLSign
subjectKeyIdentifier = hash
[issuing]
basicConstraints = critical, CA:true, pathlen:0
keyUsage = critical, keyCertSign, cRLSign
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid
[holder_auth]
basicConstraints = critical, CA:false
keyUsage = critical, digitalSignature
extendedKeyUsage = clientAuth
authorityKeyIdentifier = keyid
[holder_sign]
basicConstraints = critical, CA:false
keyUsage = critical, nonRepudiation
authorityKeyIdentifier = keyid
EOF
touch index.txt
echo 1000 > serial
# Valid from yesterday, so a clock a little behind still accepts them.
from=$(date -u -d yesterday +%y%m%d%H%M%SZ)
key() { openssl genpkey -algorithm EC -pkeyopt ec_paramgen_curve:P-384 -out "$1.key" 2>/dev/null; }
# issue NAME SUBJECT SECTION [ISSUER]: a certificate for NAME.key, self-signed without ISSUER.
issue() {
  openssl req -new -key "$1.key" -subj "$2" -out "$1.csr"
  if [ $# -lt 4 ]; then
    openssl ca -batch -config ca.cnf -selfsign -keyfile "$1.key" -in "$1.csr" -out "$1.pem" \
      -startdate "$from" -days 3650 -extensions "$3" 2>/dev/null
  else
    openssl ca -batch -config ca.cnf -cert "$4.pem" -keyfile "$4.key" -in "$1.csr" -out "$1.pem" \
      -startdate "$from" -days 1825 -extensions "$3" 2>/dev/null
  fi
}
key root;    issue root "/C=RO/O=ReadCI stand-in/CN=CEI Root CA (stand-in)" root
key issuing; issue issuing "/C=RO/O=ReadCI stand-in/CN=CEI Issuing CA (stand-in)" issuing root
key auth;    issue auth "$holder" holder_auth issuing
key sign;    issue sign "$holder" holder_sign issuing

# write TOKEN PIN FILE LABEL [ID]: a certificate (.pem) or a private key (.key) onto the token.
write() {
  local what=--load-certificate
  [[ $3 == *.key ]] && what=--load-privkey
  p11tool --provider "$module" --login --set-pin "$2" --write "$what" "$3" --label "$4" \
    ${5:+--id "$5"} "pkcs11:token=${1// /%20}" >/dev/null 2>&1
}
write "$auth_token" 1234 auth.key "Authentication key" 01
write "$auth_token" 1234 auth.pem "Certificate ECC Authentication" 01
write "$sign_token" 123456 sign.key "Advanced Signature key" 02
write "$sign_token" 123456 sign.pem "Certificate ECC Advanced Signature" 02
write "$sign_token" 123456 issuing.pem "CA CEI Issuing" 03
write "$sign_token" 123456 root.pem "CA CEI Root" 04
echo "SoftHSM2: tokens '$auth_token' (PIN 1234) and '$sign_token' (PIN 123456) at /usr/lib/idplugclassic"

# ── Printer: CUPS with the PDF queue ───────────────────────────────────────────
pgrep -x cupsd >/dev/null || cupsd
for _ in $(seq 50); do lpstat -r >/dev/null 2>&1 && break; sleep 0.2; done
lpadmin -p PDF -v cups-pdf:/ -E -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
echo "CUPS: $(lpstat -e | tr '\n' ' ')"
