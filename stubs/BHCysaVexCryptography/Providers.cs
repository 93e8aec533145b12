// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// The "crypto providers" it offers: one per key algorithm it can make (RSA, ECDSA P-256,
// GOST R 34.10-2012 256 and 512), each with the hash and signature algorithm it signs with.
using System;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace BHCysaVexCryptography
{
    internal sealed class Provider
    {
        public string Name;
        /// <summary>OID of the public key algorithm of its keys.</summary>
        public string KeyAlgOid;
        public string HashOid;
        public string SignOid;
        /// <summary>BouncyCastle's name of the signature algorithm.</summary>
        public string SignatureName;
        public Func<int, SecureRandom, AsymmetricCipherKeyPair> Generate;

        public ISignatureFactory Signer(AsymmetricKeyParameter privateKey) => new Asn1SignatureFactory(SignatureName, privateKey, new SecureRandom());
    }

    internal static class Providers
    {
        public static readonly Provider[] All =
        {
            new Provider
            {
                Name = "RSA",
                KeyAlgOid = "1.2.840.113549.1.1.1",
                HashOid = "2.16.840.1.101.3.4.2.1",
                SignOid = "1.2.840.113549.1.1.11",
                SignatureName = "SHA256WITHRSA",
                Generate = (sizeHint, random) =>
                {
                    // The key size hint (high 16 bits of keyFlags) is taken when it is at least 2048.
                    var generator = new RsaKeyPairGenerator();
                    generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), random, Math.Max(sizeHint, 2048), 80));
                    return generator.GenerateKeyPair();
                },
            },
            new Provider
            {
                Name = "ECDSA P-256",
                KeyAlgOid = "1.2.840.10045.2.1",
                HashOid = "2.16.840.1.101.3.4.2.1",
                SignOid = "1.2.840.10045.4.3.2",
                SignatureName = "SHA256WITHECDSA",
                Generate = (sizeHint, random) =>
                {
                    var generator = new ECKeyPairGenerator("EC");
                    generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, random));
                    return generator.GenerateKeyPair();
                },
            },
            new Provider
            {
                Name = "GOST R 34.10-2012 256",
                KeyAlgOid = "1.2.643.7.1.1.1.1",
                HashOid = "1.2.643.7.1.1.2.2",
                SignOid = "1.2.643.7.1.1.3.2",
                SignatureName = "GOST3411-2012-256WITHECGOST3410-2012-256",
                Generate = (sizeHint, random) => Gost("1.2.643.2.2.35.1", "1.2.643.7.1.1.2.2", random),
            },
            new Provider
            {
                Name = "GOST R 34.10-2012 512",
                KeyAlgOid = "1.2.643.7.1.1.1.2",
                HashOid = "1.2.643.7.1.1.2.3",
                SignOid = "1.2.643.7.1.1.3.3",
                SignatureName = "GOST3411-2012-512WITHECGOST3410-2012-512",
                Generate = (sizeHint, random) => Gost("1.2.643.7.1.2.1.2.1", "1.2.643.7.1.1.2.3", random),
            },
        };

        /// <summary>The providers offered and used: all, or those SetTrustedCSP named last.</summary>
        public static Provider[] Trusted = All;

        public static Provider ByName(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new StandInException("no crypto provider name given");
            return Trusted.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                   ?? throw new StandInException($"unknown or untrusted crypto provider '{name}' (trusted: {string.Join(", ", Trusted.Select(p => p.Name))})");
        }

        /// <summary>The provider for a certificate's key (by its public key algorithm), or null.</summary>
        public static Provider ForKey(SubjectPublicKeyInfo keyInfo) =>
            All.FirstOrDefault(p => p.KeyAlgOid == keyInfo.Algorithm.Algorithm.Id);

        private static AsymmetricCipherKeyPair Gost(string curveOid, string digestOid, SecureRandom random)
        {
            var curve = new DerObjectIdentifier(curveOid);
            var domain = new ECNamedDomainParameters(curve, ECGost3410NamedCurves.GetByOid(curve));
            var parameters = new ECGost3410Parameters(domain, curve, new DerObjectIdentifier(digestOid), null);
            var generator = new ECKeyPairGenerator("ECGOST3410");
            generator.Init(new ECKeyGenerationParameters(parameters, random));
            return generator.GenerateKeyPair();
        }
    }
}
