/*
 * Converts a native distribution point into managed form by following its two optional pointers.
 * The point name is copied into a DistrPointName and wrapped in DistrPointNameClass. The CRL
 * issuer is copied into a CertRdnStruct and wrapped in CertRdn. A zero pointer leaves the matching
 * property null.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class DistrPointClass
        {
            public NATIVE.DistrPointNameClass PointName
            {
                get;
                private set;
            }

            public uint Reasons
            {
                get;
                private set;
            }

            public NATIVE.CertRdn CrlIssuer
            {
                get;
                private set;
            }

            public DistrPointClass(NATIVE.DistrPoint distrPoint)
            {
                if (IntPtr.Zero != distrPoint.pointName)
                {
                    var distrPointName = (NATIVE.DistrPointName)Marshal.PtrToStructure(distrPoint.pointName, typeof(NATIVE.DistrPointName));
                    this.PointName = new NATIVE.DistrPointNameClass(distrPointName);
                }

                // Reasons is copied as an unsigned value without interpretation, even when both
                // pointers are zero.
                this.Reasons = distrPoint.reasons;

                if (IntPtr.Zero != distrPoint.crlIssuer)
                {
                    var certRdn = (NATIVE.CertRdnStruct)Marshal.PtrToStructure(distrPoint.crlIssuer, typeof(NATIVE.CertRdnStruct));
                    this.CrlIssuer = new NATIVE.CertRdn(certRdn);
                }
            }
        }
    }
}
