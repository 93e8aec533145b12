/*
 * Reads one native CpPolicyInformation back into managed form: the policy identifier as an ANSI
 * string and the qualifiers as a list of PolicyQualifierInfoClass. The qualifier pointer array is
 * copied out first. Each entry is then copied into a CpPolicyQualifierInfo and wrapped, keeping
 * array order. CertPoliciesClass creates one of these for each policy.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class PolicyInformationClass
        {
            public string PolicyIdentifier
            {
                get;
                private set;
            }

            public List<NATIVE.PolicyQualifierInfoClass> PolicyQualifiers
            {
                get;
            }

            public PolicyInformationClass(NATIVE.CpPolicyInformation policyInformationStr)
            {
                if (IntPtr.Zero != policyInformationStr.policyIdentifier)
                    this.PolicyIdentifier = Marshal.PtrToStringAnsi(policyInformationStr.policyIdentifier);

                // PolicyQualifiers stays null when the pointer or the count is zero, so a policy
                // built from an empty qualifier list shows null here rather than an empty list.
                if (IntPtr.Zero != policyInformationStr.policyQualifiers && 0 != policyInformationStr.qualifiersCount)
                {
                    var ptrs = new IntPtr[policyInformationStr.qualifiersCount];
                    Marshal.Copy(policyInformationStr.policyQualifiers, ptrs, 0, policyInformationStr.qualifiersCount);

                    this.PolicyQualifiers = new List<PolicyQualifierInfoClass>();

                    foreach (var ptr in ptrs)
                    {
                        NATIVE.CpPolicyQualifierInfo policyQualifierInfo = (NATIVE.CpPolicyQualifierInfo)Marshal.PtrToStructure(ptr, typeof(NATIVE.CpPolicyQualifierInfo));

                        this.PolicyQualifiers.Add(new PolicyQualifierInfoClass(policyQualifierInfo));
                    }
                }

            }
        }
    }
}
