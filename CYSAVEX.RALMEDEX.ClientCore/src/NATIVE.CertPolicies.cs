/*
 * Packs a list of policy information structures into native memory as a counted array of pointers.
 * Each pointer leads to its own unmanaged copy of one CpPolicyInformation, and Dispose frees those
 * blocks again. The constructor fills certificatePolicies and policiesCount, and Dispose reads the
 * same count back to find the blocks, so the two fields must stay consistent between the calls.
 * Pointers held inside each copied policy still equal those in the caller's values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        /// <summary>
        /// Нативная структура CertPolicies
        /// </summary>
        public struct CertPolicies : IDisposable
        {
            /// <summary>
            /// Points to an unmanaged array of policiesCount pointers, one per policy block; it
            /// stays zero when the constructor received a null list.
            /// </summary>
            public IntPtr certificatePolicies;

            /// <summary>
            /// Количество элементов структур PolicyInformation
            /// </summary>
            public int policiesCount;

            /// <summary>
            /// Признак критичности расширения
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool fCritical;

            /// <summary>
            /// Frees the per-policy blocks and the outer pointer array. The contents of the
            /// policies are not freed here.
            /// </summary>
            public void Dispose()
            {
                if (IntPtr.Zero != certificatePolicies)
                {
                    // Dispose reads back exactly policiesCount entries. The fields are not reset
                    // afterward, and every copy of this struct carries the same pointers, so
                    // Dispose must run only once across all copies.
                    var blocks = new IntPtr[policiesCount];
                    Marshal.Copy(certificatePolicies, blocks, 0, policiesCount);
                    foreach (var block in blocks)
                        Marshal.FreeHGlobal(block);
                    Marshal.FreeHGlobal(certificatePolicies);
                }
            }

            public CertPolicies(List<CpPolicyInformation> certificatePolicies, bool fCritical) : this()
            {
                this.fCritical = fCritical;
                if (null != certificatePolicies)
                {
                    this.policiesCount = certificatePolicies.Count;
                    var policyPtrs = new IntPtr[this.policiesCount];
                    for (int i = 0; i < this.policiesCount; ++i)
                    {
                        // Each policy gets its own block sized by Marshal.SizeOf. The false
                        // argument is passed because the freshly allocated memory holds no earlier
                        // structure to clean up.
                        policyPtrs[i] = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(certificatePolicies[i]));
                        System.Runtime.InteropServices.Marshal.StructureToPtr(certificatePolicies[i], policyPtrs[i], false);
                    }
                    // The outer array holds pointer-sized entries: three policies take 24 bytes in
                    // a 64-bit process and 12 bytes in a 32-bit one. An empty list still calls
                    // AllocHGlobal with zero bytes and records a count of 0.
                    this.certificatePolicies = System.Runtime.InteropServices.Marshal.AllocHGlobal(Marshal.SizeOf(this.certificatePolicies)*policyPtrs.Length);
                    System.Runtime.InteropServices.Marshal.Copy(policyPtrs, 0, this.certificatePolicies, policyPtrs.Length);
                }
            }
        }
    }
}
