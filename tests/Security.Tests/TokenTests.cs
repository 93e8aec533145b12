/*
 * Exercises the core's PKCS#11 session flow against a token that exists only as a folder in the
 * shared store. MakeToken writes a token.txt giving the label, serial and PIN. Each test then
 * opens a session on slot 0, logs in, and either installs a certificate or expects the install to
 * be refused. Login, install and Pkcs11GetCryptoProvParam take no library or slot, so they act on
 * the session opened before them. Each test therefore closes that session and deletes the token
 * folder in finally.
 */
using System.IO;
using System.Linq;
using CYSAVEX.RALMEDEX.ClientCore;
using CYSAVEX.RALMEDEX.ClientCore.Class;
using Xunit;

namespace Security.Tests
{
    /// <summary>A key token of the stand-in: slot 0 of library "testlib", folder TOKENS/testlib/0 of the store.</summary>
    [Collection("Store")]
    public class TokenTests
    {
        /// <summary>
        /// The file name testlib matches the TOKENS/testlib folder that MakeToken creates, so this
        /// library sees that folder as its token.
        /// </summary>
        private const string Library = @"C:\Windows\System32\testlib.dll";
        private readonly StoreFixture _store;

        public TokenTests(StoreFixture store)
        {
            _store = store;
        }

        /// <summary>
        /// The folder path supplies the library name and slot 0, and token.txt supplies the rest:
        /// the first test logs in with PIN 87654321, and the second misses it.
        /// </summary>
        private string MakeToken()
        {
            var token = Path.Combine(_store.Store, "TOKENS", "testlib", "0");
            Directory.CreateDirectory(token);
            File.WriteAllText(Path.Combine(token, "token.txt"), "label=Test Token\nmanufacturer=Test Maker\nmodel=Model 2\nserial=0A1B2C3D\npin=87654321\n");
            return token;
        }

        [Fact]
        public void CertificateIsInstalledOntoTheTokenOfTheSession()
        {
            var token = MakeToken();
            try
            {
                Assert.True(CORE.Pkcs11GetTokenInfo(Library, out var tokens), CORE.GetLastError());
                // Exactly one token is expected, formatted from token.txt's label and serial and
                // the folder's slot: "Test Token 0A1B2C3D 0".
                Assert.Equal(new[] {"Test Token 0A1B2C3D 0"}, tokens.Select(t => $"{t.Label} {t.SerialNumber} {t.Slot}"));
                Assert.True(CORE.Pkcs11OpenSession(Library, 0), CORE.GetLastError());
                Assert.True(CORE.Pkcs11Login("87654321", 1), CORE.GetLastError());
                var user = File.ReadAllBytes(Path.Combine(_store.Store, "MY", "user.cer"));
                Assert.True(CORE.ExportInstallCertToDevice(user, new NATIVE.DeviceInfo("RSA", "MY/user", "1234")), CORE.GetLastError());
                Assert.True(CORE.Pkcs11GetCryptoProvParam(out var param), CORE.GetLastError());
                Assert.Equal(new[] {"user"}, param.Containers);
                // The container name "user", taken from the DeviceInfo path MY/user, becomes
                // user.cer in the token folder, byte-identical to the store's certificate.
                Assert.Equal(user, File.ReadAllBytes(Path.Combine(token, "user.cer")));
                Assert.True(CORE.Pkcs11Logout(), CORE.GetLastError());
            }
            finally
            {
                // Runs even after a failed assertion, so an open session cannot carry over into
                // the next test of the Store collection.
                CORE.Pkcs11CloseSession();
                Directory.Delete(token, true);
            }
        }

        [Fact]
        public void WrongTokenPinIsRefused()
        {
            var token = MakeToken();
            try
            {
                Assert.True(CORE.Pkcs11OpenSession(Library, 0), CORE.GetLastError());
                Assert.False(CORE.Pkcs11Login("1111", 1));
                Assert.Contains("wrong PIN for token 'Test Token'", CORE.GetLastError());
                var user = File.ReadAllBytes(Path.Combine(_store.Store, "MY", "user.cer"));
                // The refused login leaves the session unauthenticated, so the install fails and
                // the error text changes to "not logged in".
                Assert.False(CORE.ExportInstallCertToDevice(user, new NATIVE.DeviceInfo("RSA", "MY/user", "1234")));
                Assert.Contains("not logged in", CORE.GetLastError());
            }
            finally
            {
                CORE.Pkcs11CloseSession();
                Directory.Delete(token, true);
            }
        }
    }
}
