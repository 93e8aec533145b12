// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Entry point PfxExportCert: a PKCS#12 of a store-MY certificate with its private key (the key
// file opened with the password where it is encrypted), protected by that password.
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace BHCysaVexCryptography
{
    internal static unsafe partial class Exports
    {
        /// <summary>bool PfxExportCert(byte[] cert, uint len, IntPtr password /*UTF-8*/, ref IntPtr pfx, out uint len): freed by FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "PfxExportCert", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int PfxExportCert(byte* pbCertBlob, uint cbCertBlob, nint password, nint* pbCertEncoded, uint* cbCertEncoded)
        {
            *cbCertEncoded = 0;
            return Errors.Run("PfxExportCert", () =>
            {
                var cert = Certs.Parse(NativeBlock.ReadBytes((nint)pbCertBlob, cbCertBlob));
                var pin = NativeBlock.ReadUtf8(password);
                var entry = Store.Find("MY", cert);
                var key = Store.LoadKey(entry, pin);

                var pfx = new Pkcs12StoreBuilder()
                    .SetKeyAlgorithm(NistObjectIdentifiers.IdAes256Cbc, PkcsObjectIdentifiers.IdHmacWithSha256)
                    .SetCertAlgorithm(NistObjectIdentifiers.IdAes256Cbc, PkcsObjectIdentifiers.IdHmacWithSha256)
                    .SetUseDerEncoding(true)
                    .Build();
                var certEntry = new X509CertificateEntry(cert);
                pfx.SetKeyEntry(entry.Name, new AsymmetricKeyEntry(key), new[] { certEntry });
                using var output = new MemoryStream();
                pfx.Save(output, (pin ?? string.Empty).ToCharArray(), new SecureRandom());
                var bytes = output.ToArray();

                var block = new NativeBlock();
                *pbCertEncoded = block.Publish(block.Bytes(bytes));
                *cbCertEncoded = (uint)bytes.Length;
                return true;
            });
        }
    }
}
