/*
 * Checks the core's trust-list handling. Xml builds a TrustList document with one CA element per
 * certificate, in Base64. ExportGetCertListFromXml parses such a document back into certificates,
 * and ExportSetQualifiedParam makes it the list that the qualification checks consult. SecondCa
 * creates a fresh P-256 CA with openssl in the fixture folder. The first test also signs an RSA
 * leaf with that CA's key files. The second test swaps in a list without the store's root CA and
 * restores a root-only list in finally, so later tests see it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CYSAVEX.RALMEDEX.ClientCore;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The Store collection shares one StoreFixture and keeps these tests from running in parallel
    /// with the token tests, which matters because the qualified list set here is global to the
    /// core.
    /// </summary>
    [Collection("Store")]
    public class TrustListTests
    {
        private readonly StoreFixture _store;

        public TrustListTests(StoreFixture store)
        {
            _store = store;
        }

        /// <summary>
        /// Returns the DER bytes of a certificate file given relative to the store root, such as
        /// MY/user.cer.
        /// </summary>
        private byte[] Cert(string file) => new X509Certificate2(Path.Combine(_store.Store, file)).RawData;

        /// <summary>A second CA, made by openssl beside the store.</summary>
        private byte[] SecondCa()
        {
            var key = Path.Combine(_store.Folder, "ca2.key");
            var pem = Path.Combine(_store.Folder, "ca2.pem");
            // Each call overwrites ca2.key and ca2.pem, so the leaf signed later in the first test
            // uses the CA created by that test's own SecondCa call.
            StoreFixture.Run("openssl", $"req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -keyout \"{key}\" -out \"{pem}\" -days 30 -subj \"/CN=Second Test CA\"");
            return new X509Certificate2(pem).RawData;
        }

        private static byte[] Xml(params byte[][] cas)
        {
            var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<TrustList>\n");
            for (var i = 0; i < cas.Length; i++)
                xml.Append($"  <CA Name=\"CA {i + 1}\">\n    <Certificate>{Convert.ToBase64String(cas[i])}</Certificate>\n  </CA>\n");
            return Encoding.UTF8.GetBytes(xml.Append("</TrustList>\n").ToString());
        }

        [Fact]
        public void TrustListGivesItsCertificatesAndTheChecksFollowIt()
        {
            var ca = new X509Certificate2(_store.CaFile("ca.pem")).RawData;
            var xml = Xml(ca, SecondCa());
            Assert.True(CORE.ExportGetCertListFromXml(xml, out var list), CORE.GetLastError());
            // The parsed list keeps document order: the store's root first, then the CA just
            // created.
            Assert.Equal(new[] {"Test Root CA", "Second Test CA"}, list.ConvertAll(c => c.GetNameInfo(X509NameType.SimpleName, false)));

            // From here on, ExportCheckQualifiedCertificate and ExportCheckQualify without a list
            // argument use this document.
            Assert.True(CORE.ExportSetQualifiedParam(xml, null, false), CORE.GetLastError());
            Assert.True(CORE.ExportCheckQualifiedCertificate(Cert("MY/user.cer"), out var qualified), CORE.GetLastError());
            Assert.True(qualified);
            // Passing the parsed list explicitly must give the same verdict as the stored list;
            // Item2 carries the explanation shown on failure.
            Assert.True(CORE.ExportCheckQualify(Cert("MY/user.cer"), out var result, list), CORE.GetLastError());
            Assert.True(result.Item1, result.Item2);

            // an RSA certificate of the EC CA: found by its issuer's name, no public key read
            var leaf = Path.Combine(_store.Folder, "leaf");
            StoreFixture.Run("openssl", $"req -newkey rsa:2048 -nodes -keyout \"{leaf}.key\" -subj /CN=Leaf -out \"{leaf}.csr\"");
            StoreFixture.Run("openssl", $"x509 -req -in \"{leaf}.csr\" -CA \"{_store.Folder}/ca2.pem\" -CAkey \"{_store.Folder}/ca2.key\" -set_serial 5 -out \"{leaf}.pem\"");
            // The leaf's RSA key differs from the EC key type of its issuer, yet the check still
            // accepts it by matching the issuer name alone.
            Assert.True(CORE.ExportCheckQualify(new X509Certificate2(leaf + ".pem").RawData, out result, list), CORE.GetLastError());
            // The message ends with the issuer's distinguished name as written in the certificate.
            Assert.Equal("Сертификат выдан удостоверяющим центром CN=Second Test CA", result.Item2);
            Assert.True(result.Item1);
        }

        [Fact]
        public void CertificateOutsideTheTrustListIsNotQualified()
        {
            var ca = new X509Certificate2(_store.CaFile("ca.pem")).RawData;
            var onlySecond = Xml(SecondCa());
            try
            {
                // Only the second CA is listed, so user.cer's issuer is absent from both the
                // stored list and the explicit one.
                Assert.True(CORE.ExportSetQualifiedParam(onlySecond, null, true), CORE.GetLastError());
                Assert.True(CORE.ExportCheckQualifiedCertificate(Cert("MY/user.cer"), out var qualified), CORE.GetLastError());
                Assert.False(qualified);
                Assert.True(CORE.ExportCheckQualify(Cert("MY/user.cer"), out var result));
                Assert.False(result.Item1);
                Assert.True(CORE.ExportGetCertListFromXml(onlySecond, out var list));
                Assert.True(CORE.ExportCheckQualify(Cert("MY/user.cer"), out result, list), CORE.GetLastError());
                Assert.False(result.Item1);
                // self.cer is an EC certificate whose issuer is also outside the list, giving the
                // exact false tuple below.
                Assert.True(CORE.ExportCheckQualify(Cert("MY/self.cer"), out result, list), CORE.GetLastError()); // EC
                Assert.Equal(Tuple.Create(false, "Издатель сертификата не найден в списке удостоверяющих центров"), result);
                // The server's certificate analysis, keyed by the user certificate's serial, must
                // reflect the same replaced list.
                var reasons = _store.Post<List<string>>("/api/Certificate/AnalyseCertificate",
                    new Dictionary<string, string> {{_store.UserSerial, ""}});
                Assert.Contains(reasons, r => r.Contains("not an accredited CA of the trust list"));
            }
            finally
            {
                // Restores a list holding only the store's root CA, so the remaining tests in the
                // collection find user.cer qualified again.
                Assert.True(CORE.ExportSetQualifiedParam(Xml(ca), null, false), CORE.GetLastError());
            }
            // A root element other than TrustList is rejected outright, with an error naming the
            // problem.
            Assert.False(CORE.ExportGetCertListFromXml(Encoding.UTF8.GetBytes("<Other/>"), out _));
            Assert.Contains("not a trust list", CORE.GetLastError());
        }
    }
}
