/*
 * Reads a native CertPolicies value back into managed objects. The pointer array is copied out,
 * each pointer is dereferenced into a CpPolicyInformation copy, and each copy is wrapped in a
 * PolicyInformationClass in array order. The critical flag is copied directly, and no native
 * memory is freed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class CertPoliciesClass
        {
            public List<NATIVE.PolicyInformationClass> PolicyInformations
            {
                get;
            }

            public bool Critical
            {
                get;
                private set;
            }

            public CertPoliciesClass(NATIVE.CertPolicies certPoliciesStr)
            {
                // A zero pointer or a zero count leaves PolicyInformations null rather than empty.
                // For example, a CertPolicies built from an empty list has count 0, so callers
                // must check for null.
                if (IntPtr.Zero != certPoliciesStr.certificatePolicies && 0 != certPoliciesStr.policiesCount)
                {
                    var ptrs = new IntPtr[certPoliciesStr.policiesCount];
                    Marshal.Copy(certPoliciesStr.certificatePolicies, ptrs, 0, certPoliciesStr.policiesCount);

                    this.PolicyInformations = new List<NATIVE.PolicyInformationClass>();

                    foreach (var ptr in ptrs)
                    {
                        // The copy keeps the native pointers of the policy, which
                        // PolicyInformationClass then reads, so those pointers must still be valid
                        // at this point.
                        NATIVE.CpPolicyInformation policyInformation = (NATIVE.CpPolicyInformation)Marshal.PtrToStructure(ptr, typeof(NATIVE.CpPolicyInformation));

                        this.PolicyInformations.Add(new NATIVE.PolicyInformationClass(policyInformation));
                    }
                }

                this.Critical = certPoliciesStr.fCritical;
            }
        }
    }
}
