// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Mirrors of the structs NATIVE declares for signature checks and time stamps (NATIVE.TspClasses.cs / NATIVE.Structures.cs):
// same field order and sizes; [MarshalAs(I1)] bools are bytes.
using System.Runtime.InteropServices;

namespace BHCysaVexCryptography
{
    /// <summary>NATIVE.SignInfo: comment UTF-8 (PtrToStringAuto); the certificate and the signature value
    /// are single blocks the managed side frees with FreePtrMemory.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SignInfo
    {
        public uint signatureIndex;
        public byte isCounterSignature;
        public byte verifyResult;
        public byte isAdvanced;
        public byte verifyCertificateResult;
        public byte isTimeStampIncluded;
        public nint comment;
        public Filetime signatureTime;
        public nint rawSignerCert;
        public uint rawSignerCertSize;
        public nint rawSignatureValue;
        public uint rawSignatureValueSize;
    }

    /// <summary>NATIVE.CreateTspReqParam: hashOid and reqPolicy Ansi (UTF-8 under Mono).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CreateTspReqParam
    {
        public nint hashOid;
        public nint pbNonce;
        public uint cbNonce;
        public byte tspCertReq;
        public nint reqPolicy;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ParseTspResponseInfoStruct
    {
        public nint tspRespStatusInfo;
        public nint tspRespSignInfo;
        public nint tspTokenInfo;
    }

    /// <summary>statusString: block of UTF-8 strings; failInfo: the first PKIFailureInfo bit, -2 for none.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct TspRespStatusInfoStruct
    {
        public int status;
        public int statusStringCount;
        public nint statusString;
        public int failInfo;
    }

    /// <summary>signError: a BhErrorInfo when the token's signature does not verify.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct TspRespSignInfoStruct
    {
        public byte isSignCorrect;
        public nint pbTspCert;
        public uint cbTspCert;
        public nint signError;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TspTokenInfoStruct
    {
        public uint version;
        public nint tspMessImprint;
        public nint policyOid;
        public nint pbSerialNumber;
        public uint cbSerialNumber;
        public Filetime stampTime;
        public long accuracyUsecs;
    }

    /// <summary>hashAlgorithm: OID, Ansi.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct TspMessageImprintStruct
    {
        public nint hashAlgorithm;
        public nint hashedMessage;
        public int messageSize;
    }
}
