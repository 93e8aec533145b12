/*
 * Reads a native CpPolicyQualifierInfo back into managed form. The qualifier identifier goes
 * through PtrToStringAnsi and the URI through CORE_Static.PtrToStringAuto. The optional user
 * notice is handled by copying the pointed-to CpUserNotice and wrapping it in UserNoticeClass.
 * These readers pair with GetPtrAnsi and GetPtr, which are used when a CpPolicyQualifierInfo is
 * built.
 */
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class PolicyQualifierInfoClass
        {
            public string PolicyQualifierId
            {
                get;
                private set;
            }

            public string CpSuri
            {
                get;
                private set;
            }

            public NATIVE.UserNoticeClass UserNotice
            {
                get;
                private set;
            }

            public PolicyQualifierInfoClass(NATIVE.CpPolicyQualifierInfo policyQualifierInfoStr)
            {
                if (IntPtr.Zero != policyQualifierInfoStr.policyQualifierId)
                    this.PolicyQualifierId = Marshal.PtrToStringAnsi(policyQualifierInfoStr.policyQualifierId);

                if (IntPtr.Zero != policyQualifierInfoStr.cPSuri)
                    this.CpSuri = CORE_Static.PtrToStringAuto(policyQualifierInfoStr.cPSuri);

                // Each pointer is checked separately, so any subset of the three parts may be
                // present; a zero userNotice leaves UserNotice null.
                if (IntPtr.Zero != policyQualifierInfoStr.userNotice)
                {
                    var cpUserNotice = (NATIVE.CpUserNotice)Marshal.PtrToStructure(policyQualifierInfoStr.userNotice, typeof(NATIVE.CpUserNotice));
                    this.UserNotice = new UserNoticeClass(cpUserNotice);
                }
            }
        }
    }
}
