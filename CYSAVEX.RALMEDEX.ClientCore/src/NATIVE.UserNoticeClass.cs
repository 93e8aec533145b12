/*
 * Reads a native CpUserNotice back into managed form. The explicit text goes through
 * CORE_Static.PtrToStringAuto. The notice reference is handled by copying the pointed-to
 * CpNoticeRef and wrapping it in NoticeRefClass.
 */
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class UserNoticeClass
        {
            public NATIVE.NoticeRefClass NoticeRef
            {
                get;
                private set;
            }

            public string ExplicitText
            {
                get;
                private set;
            }

            public UserNoticeClass(NATIVE.CpUserNotice userNoticeStr)
            {
                if (IntPtr.Zero != userNoticeStr.explicitText)
                    this.ExplicitText = CORE_Static.PtrToStringAuto(userNoticeStr.explicitText);

                // Either part may be missing, and a zero pointer leaves its property null. The
                // copied reference keeps the native pointers that NoticeRefClass then reads.
                if (IntPtr.Zero != userNoticeStr.noticeRef)
                {
                    var cpNoticeRef = (NATIVE.CpNoticeRef)Marshal.PtrToStructure(userNoticeStr.noticeRef, typeof(NATIVE.CpNoticeRef));
                    this.NoticeRef = new NoticeRefClass(cpNoticeRef);
                }
            }
        }
    }
}
