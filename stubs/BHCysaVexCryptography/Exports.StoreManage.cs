// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Entry points that manage the folder store: InstallCertToStore, InstallCertToStoreWithPrivateKeyRef
// (the key waiting in REQUEST moves beside the certificate), DeleteCertificate, GetCertInStore (no
// dialog here: the store's first certificate), InstallCRLToStore, GetAndInstallCRLByAddress (HTTP
// download, kept in store CA) and ViewCertUi (no dialog here: the certificate printed to stdout).
// A certificate is written as <SHA-1 of its DER, hex>.cer, a CRL as <SHA-1 of its issuer's DER name, hex>.crl
// (a CRL installed later for the same issuer replaces the earlier one).
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace BHCysaVexCryptography
{
    internal static unsafe partial class Exports
    {
        /// <summary>Store CRLs fetched by address go to (the platform keeps CA certificates and CRLs there).</summary>
        private const string CrlStore = "CA";

        /// <summary>bool InstallCertToStore(byte[] cert, uint len, bool isSystemStore, IntPtr storeName /*UTF-8*/).</summary>
        [UnmanagedCallersOnly(EntryPoint = "InstallCertToStore", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int InstallCertToStore(byte* pbCertBlob, uint cbCertBlob, int isSystemStore, nint storeName)
        {
            return Errors.Run("InstallCertToStore", () =>
            {
                var cert = Certs.Parse(NativeBlock.ReadBytes((nint)pbCertBlob, cbCertBlob));
                AddCert(NativeBlock.ReadUtf8(storeName), cert);
                return true;
            });
        }

        /// <summary>bool InstallCertToStoreWithPrivateKeyRef(byte[] cert, uint len, string storeName /*UTF-8*/):
        /// the certificate of a request made by CreateCertRequest, with the key that waits for it in REQUEST.</summary>
        [UnmanagedCallersOnly(EntryPoint = "InstallCertToStoreWithPrivateKeyRef", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int InstallCertToStoreWithPrivateKeyRef(byte* cert, uint certSize, nint storeName)
        {
            return Errors.Run("InstallCertToStoreWithPrivateKeyRef", () =>
            {
                var x509 = Certs.Parse(NativeBlock.ReadBytes((nint)cert, certSize));
                var requestKey = RequestKeyPath(x509.CertificateStructure.SubjectPublicKeyInfo);
                if (!File.Exists(requestKey))
                    throw new StandInException($"no key waits in {Store.RequestFolder} for the public key of \"{Certs.Describe(x509)}\" (no request of this library made it)");
                var entry = AddCert(NativeBlock.ReadUtf8(storeName), x509);
                File.Move(requestKey, entry.KeyPath, true);
                return true;
            });
        }

        /// <summary>bool DeleteCertificate(bool isSystemStore, IntPtr storeName /*UTF-8*/, byte[] cert, uint len):
        /// removes the certificate and its key file from the store.</summary>
        [UnmanagedCallersOnly(EntryPoint = "DeleteCertificate", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int DeleteCertificate(int isSystemStore, nint storeName, byte* pbCert, uint cbCert)
        {
            return Errors.Run("DeleteCertificate", () =>
            {
                var cert = Certs.Parse(NativeBlock.ReadBytes((nint)pbCert, cbCert));
                var entry = Store.Find(NativeBlock.ReadUtf8(storeName), cert);
                File.Delete(entry.CerPath);
                if (entry.HasKey) File.Delete(entry.KeyPath);
                return true;
            });
        }

        /// <summary>bool GetCertInStore(ref IntPtr cert, out uint len, string storeName /*UTF-8*/): the store's
        /// first certificate (DER, freed by FreePtrMemory) where the platform lets the user pick one.</summary>
        [UnmanagedCallersOnly(EntryPoint = "GetCertInStore", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int GetCertInStore(nint* certRawDataPtr, uint* cbCertRawData, nint storeName)
        {
            *cbCertRawData = 0;
            return Errors.Run("GetCertInStore", () =>
            {
                var name = NativeBlock.ReadUtf8(storeName);
                var first = Store.List(name).FirstOrDefault()
                            ?? throw new StandInException($"store {name} holds no certificate to pick");
                var der = first.Cert.GetEncoded();
                var block = new NativeBlock();
                *certRawDataPtr = block.Publish(block.Bytes(der));
                *cbCertRawData = (uint)der.Length;
                return true;
            });
        }

        /// <summary>bool InstallCRLToStore(byte[] crl, uint len, bool isSystemStore, IntPtr storeName /*UTF-8*/).</summary>
        [UnmanagedCallersOnly(EntryPoint = "InstallCRLToStore", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int InstallCRLToStore(byte* pbCrl, uint cbCrl, int isSystemStore, nint storeName)
        {
            return Errors.Run("InstallCRLToStore", () =>
            {
                AddCrl(NativeBlock.ReadUtf8(storeName), NativeBlock.ReadBytes((nint)pbCrl, cbCrl));
                return true;
            });
        }

        /// <summary>bool GetAndInstallCRLByAddress(string address /*UTF-8*/): downloads the CRL over HTTP into store CA.</summary>
        [UnmanagedCallersOnly(EntryPoint = "GetAndInstallCRLByAddress", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int GetAndInstallCRLByAddress(nint crlAddress)
        {
            return Errors.Run("GetAndInstallCRLByAddress", () =>
            {
                var address = NativeBlock.ReadUtf8(crlAddress);
                if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                    throw new StandInException($"'{address}' is no http(s) address");
                byte[] data;
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                {
                    HttpResponseMessage response;
                    try
                    {
                        response = client.GetAsync(uri).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        while (ex.InnerException != null) ex = ex.InnerException;
                        throw new StandInException($"cannot download the CRL from {address}: {ex.Message}");
                    }
                    if (!response.IsSuccessStatusCode)
                        throw new StandInException($"cannot download the CRL from {address}: HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
                    data = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
                AddCrl(CrlStore, data);
                return true;
            });
        }

        /// <summary>bool ViewCertUi(uint parent, string title /*UTF-8*/, byte[] cert, uint len): prints the
        /// certificate's subject, issuer, serial and validity where the platform shows its dialog.</summary>
        [UnmanagedCallersOnly(EntryPoint = "ViewCertUi", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int ViewCertUi(uint parent, nint title, byte* pbCertEncoded, uint cbCertEncoded)
        {
            return Errors.Run("ViewCertUi", () =>
            {
                var cert = Certs.Parse(NativeBlock.ReadBytes((nint)pbCertEncoded, cbCertEncoded));
                var caption = NativeBlock.ReadUtf8(title);
                Console.WriteLine(string.IsNullOrEmpty(caption) ? "Certificate" : caption);
                Console.WriteLine($"  Subject: {cert.SubjectDN}");
                Console.WriteLine($"  Issuer:  {cert.IssuerDN}");
                Console.WriteLine($"  Serial:  {Certs.SerialHex(cert)}");
                Console.WriteLine($"  Valid:   {cert.NotBefore:yyyy-MM-dd HH:mm:ss} UTC to {cert.NotAfter:yyyy-MM-dd HH:mm:ss} UTC");
                return true;
            });
        }

        /// <summary>Writes the certificate into the store as DER, unless the store holds it already.</summary>
        private static StoreEntry AddCert(string storeName, X509Certificate cert)
        {
            var existing = Store.List(storeName).FirstOrDefault(e => e.Cert.Equals(cert));
            if (existing != null) return existing;
            var der = cert.GetEncoded();
            var folder = Store.Folder(storeName);
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, Convert.ToHexString(DigestUtilities.CalculateDigest("SHA-1", der)) + ".cer");
            File.WriteAllBytes(path, der);
            return new StoreEntry { StoreName = storeName, Name = Path.GetFileNameWithoutExtension(path), CerPath = path, Cert = cert };
        }

        private static void AddCrl(string storeName, byte[] data)
        {
            if (data == null || data.Length == 0) throw new StandInException("no CRL data");
            X509Crl crl;
            try
            {
                crl = new X509CrlParser().ReadCrl(data);
            }
            catch (Exception ex)
            {
                throw new StandInException($"not a CRL: {ex.Message}");
            }
            if (crl == null) throw new StandInException("not a CRL (no CRL in the data)");
            var folder = Store.Folder(storeName);
            Directory.CreateDirectory(folder);
            var issuer = Convert.ToHexString(DigestUtilities.CalculateDigest("SHA-1", crl.IssuerDN.GetDerEncoded()));
            File.WriteAllBytes(Path.Combine(folder, issuer + ".crl"), crl.GetEncoded());
        }
    }
}
