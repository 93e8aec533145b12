/*
 * Reads a native CpNoticeRef back into managed form. The organization string goes through
 * CORE_Static.PtrToStringAuto, and the notice numbers go into a list of uint.
 */
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class NoticeRefClass
        {
            public string Organization
            {
                get;
                private set;
            }

            public List<uint> NoticeNumbers
            {
                get;
            }

            public NoticeRefClass(NATIVE.CpNoticeRef noticeRefStr)
            {
                if (IntPtr.Zero != noticeRefStr.organization)
                    this.Organization = CORE_Static.PtrToStringAuto(noticeRefStr.organization);

                // NoticeNumbers stays null when the pointer or the count is zero. Otherwise
                // numbersCount pointer-sized values are copied out, and each is converted through
                // ToInt32 and then to uint, in array order.
                if (IntPtr.Zero != noticeRefStr.noticeNumbers && 0 != noticeRefStr.numbersCount)
                {
                    var ptrs = new IntPtr[noticeRefStr.numbersCount];
                    Marshal.Copy(noticeRefStr.noticeNumbers, ptrs, 0, (int)noticeRefStr.numbersCount);

                    this.NoticeNumbers = new List<uint>();

                    foreach (var ptr in ptrs)
                    {
                        NoticeNumbers.Add((uint)ptr.ToInt32());
                    }
                }
            }
        }
    }
}
