/*
 * Checks the crypto-provider queries of CORE against the seeded store: one provider's key
 * containers and algorithm OIDs, the OID-to-name tables for hash and signature algorithms, and the
 * trusted-provider filter. The filter test changes shared library state and puts back the full
 * provider list in a finally block.
 */
using System.Collections.Generic;
using System.Linq;
using CYSAVEX.RALMEDEX.ClientCore;
using CYSAVEX.RALMEDEX.ClientCore.Class;
using Xunit;

namespace Security.Tests
{
    [Collection("Store")]
    public class ProvidersTests
    {
        /// <summary>
        /// The fixture is not used in the body, but asking for it makes xUnit build the store
        /// before these tests run.
        /// </summary>
        public ProvidersTests(StoreFixture store)
        {
        }

        [Fact]
        public void ProviderGivesItsKeyContainersAndAlgorithms()
        {
            Assert.True(CORE.ExportGetCryptoProvKeyStore("RSA", out var rsa), CORE.GetLastError());
            Assert.Contains("MY/user", rsa.Containers);
            Assert.DoesNotContain("MY/self", rsa.Containers);
            // Equal compares sequences, so the order of the provider's algorithms is asserted as
            // well as their OIDs.
            Assert.Equal(new[] {"2.16.840.1.101.3.4.2.1", "1.2.840.113549.1.1.11"}, rsa.CryptoProvPar.Select(a => a.AlgInfo));
            Assert.Equal("1.2.840.113549.1.1.1", rsa.OpenKeyAlgApi.AlgOid);

            // The same call returns a different OID-to-name map depending on the AlgType argument.
            Assert.True(CORE.ExportGetAllHashOid(out var hashes, NATIVE.AlgType.Hash), CORE.GetLastError());
            Assert.Equal("SHA-256", hashes["2.16.840.1.101.3.4.2.1"]);
            Assert.Equal("GOST R 34.11-2012 512", hashes["1.2.643.7.1.1.2.3"]);
            Assert.True(CORE.ExportGetAllHashOid(out var signs, NATIVE.AlgType.Sign), CORE.GetLastError());
            Assert.Equal("sha256ECDSA", signs["1.2.840.10045.4.3.2"]);
        }

        [Fact]
        public void OnlyTrustedProvidersAreOfferedAndAnUnknownOneIsRefused()
        {
            // Saves every provider name so the finally block can restore the trusted set for the
            // other tests in the Store collection.
            Assert.True(CORE.ExportGetCryptoProvNames(out var all));
            try
            {
                Assert.True(CORE.ExportSetTrustedCsp(new List<string> {"GOST R 34.10-2012 256"}), CORE.GetLastError());
                Assert.True(CORE.ExportGetCryptoProvNames(out var names));
                Assert.Equal(new[] {"GOST R 34.10-2012 256"}, names);
                // Once RSA is outside the trusted set, even a query that passed in the test above
                // is refused, and the error names the provider.
                Assert.False(CORE.ExportGetCryptoProvKeyStore("RSA", out _));
                Assert.Contains("untrusted crypto provider 'RSA'", CORE.GetLastError());

                // The whole list is refused because of one unknown name, even though RSA itself is
                // known.
                Assert.False(CORE.ExportSetTrustedCsp(new List<string> {"RSA", "No Such CSP"}));
                Assert.Contains("unknown crypto provider 'No Such CSP'", CORE.GetLastError());
            }
            finally
            {
                Assert.True(CORE.ExportSetTrustedCsp(all), CORE.GetLastError());
            }
        }
    }
}
