/*
 * Manages certificates and CRLs in scratch stores of the seeded tree through CORE. One test
 * installs, lists, picks and deletes the user certificate in TEST8. Another creates a request
 * through the Web API, has the CA sign it with openssl, and installs the result so that CORE pairs
 * it with its waiting key. Others compare the native and .NET listings of MY, show a certificate,
 * and install a CRL from bytes and from an HTTP address served by a one-shot HttpListener.
 * FreePort finds loopback ports the same way TspServer.FreeUrl does.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CYSAVEX.RALMEDEX.ClientCore;
using Cysavex.RalvenorKeyService.Core;
using Xunit;

namespace Security.Tests
{
    [Collection("Store")]
    public class StoreManageTests
    {
        private readonly StoreFixture _store;

        public StoreManageTests(StoreFixture store)
        {
            _store = store;
        }

        /// <summary>
        /// Read afresh on every access, so the comparisons check equal contents, not a shared
        /// array.
        /// </summary>
        private byte[] UserCert => File.ReadAllBytes(Path.Combine(_store.Store, "MY", "user.cer"));

        [Fact]
        public void InstallPickAndDeleteInOwnStore()
        {
            // TEST8 holds no certificate yet, so picking fails first.
            Assert.False(CORE.ExportGetCertInStore(out _, "TEST8"));
            Assert.Contains("holds no certificate", CORE.GetLastError());

            Assert.True(CORE.ExportInstallCertToStore(false, UserCert, "TEST8"), CORE.GetLastError());
            // The listing gives the one installed certificate, with the fixture's serial.
            Assert.True(CORE.ExportGetAllCertFromStore(out var list, "TEST8"));
            Assert.Equal(_store.UserSerial, list.Single().SerialNumber);
            Assert.True(CORE.ExportGetCertInStore(out var picked, "TEST8"));
            Assert.Equal(UserCert, picked);

            // The certificate is deleted twice: the second attempt fails and names the store.
            Assert.True(CORE.ExportDeleteCertificate(false, "TEST8", UserCert), CORE.GetLastError());
            Assert.True(CORE.ExportGetAllCertFromStore(out list, "TEST8"));
            Assert.Empty(list);
            Assert.False(CORE.ExportDeleteCertificate(false, "TEST8", UserCert));
            Assert.Contains("not found in store TEST8", CORE.GetLastError());
        }

        [Fact]
        public void CertificateOfARequestIsInstalledWithItsWaitingKey()
        {
            // The returned Response is request text in the form openssl x509 -req reads by
            // default.
            var request = _store.Post<CertResponse>("/api/Request/CreateCertRequest",
                new CertRequest {Csp = "RSA", Cn = "Test8 Request", C = "RU"});
            var csr = Path.Combine(_store.Folder, "test8.csr");
            var cer = Path.Combine(_store.Folder, "test8.cer");
            File.WriteAllText(csr, request.Response);
            // The CA signs it as a 30-day certificate in DER, the form the install call takes.
            StoreFixture.Run("openssl", $"x509 -req -in {csr} -CA {_store.CaFile("ca.pem")} -CAkey {_store.CaFile("ca.key")} -days 30 -outform DER -out {cer}");

            // The install must find the key waiting for this request and store it as a .key file
            // in TEST8K.
            Assert.True(CORE.ExportInstallCertToStoreWithPrivateKeyRef(File.ReadAllBytes(cer), "TEST8K"), CORE.GetLastError());
            var key = Directory.GetFiles(Path.Combine(_store.Store, "TEST8K"), "*.key").Single();
            // The certificate and the stored key give the same public key, which shows the right
            // key was paired.
            Assert.Equal(StoreFixture.Run("openssl", $"x509 -inform DER -in {cer} -noout -pubkey"),
                StoreFixture.Run("openssl", $"pkey -in {key} -pubout"));
            // No key waits for the user certificate, so the install fails.
            Assert.False(CORE.ExportInstallCertToStoreWithPrivateKeyRef(UserCert, "TEST8K"));
            Assert.Contains("no key waits in REQUEST", CORE.GetLastError());
        }

        [Fact]
        public void NetStoreListsTheSameCertificates()
        {
            Assert.True(CORE.ExportGetAllCertFromStore(out var native, "MY"));
            Assert.True(CORE.ExportGetAllCertFromStoreNet(out var net, "MY"), CORE.GetLastError());
            // Order is ignored; both listings must hold the same serials.
            Assert.Equal(native.Select(c => c.SerialNumber).OrderBy(s => s), net.Select(c => c.SerialNumber).OrderBy(s => s));
        }

        [Fact]
        public void ShowCertPrintsACertificateAndRefusesOtherBodies()
        {
            // A zero window handle is accepted.
            Assert.True(CORE.ExportShowCertUi(IntPtr.Zero, UserCert), CORE.GetLastError());
            Assert.True(CORE.ExportShowCert(new X509Certificate2(UserCert)), CORE.GetLastError());
            // Three arbitrary bytes are rejected as not a certificate.
            Assert.False(CORE.ExportShowCertUi(IntPtr.Zero, new byte[] {1, 2, 3}));
            Assert.Contains("not a certificate", CORE.GetLastError());
        }

        [Fact]
        public void CrlIsKeptInTheStoreFromBytesOrAnAddress()
        {
            var conf = Path.Combine(_store.Folder, "crl.cnf");
            var index = Path.Combine(_store.Folder, "index.txt");
            File.WriteAllText(index, "");
            // With an empty database the CRL has no entries. It is signed by the seeded CA with
            // SHA-256.
            File.WriteAllText(conf, $"[ca]\ndefault_ca=d\n[d]\ndatabase={index}\n");
            StoreFixture.Run("openssl", $"ca -gencrl -config {conf} -keyfile {_store.CaFile("ca.key")} -cert {_store.CaFile("ca.pem")} -md sha256 -crldays 30 -out {index}.crl");
            var crl = File.ReadAllBytes(index + ".crl");

            Assert.True(CORE.ExportInstallCrlToStore(false, crl, "TEST8"), CORE.GetLastError());
            // Exactly one .crl file lands in TEST8.
            Assert.Single(Directory.GetFiles(Path.Combine(_store.Store, "TEST8"), "*.crl"));
            Assert.False(CORE.ExportInstallCrlToStore(false, new byte[] {1, 2, 3}, "TEST8"));
            Assert.Contains("not a CRL", CORE.GetLastError());

            // One-shot server: the task answers a single request with the CRL bytes, whatever the
            // path.
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{FreePort()}/");
            listener.Start();
            var serve = Task.Run(() =>
            {
                var context = listener.GetContext();
                context.Response.OutputStream.Write(crl, 0, crl.Length);
                context.Response.Close();
            });
            // A CRL fetched from an address goes to the CA store, not to TEST8.
            Assert.True(CORE.ExportGetAndInstallCrlByAddress(listener.Prefixes.Single() + "test.crl"), CORE.GetLastError());
            // Waiting makes sure the request was served before the listener stops.
            serve.Wait();
            listener.Stop();
            // Single also fails if CA holds any other CRL. The file is deleted so later tests see
            // CA without it.
            var installed = Directory.GetFiles(Path.Combine(_store.Store, "CA"), "*.crl").Single();
            File.Delete(installed);

            // A fresh free port has no listener, so the download fails.
            Assert.False(CORE.ExportGetAndInstallCrlByAddress($"http://127.0.0.1:{FreePort()}/test.crl"));
            Assert.Contains("cannot download the CRL", CORE.GetLastError());
        }

        /// <summary>
        /// The OS picks a free port, which is then released, so it is only known to be free at that
        /// moment.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
