// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Mirrors of the NATIVE structs of the issuing calls (certificates, CRLs, attribute certificates,
// key-card info, time-stamp and OCSP responses); same field order and sizes, LayoutKind.Sequential.
using System.Runtime.InteropServices;

namespace BHCysaVexCryptography
{
    // ---- certificates (NATIVE.IssuingStructs.cs) ----

    /// <summary>pbCertRequest: a PKCS#10 request (DER or PEM); pinCode, algorithm UTF-8.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SelfSignedCertInfo
    {
        public nint pbCertRequest;
        public uint cbCertRequest;
        public nint serialNumber;
        public uint serialNumberSize;
        public Filetime notBefore;
        public Filetime notAfter;
        public CertExtensionsStruct CertReqExtensionStruct;
        public nint pinCode;
        public nint algorithm;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct UserCertInfo
    {
        public nint certRequest;
        public uint certRequestSize;
        public nint serialNumber;
        public uint serialNumberSize;
        public Filetime notBefore;
        public Filetime notAfter;
        public CertExtensionsStruct certExtensionStruct;
        public nint algorithm;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct IssuerCertInfo
    {
        public nint pbRootCert;
        public uint cbRootCert;
        public nint pinCode;
    }

    // ---- CRLs (NATIVE.IssuingStructs.cs, NATIVE.DvcsRequests.cs, NATIVE.CrlNumberStruct.cs, NATIVE.DeltaCrlIndicatorStruct.cs) ----

    /// <summary>revokedCertificate: block of revokedCertificateCount pointers to RevokedCertificateStruct.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CreateCrlInfoStruct
    {
        public Filetime effectiveDate;
        public Filetime expiryDate;
        public int revokedCertificateCount;
        public nint revokedCertificate;
        public nint crlExtensions;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RevokedCertificateStruct
    {
        public nint pbSerialNumber;
        public int cbSerialNumber;
        public Filetime revokationDate;
        public int revokeReason;
    }

    /// <summary>Each a pointer: CrlNumberStruct, DeltaCrlIndicatorStruct, CrlDistrPoints.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CrlExtensionsStruct
    {
        public nint crlNumber;
        public nint deltaCRLIndicator;
        public nint freshestCRL;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CrlNumberStruct
    {
        public uint crlNumber;
        public byte fCritical;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DeltaCrlIndicatorStruct
    {
        public uint fullCrlNumber;
        public byte fCritical;
    }

    // ---- attribute certificates (NATIVE.IssuingStructs.cs) ----

    /// <summary>roleSyntax is AttrCertAttributesInfo (one pointer to a RoleAttr) held by value;
    /// attrCertExtensions is AttrCertExtensions (one int).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct AttributeCertInfo
    {
        public nint holderCert;
        public uint holderCertSize;
        public nint serialNumber;
        public uint serialNumberSize;
        public Filetime notBefore;
        public Filetime notAfter;
        public nint roleSyntax;
        public int attrCertExtensions;
    }

    /// <summary>roleName UTF-8 (GetPtr).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct RoleAttr
    {
        public nint roleName;
    }

    // ---- key card (NATIVE.IssuingStructs.cs, NATIVE.StbKeyParamInfoStruct.cs) ----

    [StructLayout(LayoutKind.Sequential)]
    internal struct CertReqInfoForCardStruct
    {
        public nint subjectInfo;
        public nint certReqExtensions;
        public nint keyInfo;
    }

    /// <summary>algorithm: OID (Ansi); keyParamInfo: StbKeyParamInfoStruct.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct OpenKeyInfoStruct
    {
        public int openKeySize;
        public nint openKeyValue;
        public nint algorithm;
        public nint keyParamInfo;
    }

    /// <summary>oids: block of oidCount OID strings (Ansi).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct StbKeyParamInfoStruct
    {
        public int oidCount;
        public nint oids;
    }

    // ---- time stamps (NATIVE.TspClasses.cs) ----

    /// <summary>policyOid and supportHashAlgs (block of OID strings) Ansi, pinCode UTF-8.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CreateTspInfo
    {
        public nint policyOid;
        public nint pbSerialNumber;
        public int cbSerialNumber;
        public Filetime stampTime;
        public long accuracyUsecs;
        public int supportHashAlgsCount;
        public nint supportHashAlgs;
        public nint pbCert;
        public int cbCert;
        public nint pinCode;
    }

    // ---- OCSP (NATIVE.OcspDvcsResults.cs, NATIVE.CertExtensionStructs.cs, NATIVE.DvcsRequests.cs, NATIVE.TspClasses.cs, NATIVE.Structures.cs) ----

    [StructLayout(LayoutKind.Sequential)]
    internal struct OcspCertInfo
    {
        public nint pbOcspCert;
        public uint cbOcspCert;
        public nint pinCode;
    }

    /// <summary>ocspVerifyResults: block of resultCount pointers to OcspVerifyResult.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct OcspVerifyResults
    {
        public uint resultCount;
        public nint ocspVerifyResults;
    }

    /// <summary>certId: CertForOcspVerifyInfo; certStatus: OcspVerifyCertStatusStruct.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct OcspVerifyResult
    {
        public nint certId;
        public nint certStatus;
    }

    /// <summary>hashOid Ansi; the serial big-endian.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CertForOcspVerifyInfo
    {
        public nint pbSerialNumber;
        public int cbSerialNumber;
        public nint hashOid;
        public nint pbIssuerNameHash;
        public int cbIssuerNameHash;
        public nint pbIssuerKeyHash;
        public int cbIssuerKeyHash;
    }

    /// <summary>certStatus: NATIVE.OcspCertStatus (1 good, 2 revoked, 3 unknown); revokedInfo: OcspRevokedInfoStruct.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct OcspVerifyCertStatusStruct
    {
        public int certStatus;
        public nint revokedInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct OcspRevokedInfoStruct
    {
        public Filetime revokationDate;
        public int revokeReason;
    }

    /// <summary>certsInfo: block of certsCount pointers to CertForOcspVerifyInfo; verifyInfo: VerifySignedOcspRequestInfo or 0.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct OcspRequestInfoStruct
    {
        public nint certsInfo;
        public int certsCount;
        public nint verifyInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct VerifySignedOcspRequestInfo
    {
        public int status;
        public nint requestorSignerCert;
        public int signerCertSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CertIdHashValues
    {
        public nint pbNameHash;
        public int cbNameHash;
        public nint pbKeyHash;
        public int cbKeyHash;
    }
}
