/*
 * Keeps a certificate extension that is not decoded further: its identifier as an ANSI string, its
 * raw bytes in a new managed array, and its critical flag. Native memory is only read.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class NotInterpretedCertExtClass
        {
            public string ExtOdjectId
            {
                get;
                private set;
            }

            public byte[] ExtData
            {
                get;
            }

            public bool Crirical
            {
                get;
                private set;
            }

            public NotInterpretedCertExtClass(NATIVE.NotInterpretedCertExt notIntCertExt)
            {
                if (IntPtr.Zero != notIntCertExt.extOdjectId)
                    this.ExtOdjectId = Marshal.PtrToStringAnsi(notIntCertExt.extOdjectId);

                // ExtData stays null when the pointer or the size is zero. Otherwise exactly
                // dataSize bytes are copied, so 5 bytes give a 5-element array.
                if (IntPtr.Zero != notIntCertExt.data && 0 != notIntCertExt.dataSize)
                {
                    this.ExtData = new byte[(int)notIntCertExt.dataSize];
                    Marshal.Copy(notIntCertExt.data, this.ExtData, 0, (int)notIntCertExt.dataSize);
                }

                this.Crirical = notIntCertExt.isCritical;
            }
        }
    }
}
