// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Entry points GetCryptoProvParam / FreeCryptoProvParam: a provider's key containers (the keys in
// the store whose certificate has the provider's key algorithm, named "STORE/NAME") and its
// algorithms (the key algorithm "with params", hash and signature); a zero name means the token
// of the open PKCS#11 session (Exports.Pkcs11.cs). SetTrustedCSP: afterwards only the named providers
// are offered (GetCryptoProvNames) and used (Providers.ByName).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Security;

namespace BHCysaVexCryptography
{
    internal static unsafe partial class Exports
    {
        private const int AlgSign = 1, AlgHash = 3, AlgKeyWithParams = 4, AlgSignWithParams = 5;

        /// <summary>bool GetCryptoProvParam(IntPtr name /*UTF-8, 0 = PKCS#11 token*/, ref IntPtr param): freed by FreeCryptoProvParam.</summary>
        [UnmanagedCallersOnly(EntryPoint = "GetCryptoProvParam", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int GetCryptoProvParam(nint cryptoProvName, nint* provParam)
        {
            *provParam = 0;
            return Errors.Run("GetCryptoProvParam", () =>
            {
                var block = new NativeBlock();
                var root = block.Alloc(sizeof(CryptoProvParam));
                List<string> containers;
                var algs = new List<nint>();
                if (cryptoProvName == 0)
                {
                    // The token of the open session: its keys, and every provider's algorithms as a token signs with them.
                    containers = Pkcs11.Containers();
                    foreach (var provider in Providers.Trusted)
                    {
                        algs.Add(HashAlg(block, provider));
                        algs.Add(SignAlg(block, provider, AlgSignWithParams));
                    }
                }
                else
                {
                    var provider = Providers.ByName(NativeBlock.ReadUtf8(cryptoProvName));
                    containers = StoreContainers(provider);
                    algs.Add(AlgInfo(block, provider.KeyAlgOid, AlgKeyWithParams, KeyBits(provider), provider.Name));
                    algs.Add(HashAlg(block, provider));
                    algs.Add(SignAlg(block, provider, AlgSign));
                }
                *(CryptoProvParam*)root = new CryptoProvParam
                {
                    containerCount = (uint)containers.Count,
                    containerNames = block.Pointers(containers.Select(block.Utf8).ToList()),
                    algCount = (uint)algs.Count,
                    algInfo = block.Pointers(algs),
                };
                *provParam = block.Publish(root);
                return true;
            });
        }

        /// <summary>void FreeCryptoProvParam(ref IntPtr): frees the param and all it points to.</summary>
        [UnmanagedCallersOnly(EntryPoint = "FreeCryptoProvParam", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void FreeCryptoProvParam(nint* provParam)
        {
            if (provParam == null) return;
            NativeBlock.Free(*provParam);
            *provParam = 0;
        }

        /// <summary>void SetTrustedCSP(IntPtr names /*count UTF-8 strings*/, uint count): an unknown name leaves the
        /// last error set (the caller reads it) and the trusted list as it was.</summary>
        [UnmanagedCallersOnly(EntryPoint = "SetTrustedCSP", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void SetTrustedCSP(nint trustedCsPlist, uint cspCount)
        {
            Errors.Run("SetTrustedCSP", () =>
            {
                var trusted = new List<Provider>();
                for (var i = 0; i < cspCount; i++)
                {
                    var name = NativeBlock.ReadUtf8(((nint*)trustedCsPlist)[i]);
                    trusted.Add(Providers.All.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                                ?? throw new StandInException($"unknown crypto provider '{name}' (known: {string.Join(", ", Providers.All.Select(p => p.Name))})"));
                }
                Providers.Trusted = trusted.ToArray();
                return true;
            });
        }

        /// <summary>"STORE/NAME" of every store key whose certificate has the provider's key algorithm.</summary>
        private static List<string> StoreContainers(Provider provider)
        {
            var root = Store.RootFolder;
            if (!Directory.Exists(root)) return new List<string>();
            return Directory.GetDirectories(root).Select(Path.GetFileName)
                .Where(s => s != Store.RequestFolder && s != Pkcs11.TokensFolder)
                .OrderBy(s => s, StringComparer.Ordinal)
                .SelectMany(Store.List)
                .Where(e => e.HasKey && Providers.ForKey(e.Cert.CertificateStructure.SubjectPublicKeyInfo) == provider)
                .Select(e => e.StoreName + "/" + e.Name)
                .ToList();
        }

        private static nint HashAlg(NativeBlock block, Provider provider)
        {
            var bits = DigestUtilities.GetDigest(provider.HashOid).GetDigestSize() * 8;
            return AlgInfo(block, provider.HashOid, AlgHash, (bits, bits, bits), DigestUtilities.GetAlgorithmName(new DerObjectIdentifier(provider.HashOid)));
        }

        private static nint SignAlg(NativeBlock block, Provider provider, int type) =>
            AlgInfo(block, provider.SignOid, type, KeyBits(provider), provider.SignatureName);

        /// <summary>Key sizes in bits (default, min, max): RSA keys are made at 2048 bits or the size asked for.</summary>
        private static (int, int, int) KeyBits(Provider provider) => provider.KeyAlgOid switch
        {
            "1.2.840.113549.1.1.1" => (2048, 2048, 16384),
            "1.2.643.7.1.1.1.2" => (512, 512, 512),
            _ => (256, 256, 256),
        };

        private static nint AlgInfo(NativeBlock block, string oid, int type, (int Default, int Min, int Max) bits, string longName) =>
            block.Struct(new CpAlgInfo
            {
                algOID = block.Utf8(oid),
                algType = type,
                dwDefaultLen = bits.Default,
                dwMinLen = bits.Min,
                dwMaxLen = bits.Max,
                szName = block.Utf8(Oids.Name(oid) ?? oid),
                szLongName = block.Utf8(longName),
            });
    }
}
