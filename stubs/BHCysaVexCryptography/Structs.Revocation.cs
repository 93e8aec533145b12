// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Mirrors of the NATIVE structs of the revocation calls (revoke requests and responses, CRL and OCSP
// checks); same field order and sizes, LayoutKind.Sequential.
using System.Runtime.InteropServices;

namespace BHCysaVexCryptography
{
    /// <summary>NATIVE.CertRevokeInfo (NATIVE.IssuingStructs.cs): certIssuerInfo a CertRdnStruct; passPhrase, comment UTF-8;
    /// signReq an I1 bool; signInfo a SignInfo.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CertRevokeInfo
    {
        public nint pbCertForRevoke;
        public uint cbCertForRevoke;
        public nint certIssuerInfo;
        public nint pbSerialNumber;
        public uint cbSerialNumber;
        public Filetime revokationDate;
        public uint revokeReason;
        public nint passPhrase;
        public nint comment;
        public byte signReq;
        public nint signInfo;
    }

    /// <summary>NATIVE.RevokeResponseInfo: RevokeStatusInfo, RevokedCertificateInfo, IssuerCertInfo, SignInfo.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct RevokeResponseInfo
    {
        public nint statusInfo;
        public nint certInfo;
        public nint serviceCertInfo;
        public nint signInfo;
    }

    /// <summary>statusString: block of statusStringCount UTF-8 strings; failInfo: a PKIFailureInfo bit, -2 for none.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct RevokeStatusInfo
    {
        public int status;
        public int statusStringCount;
        public nint statusString;
        public int failInfo;
    }

    /// <summary>certIssuerInfo: CertRdnStruct; the serial big-endian.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct RevokedCertificateInfo
    {
        public nint certIssuerInfo;
        public nint pbCertSerialNumber;
        public uint cbCertSerialNumber;
    }

    /// <summary>NATIVE.CrlInfoStruct (NATIVE.TspClasses.cs): issuerInfo CertRdnStruct; revokedCertificate a block of pointers to
    /// RevokedCertificateStruct.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CrlInfoStruct
    {
        public int version;
        public nint issuerInfo;
        public Filetime effectiveDate;
        public Filetime expiryDate;
        public int revokedCertificateCount;
        public nint revokedCertificate;
        public nint crlEncodedPtr;
        public uint crlEncodedSize;
    }

    /// <summary>NATIVE.OCSPInfoStruct (NATIVE.Structures.cs): responderInfo CertRdnStruct; certStatus OcspVerifyCertStatusStruct.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct OcspInfoStruct
    {
        public int version;
        public Filetime ocspTime;
        public nint responderInfo;
        public int cbVerifyCertSerialNumber;
        public nint pbVerifyCertSerialNumber;
        public nint certStatus;
        public int cbOCSPCert;
        public nint pbOCSPCert;
    }
}
