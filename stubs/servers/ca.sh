#!/bin/bash
# Stand-in CA material for the local TSA / CRL / OCSP servers (serve.py), made at run time with openssl.
#   ca.sh init   DIR [CA.pem CA.key]  CA (given, or a new RSA one), TSA certificate, OCSP signer, openssl ca db
#   ca.sh issue  DIR NAME CN          NAME.pem + NAME.key (RSA), signed by the CA, recorded as valid
#   ca.sh revoke DIR CERT.pem         marks the certificate revoked (CRL and OCSP answers follow at once)
#   ca.sh valid  DIR CERT.pem         records a certificate the CA issued elsewhere as valid (OCSP: good)
#   ca.sh start  DIR [PORT [PID]]     init if needed, start serve.py in the background, print the port;
#                                     with PID it ends when that process ends
set -euo pipefail
cmd=$1; D=$2; shift 2
here=$(cd "$(dirname "$0")" && pwd)
args=(); for a in "$@"; do [ -e "$a" ] && a=$(realpath "$a"); args+=("$a"); done; set -- "${args[@]}"
mkdir -p "$D"; cd "$D"
leaf() { # NAME CN EXT
    openssl req -new -newkey rsa:2048 -nodes -keyout "$1.key" -subj "/C=CN/O=TalmeVio Test/CN=$2" -out "$1.csr" 2>/dev/null
    printf '%s\n' "basicConstraints=CA:FALSE" "$3" > "$1.ext"
    openssl x509 -req -in "$1.csr" -CA ca.pem -CAkey ca.key -CAcreateserial -days 365 -sha256 \
        -extfile "$1.ext" -out "$1.pem" 2>/dev/null
    rm -f "$1.csr" "$1.ext"
}
case $cmd in
init)
    if [ $# -ge 2 ]; then cp "$1" ca.pem; cp "$2" ca.key
    else openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 3650 -subj "/C=CN/O=TalmeVio Test/CN=TalmeVio Test CA" 2>/dev/null
    fi
    : > index.txt; echo 01 > crlnumber; echo 01 > tsaserial
    cat > ca.cnf <<'CNF'
[ca]
default_ca = CA_default
[CA_default]
database = index.txt
crlnumber = crlnumber
certificate = ca.pem
private_key = ca.key
default_md = sha256
default_crl_days = 1
[tsa_config]
serial = tsaserial
signer_cert = tsa.pem
signer_key = tsa.key
certs = ca.pem
signer_digest = sha256
default_policy = 1.2.3.4.1
digests = sha1, sha256, sha384, sha512, sm3
ess_cert_id_alg = sha256
CNF
    echo "unique_subject = no" > index.txt.attr
    leaf tsa "TalmeVio Test TSA" "extendedKeyUsage=critical,timeStamping"
    leaf ocsp "TalmeVio Test OCSP" "extendedKeyUsage=OCSPSigning"
    ;;
issue)
    leaf "$1" "$2" "keyUsage=critical,digitalSignature,nonRepudiation"
    openssl ca -config ca.cnf -valid "$1.pem" 2>/dev/null
    ;;
revoke|valid)
    openssl ca -config ca.cnf -$cmd "$1" 2>/dev/null
    ;;
start)
    [ -f ca.cnf ] || "$here/ca.sh" init "$D"
    rm -f port
    nohup python3 "$here/serve.py" "$PWD" "${1:-0}" ${2:-} > server.log 2>&1 &
    echo $! > server.pid
    for _ in $(seq 50); do [ -s port ] && break; sleep 0.1; done
    cat port; echo
    ;;
esac
