// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Entry points GetCryptoProvNames / FreeCryptoProvNames (the trusted providers of Providers.cs) and
// CreateCertRequest: a new key pair of the provider's algorithm, its private key kept as PKCS#8
// PEM in $BH_STORE/REQUEST/<SHA-1 of the public key, hex>.key until its certificate is installed,
// and a DER PKCS#10 request with the caller's subject and extensions, signed by the new key.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace BHCysaVexCryptography
{
    internal static unsafe partial class Exports
    {
        /// <summary>int GetCryptoProvNames(ref IntPtr names): the count; names = block of count UTF-8 strings.</summary>
        [UnmanagedCallersOnly(EntryPoint = "GetCryptoProvNames", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int GetCryptoProvNames(nint* cryptoProvNames)
        {
            Errors.Clear();
            var block = new NativeBlock();
            var trusted = Providers.Trusted;
            var array = (nint*)block.Alloc(trusted.Length * sizeof(nint));
            for (var i = 0; i < trusted.Length; i++) array[i] = block.Utf8(trusted[i].Name);
            *cryptoProvNames = block.Publish((nint)array);
            return trusted.Length;
        }

        /// <summary>void FreeCryptoProvNames(ref IntPtr names, int count): frees the names and their block.</summary>
        [UnmanagedCallersOnly(EntryPoint = "FreeCryptoProvNames", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void FreeCryptoProvNames(nint* cryptoProvNames, int provNamesSize)
        {
            if (cryptoProvNames == null) return;
            NativeBlock.Free(*cryptoProvNames);
            *cryptoProvNames = 0;
        }

        /// <summary>bool CreateCertRequest(ref KeyParam, ref CertRequestInfo, ref IntPtr req, out uint len): DER PKCS#10, freed by FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "CreateCertRequest", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int CreateCertRequest(KeyParam* keyParam, CertRequestInfo* certReqInfo, nint* certReqPtr, uint* cbCertReq)
        {
            *cbCertReq = 0;
            return Errors.Run("CreateCertRequest", () =>
            {
                var provider = Providers.ByName(NativeBlock.ReadUtf8(keyParam->cryptoProvName));
                if (keyParam->createNewKeys == 0)
                    throw new StandInException("only requests with a new key pair (createNewKeys) are made by this library");
                var subject = Names.FromRdn(certReqInfo->subjectName);
                var extensions = Extensions.FromStruct(certReqInfo->CertReqExtensionsStruct);
                var pin = NativeBlock.ReadUtf8(keyParam->pinCode);

                var random = new SecureRandom();
                var pair = provider.Generate((int)(keyParam->keyFlags >> 16), random);
                var attributes = extensions == null
                    ? new DerSet()
                    : new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(extensions)));
                var request = new Pkcs10CertificationRequest(provider.Signer(pair.Private), subject, pair.Public, attributes);
                var der = request.GetEncoded();

                var keyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public);
                Store.WriteKeyFile(RequestKeyPath(keyInfo), pair.Private, pin);

                var block = new NativeBlock();
                *certReqPtr = block.Publish(block.Bytes(der));
                *cbCertReq = (uint)der.Length;
                return true;
            });
        }

        /// <summary>Where the key of a request waits: REQUEST/&lt;SHA-1 of the DER SubjectPublicKeyInfo, hex&gt;.key.</summary>
        internal static string RequestKeyPath(SubjectPublicKeyInfo keyInfo)
        {
            var id = Convert.ToHexString(DigestUtilities.CalculateDigest("SHA-1", keyInfo.GetDerEncoded()));
            return Path.Combine(Store.Folder(Store.RequestFolder), id + ".key");
        }
    }
}
