// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Mirrors of the key-token structs NATIVE declares (NATIVE.Structures.cs, NATIVE.TspClasses.cs): TokenInfo and DeviceInfo.
using System.Runtime.InteropServices;

namespace BHCysaVexCryptography
{
    /// <summary>Strings Ansi (UTF-8 under Mono).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct TokenInfo
    {
        public nint label;
        public nint manufacturerID;
        public nint model;
        public nint serialNumber;
    }

    /// <summary>Strings UTF-8 (GetPtr).</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DeviceInfo
    {
        public nint cryptoProvName;
        public nint keyContainerName;
        public nint pinCode;
    }
}
