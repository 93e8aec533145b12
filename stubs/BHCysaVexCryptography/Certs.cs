// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Certificate helpers: parsing (DER or PEM), the serial as the managed side shows it, FILETIMEs,
// and the CertificateExtendedInfoStruct that GetCertificateExtendedInfo hands out.
using System;
using System.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace BHCysaVexCryptography
{
    internal static class Certs
    {
        public static X509Certificate Parse(byte[] data)
        {
            if (data == null || data.Length == 0) throw new StandInException("no certificate data");
            X509Certificate cert;
            try
            {
                cert = new X509CertificateParser().ReadCertificate(data);
            }
            catch (Exception ex)
            {
                throw new StandInException($"not a certificate: {ex.Message}");
            }
            return cert ?? throw new StandInException("not a certificate (no certificate in the data)");
        }

        /// <summary>Serial bytes big-endian without sign byte: the managed side prints them as hex in
        /// this order, so the serial reads as `openssl x509 -serial` shows it.</summary>
        public static byte[] SerialBytes(X509Certificate cert)
        {
            var bytes = cert.SerialNumber.ToByteArrayUnsigned();
            return bytes.Length == 0 ? new byte[] { 0 } : bytes;
        }

        public static string SerialHex(X509Certificate cert) => Convert.ToHexString(SerialBytes(cert));

        /// <summary>The subject's CN, or the whole subject when it has none.</summary>
        public static string Describe(X509Certificate cert) => Describe(cert.SubjectDN);

        public static string Describe(X509Name name)
        {
            var cn = name.GetValueList(X509Name.CN).FirstOrDefault();
            return !string.IsNullOrEmpty(cn) ? cn : name.ToString();
        }

        public static bool IsSelfIssued(X509Certificate cert) => cert.SubjectDN.Equivalent(cert.IssuerDN, true);

        public static Filetime ToFiletime(DateTime utc)
        {
            var ticks = utc.ToUniversalTime().ToFileTimeUtc();
            return new Filetime { LowDateTime = (uint)(ticks & 0xFFFFFFFF), HighDateTime = (uint)((ulong)ticks >> 32) };
        }

        /// <summary>Builds a CertificateExtendedInfoStruct (with its names) in the block; returns its pointer.</summary>
        public static unsafe nint ExtendedInfo(NativeBlock block, X509Certificate cert)
        {
            var root = block.Alloc(sizeof(CertificateExtendedInfoStruct));
            var serial = SerialBytes(cert);
            var encoded = cert.GetEncoded();
            var publicKey = cert.CertificateStructure.SubjectPublicKeyInfo.PublicKey.GetBytes();
            var info = new CertificateExtendedInfoStruct
            {
                version = cert.Version,
                pbSerialNumber = block.Bytes(serial),
                cbSerialNumber = serial.Length,
                certSignAlgOid = block.Utf8(cert.SigAlgOid),
                issuerInfo = Names.ToRdn(block, cert.IssuerDN),
                subjectInfo = Names.ToRdn(block, cert.SubjectDN),
                effectiveDate = ToFiletime(cert.NotBefore),
                expiryDate = ToFiletime(cert.NotAfter),
                keyAlgOid = block.Utf8(cert.CertificateStructure.SubjectPublicKeyInfo.Algorithm.Algorithm.Id),
                pbPublicKey = block.Bytes(publicKey),
                cbPublicKey = publicKey.Length,
                pbCertEncode = block.Bytes(encoded),
                cbCertEncode = encoded.Length,
            };
            *(CertificateExtendedInfoStruct*)root = info;
            return root;
        }
    }
}
