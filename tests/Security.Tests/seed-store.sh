#!/bin/bash
# Test data: seeds a store folder (BH_STORE) with openssl: ROOT/ca.cer (its key ca.key beside the folder),
# MY/user.cer+user.key (issued by the CA, INN, sign tools, key encrypted with PIN 1234),
# MY/self.cer+self.key (self-signed EC, no extensions). Prints "user=SERIAL" and "self=SERIAL".
set -e
S=$1
rm -rf "$S"; mkdir -p "$S/ROOT" "$S/MY" "$S/CA"
W=$(mktemp -d)
cd "$W"
openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out ca.key 2>/dev/null
openssl req -x509 -new -key ca.key -days 3650 -subj "/C=RU/O=Test CA Org/CN=Test Root CA" \
  -addext "basicConstraints=critical,CA:true" -addext "keyUsage=critical,keyCertSign,cRLSign" -out ca.pem
cat > user.ext <<'X'
basicConstraints=CA:false
keyUsage=critical,digitalSignature,nonRepudiation,keyEncipherment
extendedKeyUsage=clientAuth,emailProtection
subjectAltName=email:ivanov@example.org
1.2.643.100.111=ASN1:UTF8String:Test sign tool 1.0
1.2.643.100.112=ASN1:SEQUENCE:ist
[ist]
a=UTF8:Test sign tool 1.0
b=UTF8:Test CA tool 2.0
c=UTF8:Conformity 111
d=UTF8:Conformity 222
X
openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -aes256 -pass pass:1234 -out user.key 2>/dev/null
openssl req -new -key user.key -passin pass:1234 -utf8 \
  -subj "/C=RU/ST=77 Moscow/L=Moscow/O=OOO Romashka/OU=IT/title=Director/CN=Ivanov Ivan/SN=Ivanov/GN=Ivan Ivanovich/emailAddress=ivanov@example.org/1.2.643.3.131.1.1=770123456789/1.2.643.100.1=1027700123456/1.2.643.100.3=12345678901/unstructuredName=INN=7701234567\/KPP=770101001" \
  -out user.csr
openssl x509 -req -in user.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 365 -extfile user.ext -out user.pem 2>/dev/null
openssl genpkey -algorithm EC -pkeyopt ec_paramgen_curve:P-256 -out self.key
openssl req -x509 -new -key self.key -days 30 -subj "/C=RU/O=Self Org/CN=Self Signed User" -out self.pem
cp ca.pem "$S/ROOT/ca.cer"
openssl x509 -in user.pem -outform DER -out "$S/MY/user.cer"; cp user.key "$S/MY/user.key"
cp self.pem "$S/MY/self.cer"; cp self.key "$S/MY/self.key"
cp ca.key ca.pem "$S/.."
echo "user=$(openssl x509 -in user.pem -noout -serial | cut -d= -f2)"
echo "self=$(openssl x509 -in self.pem -noout -serial | cut -d= -f2)"
rm -rf "$W"
