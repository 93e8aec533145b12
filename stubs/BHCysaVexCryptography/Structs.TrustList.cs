// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Mirrors of the trust-list structs NATIVE declares (NATIVE.DvcsRequests.cs): QualifiedTlsInfo and CertificateInfo.
using System.Runtime.InteropServices;

namespace BHCysaVexCryptography
{
    /// <summary>pbTls/cbTls: the trust-list XML; tlsUrl: its address (UTF-8, GetPtr), or 0.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct QualifiedTlsInfo
    {
        public nint pbTls;
        public uint cbTls;
        public nint tlsUrl;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CertificateInfo
    {
        public nint certEncode;
        public uint certSize;
        public nint pinCode;
    }
}
