/*
 * Lays out one certificate policy in unmanaged memory as an identifier string and a counted array
 * of pointers, each pointing to its own copy of a CpPolicyQualifierInfo. The constructor allocates
 * the array and one block per qualifier. Dispose walks the same qualifiersCount entries to free
 * each block, then frees the array, after first freeing the identifier. Because CertPolicies
 * copies instances of this struct into its own blocks, the same pointers can be reached from
 * several copies.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        /// <summary>
        /// Нативная структура, описывающая индентификатор политики
        /// </summary>
        public struct CpPolicyInformation : IDisposable
        {
            /// <summary>
            /// Holds the pointer from CORE_Static.GetPtrAnsi, or zero for a null or empty
            /// identifier; PolicyInformationClass reads it back with PtrToStringAnsi.
            /// </summary>
            public IntPtr policyIdentifier;

            public IntPtr policyQualifiers;

            public int qualifiersCount;

            /// <summary>
            /// Frees the identifier, each qualifier block that the array points to, and the pointer
            /// array.
            /// </summary>
            public void Dispose()
            {
                if (IntPtr.Zero != policyIdentifier)
                    Marshal.FreeHGlobal(policyIdentifier);
                if (IntPtr.Zero != policyQualifiers)
                {
                    // Dispose relies on qualifiersCount matching the allocated array: with two
                    // qualifiers, two pointers are read and freed before the array itself is
                    // freed.
                    var blocks = new IntPtr[qualifiersCount];
                    Marshal.Copy(policyQualifiers, blocks, 0, qualifiersCount);
                    foreach (var block in blocks)
                        Marshal.FreeHGlobal(block);
                    Marshal.FreeHGlobal(policyQualifiers);
                }
            }

            public CpPolicyInformation(String policyIdentifier, List<CpPolicyQualifierInfo> policyQualifiers) : this()
            {
                if (!String.IsNullOrEmpty(policyIdentifier))
                    this.policyIdentifier = CYSAVEX.RALMEDEX.ClientCore.Class.Common.CORE_Static.GetPtrAnsi(policyIdentifier + "\0");
                if (null != policyQualifiers)
                {
                    this.qualifiersCount = policyQualifiers.Count;
                    var qualifierPtrs = new IntPtr[this.qualifiersCount];
                    for(int i = 0; i < this.qualifiersCount; ++i)
                    {
                        // Each qualifier gets its own block. The false argument is passed because
                        // the new memory holds no earlier structure to release.
                        qualifierPtrs[i] = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(policyQualifiers[i]));
                        System.Runtime.InteropServices.Marshal.StructureToPtr(policyQualifiers[i], qualifierPtrs[i], false);
                    }
                    // The array uses pointer-sized slots, so two qualifiers need 16 bytes in a
                    // 64-bit process. An empty list allocates zero bytes and records count 0,
                    // which PolicyInformationClass treats as having no qualifiers.
                    this.policyQualifiers = System.Runtime.InteropServices.Marshal.AllocHGlobal(Marshal.SizeOf(this.policyQualifiers) * qualifierPtrs.Length);
                    System.Runtime.InteropServices.Marshal.Copy(qualifierPtrs, 0, this.policyQualifiers, qualifierPtrs.Length);
                }
            }
        }
    }
}
