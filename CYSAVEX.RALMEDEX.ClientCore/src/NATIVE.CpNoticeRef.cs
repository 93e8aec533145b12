/*
 * Marshals a notice reference, made of an organization string and a list of integer notice
 * numbers, into unmanaged memory. Dispose releases both with FreeHGlobal. The organization pointer
 * comes from CORE_Static.GetPtr, and the numbers go into a block that this constructor allocates.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        /// <summary>
        /// Нативная структура, описывающая ссылку на нотификацию
        /// </summary>
        public struct CpNoticeRef : IDisposable
        {
            public IntPtr organization;

            public IntPtr noticeNumbers;

            public UInt32 numbersCount;

            public void Dispose()
            {
                if (IntPtr.Zero != organization)
                    Marshal.FreeHGlobal(organization);
                if (IntPtr.Zero != noticeNumbers)
                    Marshal.FreeHGlobal(noticeNumbers);
            }

            public CpNoticeRef(String organization, List<int> noticeNumbers) : this()
            {
                // A terminating NUL is appended before conversion; a null or empty organization
                // leaves the pointer zero, which Dispose skips.
                if (!String.IsNullOrEmpty(organization))
                    this.organization = CYSAVEX.RALMEDEX.ClientCore.Class.Common.CORE_Static.GetPtr(organization + "\0");
                if (null != noticeNumbers)
                {
                    this.numbersCount = (uint)noticeNumbers.Count;
                    // The numbers are first copied into an int array because Marshal.Copy takes an
                    // array, not a List; for example, [1, 2] gives a numbersCount of 2.
                    var numbers = new int[numbersCount];
                    for (int i = 0; i < this.numbersCount; ++i)
                        numbers[i] = noticeNumbers[i];
                    // The block is sized as Marshal.SizeOf(IntPtr) times the count, for example 16
                    // bytes for two numbers in a 64-bit process. The ints are written from its
                    // start, 4 bytes each.
                    this.noticeNumbers = Marshal.AllocHGlobal(Marshal.SizeOf(this.noticeNumbers) * numbers.Length);
                    Marshal.Copy(numbers, 0, this.noticeNumbers, numbers.Length);

                }
            }
        }
    }
}
