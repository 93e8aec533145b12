/*
 * Stores a user notice for native code as a pointer to a copied CpNoticeRef and a pointer to
 * explicit text, each left zero when not given. Dispose frees both blocks. The organization and
 * numbers pointers inside the copied reference are not freed here and remain reachable through the
 * caller's CpNoticeRef value.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        /// <summary>
        /// Нативная структура, описывающая нотификацию пользователя
        /// </summary>
        public struct CpUserNotice : IDisposable
        {
            public IntPtr noticeRef;

            public IntPtr explicitText;

            public CpUserNotice(CpNoticeRef? noticeRef, String explicitText) : this()
            {
                if (null != noticeRef)
                {
                    // The nullable value is copied into its own block, which UserNoticeClass later
                    // reads back with PtrToStructure.
                    this.noticeRef = Marshal.AllocHGlobal(Marshal.SizeOf(noticeRef.Value));
                    Marshal.StructureToPtr(noticeRef.Value, this.noticeRef, false);
                }
                // A terminating NUL is appended before CORE_Static.GetPtr; null or empty text
                // leaves the pointer zero.
                if (!String.IsNullOrEmpty(explicitText))
                    this.explicitText = CYSAVEX.RALMEDEX.ClientCore.Class.Common.CORE_Static.GetPtr(explicitText + "\0");
            }

            public void Dispose()
            {
                if (IntPtr.Zero != noticeRef)
                    Marshal.FreeHGlobal(noticeRef);
                if (IntPtr.Zero != explicitText)
                    Marshal.FreeHGlobal(explicitText);
            }
        }
    }
}
