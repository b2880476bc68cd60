#!/bin/bash
# Makes a WELTANO_HOME folder for libweltano.so (stubs/native): a small RSA CA (trust/, ca/), two devices
# with a PKCS#12 key pair each (RSA and SM2, PIN 123456), the user store store/my (both, and an encryption
# certificate whose key no device holds) and an RSA TSA key (tsa/). The PKCS#12 files use 3DES and a SHA-1 MAC
# so that Mono can read them too.
# Usage: make-home.sh <folder>
set -euo pipefail
root=${1:?usage: make-home.sh <folder>}
pin=123456
mkdir -p "$root"/{ca,trust,store/my,tsa,devices/TV0001RSA,devices/TV0002SM2}
cd "$root"
o() { local e; e=$(openssl "$@" 2>&1) || { echo "$e" >&2; return 1; }; }
cat > ca/ext.cnf <<'X'
[req]
distinguished_name=dn
[dn]
[ca]
basicConstraints=critical,CA:TRUE
keyUsage=critical,keyCertSign,cRLSign
subjectKeyIdentifier=hash
[leaf]
basicConstraints=CA:FALSE
keyUsage=critical,digitalSignature,nonRepudiation
subjectKeyIdentifier=hash
authorityKeyIdentifier=keyid
[enc]
basicConstraints=CA:FALSE
keyUsage=critical,keyEncipherment
[tsa]
basicConstraints=CA:FALSE
keyUsage=critical,digitalSignature
extendedKeyUsage=critical,timeStamping
X
o genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out ca/ca.key
o req -new -x509 -key ca/ca.key -sha256 -days 3650 -subj "/C=CN/O=TalmeVio Test/CN=TalmeVio Test CA" \
    -config ca/ext.cnf -extensions ca -out ca/ca.pem
cp ca/ca.pem trust/ca.pem
serial=1000
issue() {  # issue <key> <subject> <ext> <out> [req options...]
    local key=$1 subj=$2 ext=$3 out=$4; shift 4
    o req -new -config ca/ext.cnf -key "$key" -subj "$subj" "$@" -out "$out.csr"
    serial=$((serial + 1))
    o x509 -req -in "$out.csr" -CA ca/ca.pem -CAkey ca/ca.key -set_serial $serial -days 1825 -sha256 \
        -extfile ca/ext.cnf -extensions "$ext" -out "$out"
    rm -f "$out.csr"
}
o genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out ca/rsa.key
issue ca/rsa.key "/C=CN/ST=Beijing/L=Haidian/O=TalmeVio Test/OU=Signing/CN=TalmeVio RSA Signer" leaf ca/rsa.pem -sha256
o genpkey -algorithm SM2 -out ca/sm2.key
issue ca/sm2.key "/C=CN/ST=Guangdong/L=Guangzhou/O=TalmeVio Test/OU=Sealing/CN=TalmeVio SM2 Signer" leaf ca/sm2.pem -sm3
o genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out ca/enc.key
issue ca/enc.key "/C=CN/O=TalmeVio Test/CN=TalmeVio Encryption" enc store/my/enc.pem -sha256
o genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out tsa/tsa.key
issue tsa/tsa.key "/C=CN/O=TalmeVio Test/CN=TalmeVio Test TSA" tsa tsa/tsa.pem -sha256
for k in rsa:TV0001RSA sm2:TV0002SM2; do
    name=${k%%:*} dev=devices/${k#*:}
    o pkcs12 -export -inkey ca/$name.key -in ca/$name.pem -certfile ca/ca.pem -name "$name" \
        -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass:$pin -out $dev/$name.p12
    printf 'type=5\npin=%s\nretries=6\nlabel=TalmeVio %s key\n' $pin "$name" > $dev/device.ini
    cp ca/$name.pem store/my/$name.pem
done
echo "$root"
