/*
 * Drives the issuing entry points of CORE end to end. Each test builds native structures, calls an
 * Export method, saves the DER or PEM result under the fixture folder and asserts on openssl's
 * text or verify output. Ptr and Bytes turn managed values into the unmanaged pointers those
 * structures hold. Request and Issue chain together so a fresh ECDSA request can be signed by the
 * CA copied into TEST9. Every call that must succeed passes CORE.GetLastError() as the assertion
 * message, so a failure shows the library's own reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using CYSAVEX.RALMEDEX.ClientCore;
using CYSAVEX.RALMEDEX.ClientCore.Class;
using Xunit;

namespace Security.Tests
{
    /// <summary>The issuing calls of CORE (certificates, CRLs, attribute certificates, key-card info, TSP and
    /// OCSP responses), each result read back with openssl. The seeded CA is copied with its key to TEST9.</summary>
    [Collection("Store")]
    public class IssuingTests
    {
        /// <summary>
        /// Shared fixture giving the store root, the work folder, the seeded CA files and the user
        /// certificate's serial.
        /// </summary>
        private readonly StoreFixture _store;
        /// <summary>
        /// DER bytes of the copied CA certificate, passed as the issuer to every signing call
        /// below.
        /// </summary>
        private readonly byte[] _ca;
        /// <summary>
        /// PEM form of the same CA, given to openssl as trust anchor and OCSP issuer.
        /// </summary>
        private readonly string _caPem;

        /// <summary>
        /// xUnit builds a new instance for each test, so this copy runs before every test; the
        /// overwrite flag keeps the second and later copies from throwing.
        /// </summary>
        public IssuingTests(StoreFixture store)
        {
            _store = store;
            var folder = Path.Combine(store.Store, "TEST9");
            Directory.CreateDirectory(folder);
            File.Copy(store.CaFile("ca.key"), Path.Combine(folder, "ca.key"), true);
            File.Copy(Path.Combine(store.Store, "ROOT", "ca.cer"), Path.Combine(folder, "ca.cer"), true);
            _ca = File.ReadAllBytes(Path.Combine(folder, "ca.cer"));
            _caPem = store.CaFile("ca.pem");
        }

        /// <summary>
        /// Marshals a struct into freshly allocated unmanaged memory and returns the pointer, for
        /// native fields typed as IntPtr; nothing here frees it.
        /// </summary>
        private static IntPtr Ptr<T>(T value)
        {
            var p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T)));
            Marshal.StructureToPtr(value, p, false);
            return p;
        }

        /// <summary>
        /// Same for a byte array; the matching size field is set separately by each caller.
        /// </summary>
        private static IntPtr Bytes(byte[] data)
        {
            var p = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, p, data.Length);
            return p;
        }

        /// <summary>
        /// Splits the 64-bit UTC FILETIME into the two 32-bit halves of the native struct; e.g.
        /// 0x0000000100000002 gives HighDateTime 1 and LowDateTime 2.
        /// </summary>
        private static NATIVE.Filetime Time(DateTime date)
        {
            var t = date.ToFileTimeUtc();
            return new NATIVE.Filetime {LowDateTime = (uint) (t & 0xFFFFFFFF), HighDateTime = (uint) (t >> 32)};
        }

        /// <summary>
        /// Output is returned as one string that the tests search with Contains or Matches.
        /// </summary>
        private static string OpenSsl(string arguments) => StoreFixture.Run("openssl", arguments);

        /// <summary>
        /// Returns the path so the call can be nested straight into an openssl argument string.
        /// </summary>
        private string Save(string name, byte[] data)
        {
            var path = Path.Combine(_store.Folder, "i9-" + name);
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>A PKCS#10 request (PEM) with a new ECDSA key, critical key usage and, if given, a critical EKU.</summary>
        private static byte[] Request(string cn, string pin, string eku = null, uint ku = 0x80)
        {
            // Only country RU and the CN are set, which openssl prints as "C = RU, CN = ..." in
            // the subject.
            var rdn = new NATIVE.CertRdnStruct {commonName = Marshal.StringToHGlobalAuto(cn), country = Marshal.StringToHGlobalAuto("RU")};
            var param = new NATIVE.CertExtensionParam {LbItemKuList = new List<NATIVE.LbItemKu> {new NATIVE.LbItemKu {Value = ku}}, KuCrit = true};
            // Without an EKU the request carries only key usage, so reading its extensions back
            // gives no basic constraints either.
            if (eku != null)
            {
                param.LbItemEkuList = new List<NATIVE.LbItemEku> {new NATIVE.LbItemEku {Value = eku}};
                param.EkuCrit = true;
            }
            // The library generates the key under the given PIN. Only the self-signed test passes
            // one, and it repeats that PIN in SelfSignedCertInfo so the same key can sign.
            Assert.True(CORE.ExportCreateCertRequest(rdn, param, new NATIVE.KeyParam("ECDSA P-256", null, 0, 0, true, pin, null), out var pem),
                CORE.GetLastError());
            // The request arrives as PEM text; its ASCII bytes are what Issue, the readers and
            // openssl take.
            return Encoding.ASCII.GetBytes(pem);
        }

        /// <summary>
        /// Signs with the TEST9 CA and a null issuer PIN. The serial is two bytes, 0x09 followed by
        /// the caller's byte, so serial 1 gives 0x0901. Validity runs from an hour ago to 30 days
        /// ahead.
        /// </summary>
        private byte[] Issue(byte[] request, byte serial, NATIVE.CertExtensionsStruct extensions = default(NATIVE.CertExtensionsStruct))
        {
            var info = new NATIVE.UserCertInfo
            {
                certRequest = Bytes(request), certRequestSize = (uint) request.Length, serialNumber = Bytes(new byte[] {0x09, serial}),
                serialNumberSize = 2, notBefore = Time(DateTime.UtcNow.AddHours(-1)), notAfter = Time(DateTime.UtcNow.AddDays(30)),
                certExtensionStruct = extensions
            };
            Assert.True(CORE.ExportCreateUserSignedCert(new NATIVE.IssuerCertInfo(_ca, null), info, out var cert), CORE.GetLastError());
            return cert;
        }

        [Fact]
        public void SelfSignedCertificateForARequestWithTheCallersExtensions()
        {
            var request = Request("Test9 Self CA", "5555");
            // Basic constraints CA true with path length 0 and key usage 0x06, which openssl
            // reports as Certificate Sign and CRL Sign without Digital Signature.
            var info = new NATIVE.SelfSignedCertInfo
            {
                pbCertRequest = Bytes(request), cbCertRequest = (uint) request.Length, serialNumber = Bytes(new byte[] {0x42}), serialNumberSize = 1,
                notBefore = Time(DateTime.UtcNow.AddHours(-1)), notAfter = Time(DateTime.UtcNow.AddYears(1)), pinCode = Marshal.StringToHGlobalAuto("5555"),
                CertReqExtensionStruct = new NATIVE.CertExtensionsStruct
                {
                    basicConstraints = Ptr(new NATIVE.BasicConstraints(true, 0, true)), ku = Ptr(new NATIVE.KeyUsageStruct {keyValue = 0x06, critical = true})
                }
            };
            Assert.True(CORE.ExportCreateSelfSignedCert(info, out var cert), CORE.GetLastError());

            // openssl converts the DER result to PEM and that text is saved, because verify below
            // reads one file as both trust anchor and subject.
            var pem = Save("self.pem", Encoding.ASCII.GetBytes(OpenSsl($"x509 -inform DER -in {Save("self.der", cert)}")));
            var text = OpenSsl($"x509 -in {pem} -noout -text");
            // The one-byte serial 0x42 prints as decimal 66.
            Assert.Contains("Serial Number: 66 (0x42)", text);
            Assert.Contains("Subject: C = RU, CN = Test9 Self CA", text);
            Assert.Contains("CA:TRUE, pathlen:0", text);
            Assert.Contains("Certificate Sign, CRL Sign", text);
            Assert.DoesNotContain("Digital Signature", text);
            Assert.Contains("OK", OpenSsl($"verify -CAfile {pem} {pem}"));
        }

        [Fact]
        public void UserCertificateSignedByTheIssuerKeyFromTheStore()
        {
            // The distribution point holds no URI strings and one directory name, which openssl
            // prints as DirName.
            var crlIssuer = new NATIVE.CertRdn(new NATIVE.CertRdnStruct {commonName = Marshal.StringToHGlobalAuto("Test9 CRL")});
            var points = new NATIVE.CrlDistrPoints(new List<NATIVE.DistrPoint>
                {new NATIVE.DistrPoint(new NATIVE.DistrPointName(new List<string>(), new List<NATIVE.CertRdn> {crlIssuer}, null), 0, null)}, false);
            var user = Issue(Request("Test9 User", null, "1.3.6.1.5.5.7.3.2"), 1, new NATIVE.CertExtensionsStruct {crlPoints = Ptr(points)});
            var pem = Save("user.pem", Encoding.ASCII.GetBytes(OpenSsl($"x509 -inform DER -in {Save("user.der", user)}")));
            var text = OpenSsl($"x509 -in {pem} -noout -text");
            Assert.Contains("DirName:CN = Test9 CRL", text);
            // The issuer name is that of the seeded root, so the TEST9 copy of its key did the
            // signing.
            Assert.Contains("Issuer: C = RU, O = Test CA Org, CN = Test Root CA", text);
            Assert.Contains("Subject: C = RU, CN = Test9 User", text);
            Assert.Contains("TLS Web Client Authentication", text);
            Assert.Contains(": OK", OpenSsl($"verify -CAfile {_caPem} {pem}"));
        }

        [Fact]
        public void RequestExtensionsOfARequestMadeByTheLibrary()
        {
            // Reads back the extensions the library itself wrote: the critical EKU and key usage
            // 0x80 given to Request, and no basic constraints.
            Assert.True(CORE.ExportGetCertReqExtensions(Request("Test9 Ext", null, "1.3.6.1.5.5.7.3.4"), out var extensions), CORE.GetLastError());
            Assert.Equal(new[] {"1.3.6.1.5.5.7.3.4"}, extensions.Eku.EnhancedValue);
            Assert.True(extensions.Eku.Critical);
            Assert.Equal(0x80, extensions.Ku.KeyValue);
            Assert.Null(extensions.BscConstraints);
        }

        [Fact]
        public void KeyUsageValuesGiveTheirOwnBits()
        {
            // The three flags are ORed and cast to the uint Request takes. openssl must name
            // exactly these three, so no flag shares another's bit.
            var ku = NATIVE.KeyUsageValue.DigitalSignature | NATIVE.KeyUsageValue.EncipherOnly | NATIVE.KeyUsageValue.DecipherOnly;
            var text = OpenSsl($"req -in {Save("ku.pem", Request("Test9 Ku", null, null, (uint) ku))} -noout -text");
            Assert.Contains("Digital Signature, Encipher Only, Decipher Only", text);
        }

        [Fact]
        public void KeyCardInfoOfARequest()
        {
            // The 65-byte public key matches an uncompressed P-256 point: one prefix byte plus two
            // 32-byte coordinates.
            Assert.True(CORE.ExportGetCertReqInfoCard(Request("Test9 Card", null), out var card), CORE.GetLastError());
            Assert.Equal("Test9 Card", card.Subject.CommonName);
            Assert.Equal(0x80, card.ReqExtensions.Ku.KeyValue);
            Assert.Equal("1.2.840.10045.2.1", card.OpenKeyInfo.Algorithm);
            Assert.Equal(new[] {"1.2.840.10045.3.1.7"}, card.OpenKeyInfo.AlgRaram.KeyParamOids);
            Assert.Equal(65, card.OpenKeyInfo.PublicKeyValue.Length);
        }

        [Fact]
        public void FullAndDeltaCrlOfTheIssuer()
        {
            // One entry with serial bytes 12 34 and reason code 1, which openssl shows as "Serial
            // Number: 1234" and "Key Compromise".
            var revoked = new List<NATIVE.RevokedCertificateStruct> {new NATIVE.RevokedCertificateStruct(new byte[] {0x12, 0x34}, DateTime.UtcNow, 1)};
            // The full CRL gets number 7 and a delta URL. The delta CRL gets number 8, and the
            // trailing 7 names that full CRL as its base in the Delta CRL Indicator.
            Assert.True(CORE.ExportCreateCrlList(revoked, new List<string> {"http://127.0.0.1/delta.crl"}, _ca, 24, 7, null,
                NATIVE.CrlType.Both, out var full), CORE.GetLastError());
            Assert.True(CORE.ExportCreateCrlList(revoked, new List<string>(), _ca, 1, 8, null, NATIVE.CrlType.Delta, out var delta, 7),
                CORE.GetLastError());

            // Passing -CAfile makes openssl check each CRL's signature against the CA, which
            // produces the "verify OK" line.
            var fullText = OpenSsl($"crl -inform DER -in {Save("full.crl", full)} -CAfile {_caPem} -noout -text");
            Assert.Contains("verify OK", fullText);
            Assert.Matches(@"CRL Number: \s+7\s", fullText);
            Assert.Contains("URI:http://127.0.0.1/delta.crl", fullText);
            Assert.Contains("Serial Number: 1234", fullText);
            Assert.Contains("Key Compromise", fullText);
            Assert.DoesNotContain("Delta CRL Indicator", fullText);
            var deltaText = OpenSsl($"crl -inform DER -in {Save("delta.crl", delta)} -CAfile {_caPem} -noout -text");
            Assert.Contains("verify OK", deltaText);
            Assert.Matches(@"CRL Number: \s+8\s", deltaText);
            Assert.Matches(@"Delta CRL Indicator: critical\s+7\s", deltaText);
        }

        [Fact]
        public void AttributeCertificateForTheHolderWithItsRole()
        {
            var holder = File.ReadAllBytes(Path.Combine(_store.Store, "MY", "user.cer"));
            // The holder's serial and the attribute certificate serial 0A C1 show up in asn1parse
            // output. The role OID is stored as a urn:oid string, so it is searched in the raw
            // bytes.
            Assert.True(CORE.ExportCreateAtCert(_ca, holder, new byte[] {0x0A, 0xC1}, "1.2.643.100.999.1", DateTime.Now, DateTime.Now.AddDays(30),
                out var attributeCert), CORE.GetLastError());
            var text = OpenSsl($"asn1parse -inform DER -in {Save("attr.der", attributeCert)}");
            Assert.Contains(":" + _store.UserSerial, text);
            Assert.Contains(":0AC1", text);
            Assert.Contains(":role", text);
            Assert.Contains("urn:oid:1.2.643.100.999.1", Encoding.ASCII.GetString(attributeCert));
        }

        [Fact]
        public void TimeStampResponseGrantedOrRejectedForAnotherHash()
        {
            // The TSA certificate is signed by the same CA, which lets ts -verify below succeed
            // with only the CA file.
            var tsa = Issue(Request("Test9 TSA", null, "1.3.6.1.5.5.7.3.8"), 2);
            var data = Save("stamped.txt", Encoding.ASCII.GetBytes("stamp me"));
            // The accepted-hash list holds one OID. The -sha256 query uses it and the -sha1 query
            // does not.
            var hashes = new List<string> {"2.16.840.1.101.3.4.2.1"};
            // -cert asks the TSA to include its certificate in the reply, which verification with
            // only -CAfile relies on.
            OpenSsl($"ts -query -data {data} -sha256 -cert -out {data}.256.tsq");
            OpenSsl($"ts -query -data {data} -sha1 -cert -out {data}.1.tsq");

            // Accuracy 1500 prints as 0x01 millis and 0x01F4 micros, that is 1 ms plus 500 µs, so
            // the value is read in microseconds.
            Assert.True(CORE.ExportCreateTspResponse(File.ReadAllBytes(data + ".256.tsq"), "1.2.3.4.5", new byte[] {0x77}, DateTime.UtcNow, 1500,
                hashes, tsa, null, out var granted), CORE.GetLastError());
            var reply = Save("256.tsr", granted);
            var text = OpenSsl($"ts -reply -in {reply} -text");
            Assert.Contains("Status: Granted.", text);
            Assert.Contains("Policy OID: 1.2.3.4.5", text);
            Assert.Contains("Serial number: 0x77", text);
            Assert.Contains("0x01 millis, 0x01F4 micros", text);
            Assert.Contains("Verification: OK", OpenSsl($"ts -verify -in {reply} -queryfile {data}.256.tsq -CAfile {_caPem}"));

            // The call still returns true: a rejected status is a well-formed reply, and the
            // unsupported hash shows only in the status text.
            Assert.True(CORE.ExportCreateTspResponse(File.ReadAllBytes(data + ".1.tsq"), "1.2.3.4.5", new byte[] {0x78}, DateTime.UtcNow, 0,
                hashes, tsa, null, out var rejected), CORE.GetLastError());
            text = OpenSsl($"ts -reply -in {Save("1.tsr", rejected)} -text");
            Assert.Contains("Status: Rejected.", text);
            Assert.Contains("unrecognized or unsupported algorithm identifier", text);
        }

        [Fact]
        public void OcspRequestIssuerHashesAndResponse()
        {
            var user = Path.Combine(_store.Store, "MY", "user.cer");
            var request = Path.Combine(_store.Folder, "i9-ocsp.req");
            // openssl writes a request for the seeded user certificate without a nonce. Single
            // throws unless the parser finds exactly one certificate ID.
            OpenSsl($"ocsp -issuer {_caPem} -cert {user} -no_nonce -reqout {request}");
            Assert.True(CORE.ExportGetOcspVerifyInfo(File.ReadAllBytes(request), out var info), CORE.GetLastError());
            var id = info.CertsForVerify.Single();
            Assert.Equal(_store.UserSerial, BitConverter.ToString(id.SerialNumber).Replace("-", ""));
            Assert.Null(info.OcspVerifyInfo);
            // Recomputes the issuer name and key hashes from the CA certificate with the request's
            // hash OID. Equality with the ID proves the request names this CA.
            Assert.True(CORE.ExportGetIssuerInfo(_ca, id.HashOid, out var hashes), CORE.GetLastError());
            Assert.Equal(id.IssuerNameHash, hashes.CertNameHash);
            Assert.Equal(id.IssuerKeyHash, hashes.CertKeyHash);

            // The response reuses the same ID fields so openssl can match it to its -cert, and
            // marks that certificate revoked an hour ago for key compromise.
            var result = new NATIVE.OcspVerifyResult(new NATIVE.CertForOcspVerifyInfo(id.SerialNumber, id.HashOid, hashes.CertNameHash, hashes.CertKeyHash),
                new NATIVE.OCSPVerifyCertStatusStruct((int) NATIVE.OcspCertStatus.Revoked,
                    new NATIVE.OCSPRevokedInfoStruct(DateTime.UtcNow.AddHours(-1), NATIVE.RevReason.CrlReasonKeyCompromise)));
            Assert.True(CORE.ExportCreateOcspResponse(NATIVE.OcspResponseStatus.Successful, _ca, null, new List<NATIVE.OcspVerifyResult> {result},
                out var response), CORE.GetLastError());
            // openssl checks the response signature against the CA and then the status of
            // user.cer.
            var text = OpenSsl($"ocsp -respin {Save("ocsp.resp", response)} -CAfile {_caPem} -issuer {_caPem} -cert {user}");
            Assert.Contains("Response verify OK", text);
            Assert.Contains("user.cer: revoked", text);
            Assert.Contains("Reason: keyCompromise", text);
        }

        [Fact]
        public void IssuerWithoutKeyOrWithAWrongPinFails()
        {
            var key = Path.Combine(_store.Folder, "i9-nokey.key");
            var noKey = Path.Combine(_store.Folder, "i9-nokey.der");
            // The new certificate's key is written to the fixture folder, not into the store, so
            // the library finds no private key for it.
            OpenSsl($"req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -keyout {key} -subj /CN=NoKey -outform DER -out {noKey}");
            var none = new List<NATIVE.RevokedCertificateStruct>();
            Assert.False(CORE.ExportCreateCrlList(none, null, File.ReadAllBytes(noKey), 24, 1, null, NATIVE.CrlType.Full, out _));
            // The error quotes the issuer CN in double quotes.
            Assert.Contains("\"NoKey\"", CORE.GetLastError());
            Assert.Contains("has no private key in the store", CORE.GetLastError());

            var user = File.ReadAllBytes(Path.Combine(_store.Store, "MY", "user.cer"));
            // user.cer does have a stored key, but "0000" is not its PIN, so signing fails and
            // names the key file.
            Assert.False(CORE.ExportCreateCrlList(none, null, user, 24, 1, "0000", NATIVE.CrlType.Full, out _));
            Assert.Contains("wrong PIN for private key user.key", CORE.GetLastError());
        }

        [Fact]
        public void MalformedRequestsFailWithTheReason()
        {
            // A few bytes that form no request of any kind. Each parser must refuse them and say
            // which kind it expected.
            var junk = new byte[] {0x30, 0x03, 0x02, 0x01, 0x05};
            var info = new NATIVE.UserCertInfo
                {certRequest = Bytes(junk), certRequestSize = (uint) junk.Length, notBefore = Time(DateTime.UtcNow), notAfter = Time(DateTime.UtcNow.AddDays(1))};
            Assert.False(CORE.ExportCreateUserSignedCert(new NATIVE.IssuerCertInfo(_ca, null), info, out _));
            Assert.Contains("not a PKCS#10 certificate request", CORE.GetLastError());
            Assert.False(CORE.ExportCreateTspResponse(junk, "1.2.3.4.5", new byte[] {1}, DateTime.UtcNow, 0, new List<string>(), _ca, null, out _));
            Assert.Contains("not a time-stamp request", CORE.GetLastError());
            Assert.False(CORE.ExportGetOcspVerifyInfo(junk, out _));
            Assert.Contains("not an OCSP request", CORE.GetLastError());
        }
    }
}
