// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Mirrors of the provider structs NATIVE declares (NATIVE.TspClasses.cs): CryptoProvParam and CpAlgInfo.
using System.Runtime.InteropServices;

namespace BHCysaVexCryptography
{
    /// <summary>containerNames: block of containerCount UTF-8 strings; algInfo: block of algCount pointers to CpAlgInfo.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CryptoProvParam
    {
        public uint provType;
        public uint containerCount;
        public nint containerNames;
        public uint algCount;
        public nint algInfo;
    }

    /// <summary>Strings Ansi (UTF-8 under Mono); algType: 1 sign, 3 hash, 4 key with params, 5 sign with params.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CpAlgInfo
    {
        public nint algOID;
        public int algID;
        public int algType;
        public int dwDefaultLen;
        public int dwMinLen;
        public int dwMaxLen;
        public nint szName;
        public nint szLongName;
    }
}
