/*
 * Bundles three revocation structures for native code by copying each into its own unmanaged block
 * and keeping the block pointers. The constructor fills statusInfo, certInfo and serviceCertInfo
 * and leaves signInfo zero. Dispose frees each non-zero block. Only these outer blocks are freed,
 * because pointers inside the copied structures still equal those in the caller's values, which
 * have their own Dispose methods.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        /// <summary>
        /// УПС
        /// </summary>
        public struct RevokeResponseInfo : IDisposable
        {
            /// <summary>
            /// Указатель на структуру RevokeStatusInfo
            /// </summary>
            public IntPtr statusInfo;
            /// <summary>
            /// Указатель на структуру RevokedCertificateInfo
            /// </summary>
            public IntPtr certInfo;
            /// <summary>
            /// Указатель на структуру IssuerCertInfo
            /// </summary>
            public IntPtr serviceCertInfo;
            /// <summary>
            /// Указатель на структуру TSigners
            /// </summary>
            public IntPtr signInfo;

            /// <summary>
            /// The fields are not reset after freeing, and copies of this struct share the same
            /// pointers, so Dispose should run only once for all copies.
            /// </summary>
            public void Dispose()
            {
                if (IntPtr.Zero != this.statusInfo)
                    Marshal.FreeHGlobal(this.statusInfo);
                if (IntPtr.Zero != this.certInfo)
                    Marshal.FreeHGlobal(this.certInfo);
                if (IntPtr.Zero != this.serviceCertInfo)
                    Marshal.FreeHGlobal(this.serviceCertInfo);
                if (IntPtr.Zero != this.signInfo)
                    Marshal.FreeHGlobal(this.signInfo);
            }

            public RevokeResponseInfo(RevokeStatusInfo revStatusInfo, RevokedCertificateInfo revCertInfo, IssuerCertInfo serviseCertInfo) : this()
            {                
                // Each structure is copied with StructureToPtr into memory sized by Marshal.SizeOf
                // of its type. The false argument is passed because the freshly allocated block
                // holds no earlier structure whose references could be released.
                this.statusInfo = System.Runtime.InteropServices.Marshal.AllocHGlobal(Marshal.SizeOf(revStatusInfo));
                Marshal.StructureToPtr(revStatusInfo, this.statusInfo, false);
                this.certInfo = System.Runtime.InteropServices.Marshal.AllocHGlobal(Marshal.SizeOf(revCertInfo));
                Marshal.StructureToPtr(revCertInfo, this.certInfo, false);
                this.serviceCertInfo = System.Runtime.InteropServices.Marshal.AllocHGlobal(Marshal.SizeOf(serviseCertInfo));
                Marshal.StructureToPtr(serviseCertInfo, this.serviceCertInfo, false);                
            }
        }
    }
}
