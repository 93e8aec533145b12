/*
 * Turns the native full name of a distribution point into two managed lists, one of URL strings
 * and one of CertRdn names. Each list comes from a counted array of pointers that is first copied
 * into a managed IntPtr array, and then each entry is converted in order. URLs go through
 * CORE_Static.PtrToStringAuto, and names go through a CertRdnStruct copy. Native memory is only
 * read.
 */
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class DistrPointFullNameClass
        {
            public List<string> Urls
            {
                get;
            }

            public List<NATIVE.CertRdn> CrlNames
            {
                get;
            }
            
            public DistrPointFullNameClass(NATIVE.DistrPointFullName distrPointFullName)
            {
                // Urls stays null, not empty, when its array pointer or count is zero. With
                // urlsCount 3, three pointers are copied and three strings are added in the same
                // order.
                if (IntPtr.Zero != distrPointFullName.urls && 0 != distrPointFullName.urlsCount)
                {
                    var ptrs = new IntPtr[distrPointFullName.urlsCount];
                    Marshal.Copy(distrPointFullName.urls, ptrs, 0, (int)distrPointFullName.urlsCount);

                    this.Urls = new List<string>();

                    for (int i = 0; i < distrPointFullName.urlsCount; i++)
                    {
                        this.Urls.Add(CORE_Static.PtrToStringAuto(ptrs[i]));
                    }
                }
                // The same rule applies to CrlNames: a zero pointer or a zero nameCount leaves it
                // null.
                if (IntPtr.Zero != distrPointFullName.crlNames && 0 != distrPointFullName.nameCount)
                {
                    var ptrs = new IntPtr[distrPointFullName.nameCount];
                    Marshal.Copy(distrPointFullName.crlNames, ptrs, 0, (int)distrPointFullName.nameCount);

                    this.CrlNames = new List<NATIVE.CertRdn>();

                    for (int i = 0; i < distrPointFullName.nameCount; i++)
                    {
                        // Every entry in the array is dereferenced, so each must point to a valid
                        // structure.
                        NATIVE.CertRdnStruct certRdn = (NATIVE.CertRdnStruct)Marshal.PtrToStructure(ptrs[i], typeof(NATIVE.CertRdnStruct));
                        this.CrlNames.Add(new CertRdn(certRdn));
                    }
                }
            }
        }
    }
}
