#!/bin/bash
# Makes a one-page PDF sealed with an SES e-seal (SubFilter GM.sm2seal): a seal (picture, SM2 maker signature)
# and an SES_Signature over the SM3 hash of the PDF's signed byte ranges, built with openssl.
# usage: make-sealed-pdf.sh out.pdf signer-key.pem signer-cert.pem format(1|2) [picture.png]
#   env MAKER_KEY/MAKER_CERT: the seal maker (default: the signer); SEAL_TIME: signing time (YYYYMMDDHHMMSSZ);
#   env TSA_KEY/TSA_CERT (format 2): add an RFC 3161 time stamp over the signature value, made by openssl ts.
set -e
out=$1 key=$2 cert=$3 fmt=${4:-2} pic=${5:-$(dirname "$0")/seal.png}
mkey=${MAKER_KEY:-$key} mcert=${MAKER_CERT:-$cert}
when=${SEAL_TIME:-$(date -u +%Y%m%d%H%M%SZ)}
w=$(mktemp -d); trap 'rm -rf "$w"' EXIT
hex() { xxd -p "$1" | tr -d '\n'; }
der() { openssl x509 -in "$1" -outform DER -out "$w/c.der"; hex "$w/c.der"; }
sign() { openssl pkeyutl -sign -inkey "$1" -rawin -digest sm3 -pkeyopt distid:1234567812345678 -in "$2" -out "$3"; }
gen() { openssl asn1parse -genconf "$w/ses.cnf" -genstr "$1" -out "$2" -noout; }

# 1. the PDF with a /Contents placeholder
N=8192
body() {
  printf '%%PDF-1.7\n%%\xe2\xe3\xcf\xd3\n' >"$w/p"
  off=()
  obj() { off+=($(wc -c <"$w/p")); printf '%s 0 obj\n%s\nendobj\n' "$1" "$2" >>"$w/p"; }
  obj 1 '<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [4 0 R] /SigFlags 3 >> >>'
  obj 2 '<< /Type /Pages /Kids [3 0 R] /Count 1 >>'
  obj 3 '<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 300] /Annots [4 0 R] >>'
  obj 4 '<< /Type /Annot /Subtype /Widget /FT /Sig /T (Seal1) /Rect [0 0 0 0] /F 132 /P 3 0 R /V 5 0 R >>'
  off+=($(wc -c <"$w/p"))
  printf '5 0 obj\n<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /GM.sm2seal /M (D:%s) /ByteRange [0 %-10s %-10s %-10s] /Contents <' \
    "${when%Z}" "$1" "$2" "$3" >>"$w/p"
  a=$(wc -c <"$w/p"); a=$((a-1))
  head -c $((2*N)) /dev/zero | tr '\0' 0 >>"$w/p"
  printf '> >>\nendobj\n' >>"$w/p"
  b=$((a+2*N+2))
  x=$(wc -c <"$w/p")
  { printf 'xref\n0 6\n0000000000 65535 f \n'; for o in "${off[@]}"; do printf '%010d 00000 n \n' "$o"; done
    printf 'trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n%s\n%%%%EOF\n' "$x"; } >>"$w/p"
}
body 0 0 0
c=$(( $(wc -c <"$w/p") - b ))
body "$a" "$b" "$c"
{ head -c "$a" "$w/p"; tail -c "$c" "$w/p"; } | openssl dgst -sm3 -binary >"$w/hash"

# 2. the seal (SESeal) signed by its maker, then the SES_Signature signed by the signer
if [ "$fmt" = 1 ]; then ver=2 D=UTCTIME t=${when:2}; else ver=4 D=GENERALIZEDTIME t=$when; fi
cat >"$w/ses.cnf" <<CNF
[header]
id=IA5STRING:ES
version=INTEGER:$ver
vid=IA5STRING:TalmeVio
[property]
type=INTEGER:1
name=UTF8String:Test seal
$( [ "$fmt" = 2 ] && echo 'certListType=INTEGER:1' || true )
certList=SEQUENCE:certlist
createDate=$D:$t
validStart=$D:$t
validEnd=$D:$t
[certlist]
c1=FORMAT:HEX,OCTETSTRING:$(der "$cert")
[picture]
type=IA5STRING:PNG
data=FORMAT:HEX,OCTETSTRING:$(hex "$pic")
width=INTEGER:40
height=INTEGER:40
[sealinfo]
header=SEQUENCE:header
esID=IA5STRING:TV-0001
property=SEQUENCE:property
picture=SEQUENCE:picture
[makertbs]
sealInfo=SEQUENCE:sealinfo
cert=FORMAT:HEX,OCTETSTRING:$(der "$mcert")
alg=OID:1.2.156.10197.1.501
CNF
gen SEQUENCE:makertbs "$w/mtbs"
sign "$mkey" "$w/mtbs" "$w/msig"
if [ "$fmt" = 1 ]; then
  cat >>"$w/ses.cnf" <<CNF
[signinfo]
cert=FORMAT:HEX,OCTETSTRING:$(der "$mcert")
alg=OID:1.2.156.10197.1.501
signData=FORMAT:HEX,BITSTRING:$(hex "$w/msig")
[eseal]
sealInfo=SEQUENCE:sealinfo
signInfo=SEQUENCE:signinfo
[tbs]
version=INTEGER:2
eseal=SEQUENCE:eseal
timeInfo=BITSTRING:$when
dataHash=FORMAT:HEX,BITSTRING:$(hex "$w/hash")
propertyInfo=IA5STRING:ByteRange
cert=FORMAT:HEX,OCTETSTRING:$(der "$cert")
alg=OID:1.2.156.10197.1.501
CNF
  gen SEQUENCE:tbs "$w/tbs"
  sign "$key" "$w/tbs" "$w/sig"
  printf '[ses]\ntoSign=SEQUENCE:tbs\nsignature=FORMAT:HEX,BITSTRING:%s\n' "$(hex "$w/sig")" >>"$w/ses.cnf"
else
  cat >>"$w/ses.cnf" <<CNF
[eseal]
sealInfo=SEQUENCE:sealinfo
cert=FORMAT:HEX,OCTETSTRING:$(der "$mcert")
alg=OID:1.2.156.10197.1.501
signedValue=FORMAT:HEX,BITSTRING:$(hex "$w/msig")
[tbs]
version=INTEGER:4
eseal=SEQUENCE:eseal
timeInfo=GENERALIZEDTIME:$when
dataHash=FORMAT:HEX,BITSTRING:$(hex "$w/hash")
propertyInfo=IA5STRING:ByteRange
CNF
  gen SEQUENCE:tbs "$w/tbs"
  sign "$key" "$w/tbs" "$w/sig"
  printf '[ses]\ntoSign=SEQUENCE:tbs\ncert=FORMAT:HEX,OCTETSTRING:%s\nalg=OID:1.2.156.10197.1.501\nsignature=FORMAT:HEX,BITSTRING:%s\n' \
    "$(der "$cert")" "$(hex "$w/sig")" >>"$w/ses.cnf"
  if [ -n "$TSA_KEY" ]; then
    printf '[tsa_config1]\ndefault_policy=1.2.3.4.1\ndigests=sha256\naccuracy=secs:1\nsigner_digest=sha256\ness_cert_id_chain=no\nserial=%s/serial\n' "$w" >"$w/ts.cnf"
    echo 01 >"$w/serial"
    openssl ts -query -data "$w/sig" -sha256 -cert -out "$w/tq" 2>/dev/null
    openssl ts -reply -config "$w/ts.cnf" -section tsa_config1 -queryfile "$w/tq" -inkey "$TSA_KEY" -signer "$TSA_CERT" \
      -token_out -out "$w/tok" 2>/dev/null
    printf 'ts=EXPLICIT:0,FORMAT:HEX,BITSTRING:%s\n' "$(hex "$w/tok")" >>"$w/ses.cnf"
  fi
fi
gen SEQUENCE:ses "$w/ses"
s=$(hex "$w/ses" | tr a-f A-F)
[ ${#s} -le $((2*N)) ]
printf '%s' "$s" | dd of="$w/p" bs=1 seek=$((a+1)) conv=notrunc status=none
cp "$w/p" "$out"
