/*
 * Copies a native subject key identifier into a managed byte array together with its critical
 * flag. Native memory is only read and never freed.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class SubjectKeyIdentifierClass
        {
            public byte[] KeyIdentifier
            {
                get;
            }

            public bool Critical
            {
                get;
                private set;
            }

            public SubjectKeyIdentifierClass(NATIVE.SubjectKeyIdentifier subjectKeyIdentifier)
            {
                // A zero pointer or a zero size leaves KeyIdentifier null rather than empty.
                // Otherwise keyIdSize bytes are copied, so a 20-byte identifier gives a 20-element
                // array.
                if (IntPtr.Zero != subjectKeyIdentifier.keyIdentifier && 0 != subjectKeyIdentifier.keyIdSize)
                {
                    this.KeyIdentifier = new byte[(int)subjectKeyIdentifier.keyIdSize];
                    Marshal.Copy(subjectKeyIdentifier.keyIdentifier, this.KeyIdentifier, 0, (int)subjectKeyIdentifier.keyIdSize);
                }

                this.Critical = subjectKeyIdentifier.fCritical;
            }
        }
    }
}
