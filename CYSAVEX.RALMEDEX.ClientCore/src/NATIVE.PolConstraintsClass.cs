/*
 * Copies a native policy constraints structure whose two counters are reached through optional
 * pointers rather than held inline. Each non-zero pointer is dereferenced as a 32-bit integer. A
 * zero pointer leaves the property at 0, so an absent constraint and an explicit 0 read the same.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class PolConstraintsClass
        {
            public int RequireExplicitPolicy
            {
                get;
                private set;
            }

            /// <summary>
            /// Значение n больше нуля указывает, что сертификат в последовательности не может быть последним
            /// </summary>
            public int InhibitPolicyMapping
            {
                get;
                private set;
            }

            /// <summary>
            /// флаг критичности расширения
            /// </summary>
            public bool Critical
            {
                get;
                private set;
            }

            public PolConstraintsClass(NATIVE.PolConstraints polConstraints)
            {
                // PtrToStructure with typeof(Int32) returns a boxed int, which the cast unboxes;
                // for example, a pointer to the value 2 sets RequireExplicitPolicy to 2.
                if (IntPtr.Zero != polConstraints.requireExplicitPolicy)
                    this.RequireExplicitPolicy = (int)Marshal.PtrToStructure(polConstraints.requireExplicitPolicy, typeof(Int32));

                if (IntPtr.Zero != polConstraints.inhibitPolicyMapping)
                    this.InhibitPolicyMapping = (int)Marshal.PtrToStructure(polConstraints.inhibitPolicyMapping, typeof(Int32));

                this.Critical = polConstraints.fCritical;
            }
        }
    }
}
