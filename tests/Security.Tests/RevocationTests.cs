/*
 * Exercises the revocation calls of CORE against certificates that the seeded CA issues at run
 * time. The constructor runs its setup only once per process. It picks a free loopback address and
 * has openssl issue two end-entity certificates whose OCSP and CRL addresses point there. It then
 * revokes one of them in a throwaway CA database and writes the resulting CRL as PEM and DER. The
 * tests build revoke requests and responses and read them back, check CRL status from the store
 * and from the distribution point, and ask the OCSP responder. The TspServer process runs only
 * around the calls that need the network, and the last test runs without it to check the failure
 * messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CYSAVEX.RALMEDEX.ClientCore;
using CYSAVEX.RALMEDEX.ClientCore.Class;
using Xunit;

namespace Security.Tests
{
    /// <summary>The revocation calls of CORE: revoke requests and responses, and the CRL and OCSP checks of a revoked and
    /// a good certificate that the seeded CA issues here with openssl (AIA and CRL distribution point on the address of
    /// the stand-in server, stubs/TspServer --ocsp, which answers from the CA's CRL revoking the one).</summary>
    [Collection("Store")]
    public class RevocationTests
    {
        /// <summary>
        /// These are static so the certificates and CRL, made once, serve every instance. xUnit
        /// builds a new instance per test, and a non-null _url marks the setup as done.
        /// </summary>
        private static string _url, _folder;
        private readonly StoreFixture _store;
        /// <summary>
        /// DER bytes of MY/user.cer from the seeded store. The last test relies on this certificate
        /// naming neither an OCSP responder nor a CRL distribution point.
        /// </summary>
        private readonly byte[] _user;

        public RevocationTests(StoreFixture store)
        {
            _store = store;
            _user = File.ReadAllBytes(Path.Combine(store.Store, "MY", "user.cer"));
            // Later instances stop here. Tests of one xUnit collection run one at a time, so this
            // check and the setup below do not race.
            if (_url != null) return;
            // The port is only found, not held. Server() binds it later, and the certificates
            // embed it, so it must stay the same for the whole run.
            _url = TspServer.FreeUrl();
            _folder = Path.Combine(store.Folder, "i10");
            Directory.CreateDirectory(_folder);
            // ca holds the key and certificate options shared by the openssl ca commands below.
            // conf is the minimal config written a few steps later.
            string ca = $"-keyfile {store.CaFile("ca.key")} -cert {store.CaFile("ca.pem")}", conf = F("ca.cnf");
            // Each certificate gets a fresh P-256 key and is signed by the CA through -CA/-CAkey.
            // It names {_url}ocsp as its OCSP responder and {_url}crl as its distribution point.
            foreach (var name in new[] {"revoked", "good"})
                OpenSsl($"req -x509 -new -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -keyout {F(name + ".key")} -days 30 -subj /CN={name} " +
                        $"-CA {store.CaFile("ca.pem")} -CAkey {store.CaFile("ca.key")} -addext basicConstraints=CA:false " +
                        $"-addext authorityInfoAccess=OCSP;URI:{_url}ocsp -addext crlDistributionPoints=URI:{_url}crl -out {F(name + ".pem")}");
            // openssl ca needs an existing database file. Starting empty, the revoke step adds the
            // one revoked entry, so the CRL lists only that certificate.
            File.WriteAllText(F("index"), "");
            File.WriteAllText(conf, $"[ca]\ndefault_ca=d\n[d]\ndatabase={F("index")}\ndefault_md=sha256\n");
            OpenSsl($"ca -config {conf} {ca} -revoke {F("revoked.pem")} -crl_reason keyCompromise");
            // -gencrl lists every revoked entry of the index (here only the revoked certificate)
            // and is valid for 30 days.
            OpenSsl($"ca -config {conf} {ca} -gencrl -crldays 30 -out {F("crl.pem")}");
            // This DER copy is what ExportInstallCrlToStore takes and what Server() passes to the
            // responder.
            OpenSsl($"crl -in {F("crl.pem")} -outform DER -out {F("crl.der")}");
        }

        /// <summary>
        /// Path of a work file in the shared i10 folder; it is only valid after the constructor has
        /// set _folder.
        /// </summary>
        private static string F(string name) => Path.Combine(_folder, name);

        private static string OpenSsl(string arguments) => StoreFixture.Run("openssl", arguments);

        /// <summary>
        /// On every call this converts the PEM made in the constructor to DER, rewrites name.cer
        /// and returns its bytes.
        /// </summary>
        private static byte[] Cert(string name)
        {
            OpenSsl($"x509 -in {F(name + ".pem")} -outform DER -out {F(name + ".cer")}");
            return File.ReadAllBytes(F(name + ".cer"));
        }

        /// <summary>
        /// Starts the responder on _url with the CA pair and the DER CRL. Each caller wraps it in
        /// using, so the process is killed before another test needs the port.
        /// </summary>
        private TspServer Server() => new TspServer(_url, $"--ocsp {_store.CaFile("ca.pem")} {_store.CaFile("ca.key")} {F("crl.der")}");

        [Fact]
        public void RevokeRequestSignedByTheCertificatesKeyOrUnsignedIsReadBack()
        {
            // A fixed UTC time lets the round trip compare the read-back date exactly.
            var date = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            // Signed variant: true with PIN 1234 asks for a signature by the certificate's key.
            // The non-ASCII comment checks that such text survives the round trip.
            Assert.True(CORE.ExportRevokeCert(_user, date, 1, true, "1234", "ключ утерян", out var request), CORE.GetLastError());
            File.WriteAllBytes(F("revoke.req"), request);
            // openssl must verify the CMS against the CA on its own, without CORE.
            Assert.Contains("Verification successful", OpenSsl($"cms -verify -inform DER -in {F("revoke.req")} -CAfile {_store.CaFile("ca.pem")} -out {F("revoke.der")}"));
            Assert.True(CORE.ExportParseRevokeRequest(request, out var info), CORE.GetLastError());
            // The serial comes back as bytes. BitConverter gives dashed hex such as "0A-1B", and
            // dropping the dashes yields the same form as the fixture's UserSerial.
            Assert.Equal(_store.UserSerial, BitConverter.ToString(info.RevokeCertSerialNumber).Replace("-", ""));
            Assert.Equal("Test Root CA", info.IssuerInfo.CommonName);
            // The tuple compares date, reason code, comment and signed flag in one assertion.
            Assert.Equal((date, 1, "ключ утерян", true), (info.RevokationDate, info.RevokeReason, info.Comment, info.SignReq));
            Assert.True(info.SignatureInfo.VerifyResult && info.SignatureInfo.VerifyCertificateResult);
            Assert.Contains("CN=Ivanov Ivan", info.SignatureInfo.Certificate.Subject);

            // Unsigned variant: false with a null PIN and null comment must still parse, and the
            // result then carries no signature info.
            Assert.True(CORE.ExportRevokeCert(_user, date, 4, false, null, null, out request), CORE.GetLastError());
            Assert.True(CORE.ExportParseRevokeRequest(request, out info), CORE.GetLastError());
            Assert.Equal((4, false), (info.RevokeReason, info.SignReq));
            Assert.Null(info.SignatureInfo);
        }

        [Fact]
        public void RevokeResponseSignedByTheServiceIsReadBack()
        {
            // The request is built and parsed only to get the issuer info and serial in the form
            // ExportCreateRevokeResponse takes.
            Assert.True(CORE.ExportRevokeCert(_user, DateTime.UtcNow, 1, false, null, null, out var request), CORE.GetLastError());
            Assert.True(CORE.ExportParseRevokeRequest(request, out var asked), CORE.GetLastError());
            // A rejection status, which the reader must map back to the integer 2 checked below.
            var status = new NATIVE.PkiStatus(new NATIVE.PkiStatusStruct {status = (int) NATIVE.PkiStatusFlags.PkiStatusRejection});
            // The response is signed with the user certificate and PIN 1234. It carries two status
            // strings, one of them non-ASCII, whose order must be kept.
            Assert.True(CORE.ExportCreateRevokeResponse(status, new List<string> {"уже отозван", "see the CRL"}, NATIVE.PkiFailureInfo.PkiFailureInfoBadCertId,
                asked.IssuerInfo, asked.RevokeCertSerialNumber, _user, "1234", out var response), CORE.GetLastError());
            Assert.True(CORE.ExportParseRevokeResponse(response, out var info), CORE.GetLastError());
            // Both the numeric status and the failure info must round-trip as integers.
            Assert.Equal((2, (int) NATIVE.PkiFailureInfo.PkiFailureInfoBadCertId), (info.RevStatus.Status, info.RevStatus.FailInfo));
            Assert.Equal(new[] {"уже отозван", "see the CRL"}, info.RevStatus.StatusString);
            Assert.Equal(asked.RevokeCertSerialNumber, info.RevCertInfo.RevokeCertSerialNumber);
            Assert.Equal("Test Root CA", info.RevCertInfo.IssuerInfo.CommonName);
            // Only the signature itself must verify here; the certificate chain result is not
            // checked.
            Assert.True(info.SignatureInfo.VerifyResult);
            Assert.Contains("CN=Ivanov Ivan", info.SignatureInfo.Certificate.Subject);
        }

        [Fact]
        public void CrlCheckFromTheStoreAndFromTheDistributionPoint()
        {
            // Fails the test if the call itself fails, and otherwise returns the status. With
            // remote false, CRLs are read from the store; with true, they come from the
            // certificate's distribution point.
            uint Status(string name, bool remote)
            {
                Assert.True(CORE.ExportIsCertRevokedByCrl(Cert(name), out var status, remote), CORE.GetLastError());
                return status;
            }
            // The expected order matches the calls below: revoked first, then good.
            var statuses = new[] {(uint) NATIVE.CrlCertStatus.Revoked, (uint) NATIVE.CrlCertStatus.Good};
            // The CRL goes into the scratch store TEST10 so the local check has something to read.
            Assert.True(CORE.ExportInstallCrlToStore(false, File.ReadAllBytes(F("crl.der")), "TEST10"), CORE.GetLastError());
            try
            {
                Assert.Equal(statuses, new[] {Status("revoked", false), Status("good", false)});
            }
            finally
            {
                // Removing the folder keeps this CRL out of other tests, so the remote pass below
                // is not fed by TEST10.
                Directory.Delete(Path.Combine(_store.Store, "TEST10"), true);
            }
            // The server is up only for the remote pass, which reaches the crl address embedded in
            // each certificate.
            using (Server())
                Assert.Equal(statuses, new[] {Status("revoked", true), Status("good", true)});
        }

        [Fact]
        public void OcspVerdictsOfTheResponderInTheAia()
        {
            // Asks the OCSP responder named in the certificate's AIA, and fails the test if the
            // call fails.
            uint Status(string name)
            {
                Assert.True(CORE.ExportVerifyCertByOcsp(Cert(name), out var status), CORE.GetLastError());
                return status;
            }
            // The expected verdicts follow the CRL the server was started with.
            using (Server())
                Assert.Equal(new[] {(uint) NATIVE.OcspCertStatus.Revoked, (uint) NATIVE.OcspCertStatus.Good}, new[] {Status("revoked"), Status("good")});
        }

        [Fact]
        public void OcspRequestSignedAndTheResponderAnswer()
        {
            // MY/self.cer is passed as the second certificate, and the request must then name its
            // subject as requestor.
            var self = File.ReadAllBytes(Path.Combine(_store.Store, "MY", "self.cer"));
            byte[] request, response;
            // The server runs only for this call. The request and response are kept as bytes and
            // inspected afterwards with openssl.
            using (Server())
                Assert.True(CORE.ExportTestOcsp(Cert("revoked"), self, out request, out response), CORE.GetLastError());
            File.WriteAllBytes(F("ocsp.req"), request);
            File.WriteAllBytes(F("ocsp.resp"), response);
            // -req_text prints the parsed request. The checks look for the requestor name and for
            // ECDSA with SHA-256 as the signature algorithm.
            var asked = OpenSsl($"ocsp -reqin {F("ocsp.req")} -req_text");
            Assert.Contains("Requestor Name: DirName:C = RU, O = Self Org, CN = Self Signed User", asked);
            Assert.Contains("Signature Algorithm: ecdsa-with-SHA256", asked);
            // The response must verify against the CA and report the certificate as revoked.
            var text = OpenSsl($"ocsp -respin {F("ocsp.resp")} -resp_text -CAfile {_store.CaFile("ca.pem")}");
            Assert.Contains("Cert Status: revoked", text);
            Assert.Contains("Response verify OK", text);
        }

        [Fact]
        public void UnreachableResponderOrNoAddressInTheCertificateFails()
        {
            // No server runs here, so the addresses embedded in the good certificate cannot be
            // reached, and each error names its address.
            Assert.False(CORE.ExportVerifyCertByOcsp(Cert("good"), out _));
            Assert.Contains($"cannot reach {_url}ocsp", CORE.GetLastError());
            Assert.False(CORE.ExportIsCertRevokedByCrl(Cert("good"), out _, true));
            Assert.Contains($"cannot reach {_url}crl", CORE.GetLastError());
            // The seeded user certificate carries neither extension, so both checks fail with a
            // message saying so.
            Assert.False(CORE.ExportVerifyCertByOcsp(_user, out _));
            Assert.Contains("names no OCSP responder", CORE.GetLastError());
            Assert.False(CORE.ExportIsCertRevokedByCrl(_user, out _, true));
            Assert.Contains("has no CRL distribution point", CORE.GetLastError());
        }
    }
}
