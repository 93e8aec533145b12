// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Mirrors of the signed-attribute structs NATIVE declares (NATIVE.TspClasses.cs / NATIVE.Structures.cs): SingAttributes and BhAttribute.
using System.Runtime.InteropServices;

namespace BHCysaVexCryptography
{
    /// <summary>attrValues: attrCount pointers to BhAttribute; the array, each BhAttribute and its two
    /// buffers are separate blocks, each freed by FreePtrMemory.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SingAttributes
    {
        public uint attrCount;
        public nint attrValues;
    }

    /// <summary>attrType: the OID as UTF-8 (PtrToStringAuto); attrBuf: attrSize bytes, the DER of one attribute value.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct BhAttribute
    {
        public nint attrType;
        public uint attrSize;
        public nint attrBuf;
    }
}
