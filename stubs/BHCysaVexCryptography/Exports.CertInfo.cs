// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Entry points: the certificates of a store and the description of one certificate
// (GetCertInfosFromStore, FreeCertList, GetCertificateExtendedInfo, FreeCertExtInfo).
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BHCysaVexCryptography
{
    internal static unsafe partial class Exports
    {
        /// <summary>
        /// bool GetCertInfosFromStore(bool isSystemStore, IntPtr storeName /*UTF-8*/, ref IntPtr certExtInfos, out uint countInfos):
        /// certExtInfos = a block of countInfos pointers, each to its own CertificateExtendedInfoStruct.
        /// Each element is freed with FreeCertExtInfo, the pointer block with FreeCertList.
        /// </summary>
        [UnmanagedCallersOnly(EntryPoint = "GetCertInfosFromStore", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int GetCertInfosFromStore(int isSystemStore, nint storeName, nint* certExtInfos, uint* countInfos)
        {
            *countInfos = 0;
            return Errors.Run("GetCertInfosFromStore", () =>
            {
                var entries = Store.List(NativeBlock.ReadUtf8(storeName));
                var list = new NativeBlock();
                var array = (nint*)list.Alloc(entries.Count * sizeof(nint));
                for (var i = 0; i < entries.Count; i++)
                {
                    var item = new NativeBlock();
                    array[i] = item.Publish(Certs.ExtendedInfo(item, entries[i].Cert));
                }
                *certExtInfos = list.Publish();
                *countInfos = (uint)entries.Count;
                return true;
            });
        }

        /// <summary>void FreeCertList(ref IntPtr): frees only the pointer block of GetCertInfosFromStore.</summary>
        [UnmanagedCallersOnly(EntryPoint = "FreeCertList", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void FreeCertList(nint* certList)
        {
            if (certList == null) return;
            NativeBlock.Free(*certList);
            *certList = 0;
        }

        /// <summary>bool GetCertificateExtendedInfo(byte[] cert, uint len, ref IntPtr info): one CertificateExtendedInfoStruct.</summary>
        [UnmanagedCallersOnly(EntryPoint = "GetCertificateExtendedInfo", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int GetCertificateExtendedInfo(byte* pbCertBlob, uint cbCertBlob, nint* certExtInfo)
        {
            return Errors.Run("GetCertificateExtendedInfo", () =>
            {
                var cert = Certs.Parse(NativeBlock.ReadBytes((nint)pbCertBlob, cbCertBlob));
                var block = new NativeBlock();
                *certExtInfo = block.Publish(Certs.ExtendedInfo(block, cert));
                return true;
            });
        }

        /// <summary>void FreeCertExtInfo(ref IntPtr): frees a CertificateExtendedInfoStruct and all it points to.</summary>
        [UnmanagedCallersOnly(EntryPoint = "FreeCertExtInfo", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void FreeCertExtInfo(nint* certExtInfo)
        {
            if (certExtInfo == null) return;
            NativeBlock.Free(*certExtInfo);
            *certExtInfo = 0;
        }
    }
}
