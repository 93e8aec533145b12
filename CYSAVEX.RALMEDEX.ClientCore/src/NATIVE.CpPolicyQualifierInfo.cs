/*
 * Holds one policy qualifier in unmanaged form: an identifier string, a URI string and an optional
 * pointer to a copied CpUserNotice. Each piece is allocated only when supplied, and Dispose frees
 * whichever pointers are non-zero. Freeing userNotice releases only its own block, because the
 * string and reference pointers inside it still equal those in the caller's CpUserNotice.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        /// <summary>
        /// Нативная структура, описывающая квалификацию политики
        /// </summary>
        public struct CpPolicyQualifierInfo : IDisposable
        {
            public IntPtr policyQualifierId;

            public IntPtr cPSuri;

            public IntPtr userNotice;

            public void Dispose()
            {
                if (IntPtr.Zero != policyQualifierId)
                    Marshal.FreeHGlobal(policyQualifierId);
                if (IntPtr.Zero != cPSuri)
                    Marshal.FreeHGlobal(cPSuri);
                if (IntPtr.Zero != userNotice)
                    Marshal.FreeHGlobal(userNotice);
            }

            public CpPolicyQualifierInfo(String policyQualifierId, String cPSuri, CpUserNotice? userNotice) : this()
            {
                if (!String.IsNullOrEmpty(policyQualifierId))
                    this.policyQualifierId = CYSAVEX.RALMEDEX.ClientCore.Class.Common.CORE_Static.GetPtrAnsi(policyQualifierId + "\0");
                if (!String.IsNullOrEmpty(cPSuri))
                    this.cPSuri = CYSAVEX.RALMEDEX.ClientCore.Class.Common.CORE_Static.GetPtr(cPSuri + "\0");
                if (null != userNotice)
                {
                    // A null notice leaves userNotice zero. Otherwise the struct value is copied
                    // into a fresh block, passing false because the block has no earlier content.
                    this.userNotice = Marshal.AllocHGlobal(Marshal.SizeOf(userNotice.Value));
                    Marshal.StructureToPtr(userNotice.Value, this.userNotice, false);
                }
            }
        }
    }
}
