/*
 * Converts a native policy mappings structure into a list of MappingComponentClass plus the
 * critical flag. The counted pointer array is copied into a managed IntPtr array. Each pointer is
 * then copied into a MappingComponent and wrapped, in order. Native memory is only read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class PolicyMappingsClass
        {
            public List<NATIVE.MappingComponentClass> MappingComponents
            {
                get;
            }

            /// <summary>
            /// флаг критичности расширения
            /// </summary>
            public bool Critical
            {
                get;
                private set;
            }

            public PolicyMappingsClass(NATIVE.PolicyMappings policyMappingsStr)
            {
                // MappingComponents stays null when the pointer or the count is zero. With count
                // 2, two pointers are read and two components are added in array order.
                if (IntPtr.Zero != policyMappingsStr.mappingComponents && 0 != policyMappingsStr.count)
                {
                    var ptrs = new IntPtr[policyMappingsStr.count];
                    Marshal.Copy(policyMappingsStr.mappingComponents, ptrs, 0, (int)policyMappingsStr.count);

                    this.MappingComponents = new List<MappingComponentClass>();

                    foreach (var ptr in ptrs)
                    {
                        NATIVE.MappingComponent mappingComponent = (NATIVE.MappingComponent)Marshal.PtrToStructure(ptr, typeof(NATIVE.MappingComponent));

                        this.MappingComponents.Add(new MappingComponentClass(mappingComponent));
                    }
                }

                // The critical flag is copied even when there are no components.
                this.Critical = policyMappingsStr.fCritical;
            }
        }
    }
}
