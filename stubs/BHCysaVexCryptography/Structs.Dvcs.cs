// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Mirrors of the DVCS structs NATIVE declares (NATIVE.DvcsRequests.cs / NATIVE.TspClasses.cs): same field order and sizes;
// a plain bool field is a 4-byte int, an [MarshalAs(I1)] bool a byte. Strings the managed side writes with
// GetPtr / GetPtrAnsi and reads with PtrToStringAuto / PtrToStringAnsi are UTF-8.
using System.Runtime.InteropServices;

namespace BHCysaVexCryptography
{
    /// <summary>NATIVE.DvscDataPresentType.</summary>
    internal enum DataPresentType
    {
        Unknown,
        File,
        Blob,
        DetachedFile,
        DetachedBlob,
    }

    /// <summary>NATIVE.DvcsReqInDataPresent: the data (a file or a blob) and, for a detached signature, its content.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DvcsReqInDataPresent
    {
        public DataPresentType presentType;
        public nint dataFileName;
        public nint pbMessage;
        public uint cbMessage;
        public nint detachedDataFileName;
        public nint pbDetachedData;
        public uint cbDetachedData;
    }

    /// <summary>NATIVE.BhDvcsRequestInfo: requestType is the service type (1 cpd … 4 ccpd); hashAlg an OID.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct BhDvcsRequestInfo
    {
        public int requestType;
        public nint inDataPresent;
        public nint hashAlg;
        public byte isUsingHashData;
        public nint requesterInfo;
        public nint userName;
        public nint userPass;
        public nint transactionId;
        public int objectsCount;
        public nint objects;
        public nint hash;
        public uint hashSize;
    }

    /// <summary>NATIVE.DvcsSignInfo (CharSet.Auto strings, a 4-byte BOOL).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DvcsSignInfo
    {
        public nint contentObjID;
        public nint pinCode;
        public int edsFormat;
        public int isAdvanced;
        public nint tspAddress;
    }

    /// <summary>responseStatus 1: dvcOkInfo is set; otherwise dvcErrorInfo.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DvcsResponseInfoStruct
    {
        public int responseStatus;
        public nint dvcErrorInfo;
        public nint dvcOkInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DvcsErrorInfoStruct
    {
        public nint errorStatusInfo;
        public nint transactionId;
    }

    /// <summary>certs: block of certsCount pointers to DvcsTargetEtcChainStruct.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DvcsOkInfoStruct
    {
        public nint reqInfo;
        public int responseSerialSize;
        public nint responseSerial;
        public nint reqMessageImprint;
        public nint responseTime;
        public nint dvStatus;
        public int certsCount;
        public nint certs;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DvcsRequestInfoStruct
    {
        public int serviceType;
        public int isHashignVSD;
        public nint requestTime;
    }

    /// <summary>timePresent 1: fileTime holds the time.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DvcsTimeStruct
    {
        public int timePresent;
        public Filetime fileTime;
        public nint timeStampToken;
    }

    /// <summary>hashAlgorithm: OID (Ansi).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DvcsMessageImprintStruct
    {
        public nint hashAlgorithm;
        public nint hashedMessage;
        public int messageSize;
    }

    /// <summary>statusString: block of UTF-8 strings; failInfo: the first PKIFailureInfo bit, -2 for none.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DvcspkiStatusInfoStruct
    {
        public int status;
        public int statusStringCount;
        public nint statusString;
        public int failInfo;
    }

    /// <summary>chain: block of chainCount pointers to DvcsCertEtcTokenStruct.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DvcsTargetEtcChainStruct
    {
        public nint target;
        public int chainCount;
        public nint chain;
        public nint signTime;
        public nint signComment;
    }

    /// <summary>type 1: tokenStruct is a CertificateExtendedInfoStruct; 3: a DvcspkiStatusInfoStruct.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DvcsCertEtcTokenStruct
    {
        public int type;
        public nint tokenStruct;
    }
}
