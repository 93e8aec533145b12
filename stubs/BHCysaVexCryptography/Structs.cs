// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Mirrors of the structs that NATIVE declares (same field order and sizes, LayoutKind.Sequential;
// an [MarshalAs(UnmanagedType.I1)] bool is a byte here, a plain bool field a 4-byte int).
using System.Runtime.InteropServices;

namespace BHCysaVexCryptography
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct Filetime
    {
        public uint LowDateTime;
        public uint HighDateTime;
    }

    /// <summary>NATIVE.CertRdnStruct: strings UTF-8 (GetPtr / PtrToStringAuto).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CertRdnStruct
    {
        public nint commonName;
        public nint country;
        public nint deviceSerialNumber;
        public nint domainComponent;
        public nint email;
        public nint givenName;
        public nint initials;
        public nint INN;
        public nint locality;
        public nint OGRN;
        public nint organization;
        public nint orgUnit;
        public nint SNILS;
        public nint state;
        public nint streetAddress;
        public nint surname;
        public nint title;
        public nint unstructuredAddress;
        public nint unstructuredName;
        public int otherDataCount;
        public nint otherData;
    }

    /// <summary>NATIVE.CertRdnOtherDataStruct: type is an OID (Ansi), data a string (Auto).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CertRdnOtherDataStruct
    {
        public nint type;
        public nint data;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CertificateExtendedInfoStruct
    {
        public int version;
        public nint pbSerialNumber;
        public int cbSerialNumber;
        public nint certSignAlgOid;
        public nint issuerInfo;
        public nint subjectInfo;
        public Filetime effectiveDate;
        public Filetime expiryDate;
        public nint keyAlgOid;
        public nint pbPublicKey;
        public int cbPublicKey;
        public nint pbCertEncode;
        public int cbCertEncode;
    }

    // ---- extensions (NATIVE.IssuingStructs.cs / NATIVE.CertExtensionStructs.cs / NATIVE.Structures.cs) ----

    [StructLayout(LayoutKind.Sequential)]
    internal struct CertExtensionsStruct
    {
        public nint eku;
        public nint ku;
        public nint crlPoints;
        public nint deltaCrlPoints;
        public nint authInfoAccess;
        public nint certPolicies;
        public nint subjectSignTool;
        public nint issuerSignTool;
        public nint subjectAltName;
        public nint basicConstraints;
        public nint authKeyIdentifier;
        public nint subjKeyIdentifier;
        public nint policyMappings;
        public nint policyConstraints;
        public nint inhibitAnyPolicy;
        public nint nameConstraints;
        public nint ocspNoCheck;
        public nint sOAIdentifier;
        /// <summary>Block of notIntExtSize pointers to NotInterpretedCertExt.</summary>
        public nint notInterpretedCertExts;
        public uint notIntExtSize;
    }

    /// <summary>enhancedValue: block of enhancedCount OID strings (Ansi).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct EnhancedKeyUsageStruct
    {
        public uint enhancedCount;
        public nint enhancedValue;
        public byte critical;
    }

    /// <summary>keyValue: the key usage bits as the first two bytes of the bit string (0x80 digitalSignature … 0x8000 decipherOnly).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct KeyUsageStruct
    {
        public uint keyValue;
        public byte critical;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SubjectSignTool
    {
        public nint signTool;
        public byte critical;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct IssuerSignTool
    {
        public nint signTool;
        public nint cATool;
        public nint signToolCert;
        public nint cAToolCert;
        public byte critical;
    }

    /// <summary>Each list a block of UTF-8 string pointers; directoryName a CertRdnStruct.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SubjectAlternativeName
    {
        public nint emails;
        public uint emailsCount;
        public nint iPAddresses;
        public uint iPAddressesCount;
        public nint dNSNames;
        public uint dNSNamesCount;
        public nint URIs;
        public uint URIsCount;
        public nint directoryName;
        public byte fCritical;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct BasicConstraints
    {
        public byte cA;
        public int pathLenConstraint;
        public byte fCritical;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct AuthKeyIdentifier
    {
        public nint keyIdentifier;
        public uint keyIdSize;
        public nint issuerInfo;
        public nint auhtCertSerial;
        public uint auhtCertSerialSize;
        public byte fCritical;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SubjectKeyIdentifier
    {
        public nint keyIdentifier;
        public uint keyIdSize;
        public byte fCritical;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct NotInterpretedCertExt
    {
        public nint extOdjectId;
        public byte isCritical;
        public nint data;
        public uint dataSize;
    }

    /// <summary>accessDestr: block of destrCount pointers to AuthAccessDestription.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct AuthInfoAccess
    {
        public nint accessDestr;
        public uint destrCount;
        public byte fCritical;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct AuthAccessDestription
    {
        public nint accessMethod;
        public nint accessLocation;
    }

    /// <summary>distrPoint: block of pointsCount pointers to DistrPoint.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CrlDistrPoints
    {
        public nint distrPoint;
        public uint pointsCount;
        public byte fCritical;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DistrPoint
    {
        public nint pointName;
        public uint reasons;
        public nint crlIssuer;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DistrPointName
    {
        public nint fullName;
        public nint nameRelativeToCRLIssuer;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DistrPointFullName
    {
        public nint urls;
        public uint urlsCount;
        public nint crlNames;
        public uint nameCount;
    }

    /// <summary>certificatePolicies: block of policiesCount pointers to CpPolicyInformation.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CertPolicies
    {
        public nint certificatePolicies;
        public int policiesCount;
        public byte fCritical;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CpPolicyInformation
    {
        public nint policyIdentifier;
        public nint policyQualifiers;
        public int qualifiersCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CpPolicyQualifierInfo
    {
        public nint policyQualifierId;
        public nint cPSuri;
        public nint userNotice;
    }

    // ---- certificate analysis (NATIVE.CertAnalysis.cs / NATIVE.TspClasses.cs / NATIVE.Structures.cs) ----

    [StructLayout(LayoutKind.Sequential)]
    internal struct AnalyseCertificateInfoStruct
    {
        public nint pbCert;
        public uint cbCert;
        public nint pinCode;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CertificateAnalyseInfoStruct
    {
        public nint certChain;
        public nint certProofInfo;
        public nint extensions;
        public nint signParam;
    }

    /// <summary>chainElements: block of certChainLen pointers to ChainElementInfo; chainErrorStrings: block of UTF-8 strings.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CertificateChainStruct
    {
        public uint certChainLen;
        public nint chainElements;
        public uint errorStringCount;
        public nint chainErrorStrings;
        public byte isChainCorrect;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ChainElementInfo
    {
        public uint cbCert;
        public nint pbCert;
        public uint errorCode;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CertSignParamStruct
    {
        public nint getSignParamStatus;
        public nint provSignParam;
    }

    /// <summary>provName UTF-8 (Auto), the OIDs Ansi.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ProvCertSignParamStruct
    {
        public nint provName;
        public nint hashOid;
        public nint signOid;
    }

    /// <summary>status: NATIVE.PkiStatusFlags (0 granted, 2 rejection); statusString: block of UTF-8 strings.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PkiStatusStruct
    {
        public int status;
        public uint statusStringCount;
        public nint statusString;
    }

    // ---- certificate requests (NATIVE.IssuingStructs.cs) ----

    /// <summary>Strings UTF-8 (GetPtr); createNewKeys is one byte.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct KeyParam
    {
        public nint cryptoProvName;
        public nint algorithm;
        public nint keyContainerName;
        public nint pinCode;
        public uint keyType;
        public uint keyFlags;
        public byte createNewKeys;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CertRequestInfo
    {
        public CertRdnStruct subjectName;
        public CertExtensionsStruct CertReqExtensionsStruct;
        public nint pbUsingCert;
        public uint cbUsingCert;
    }
}
