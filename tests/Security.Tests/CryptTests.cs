/*
 * Round-trips data through the Encrypt and Decrypt endpoints for both seeded certificates at once,
 * and checks the answer for an empty recipient list.
 */
using System.Collections.Generic;
using System.Text;
using Cysavex.RalvenorKeyService.Core;
using Xunit;

namespace Security.Tests
{
    [Collection("Store")]
    public class CryptTests
    {
        /// <summary>
        /// Cyrillic text, so the round trip compares multi-byte UTF-8 bytes.
        /// </summary>
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("Секретные данные");
        private readonly StoreFixture _store;

        public CryptTests(StoreFixture store)
        {
            _store = store;
        }

        [Fact]
        public void EncryptForTwoCertificatesThenDecrypt()
        {
            var encrypted = _store.Post<CryptResponse>("/api/Crypt/Encrypt", new CryptRequest
                {FileData = Data, FileName = "secret.txt", CertList = new List<string> {_store.UserSerial, _store.SelfSerial}});
            // The service appends .p7m to the given name.
            Assert.Equal("secret.txt.p7m", encrypted.FileName);
            // an RSA receiver by key transport, an EC one by key agreement
            var text = StoreFixture.Run("openssl", "cms -cmsout -print -inform DER", encrypted.FileData);
            Assert.Contains("d.ktri", text);
            Assert.Contains("d.kari", text);

            // No certificate is named for decryption, and the name loses its .p7m.
            var decrypted = _store.Post<CryptResponse>("/api/Crypt/Decrypt", new CryptRequest {FileData = encrypted.FileData, FileName = "secret.txt.p7m"});
            Assert.Equal(Data, decrypted.FileData);
            Assert.Equal("secret.txt", decrypted.FileName);
        }

        [Fact]
        public void EncryptWithAnEmptyCertificateListAnswersNull()
        {
            // With no recipients the service answers with nothing, which reads back as null.
            Assert.Null(_store.Post<CryptResponse>("/api/Crypt/Encrypt", new CryptRequest {FileData = Data, CertList = new List<string>()}));
        }
    }
}
