/*
 * Copies a native distinguished-name record into managed strings and formats it for display. Each
 * name attribute arrives as a separate string pointer, and a zero pointer leaves the matching
 * property null. A counted array of pointers carries extra entries, which become
 * `CertRdnOtherData` items. `GetCardData` builds a multi-line, tab-indented listing of every
 * non-empty attribute, with Russian labels. The small `Get...Str` and `GetName` helpers each
 * return one attribute followed by a separator, or an empty string, so that they can be
 * concatenated into a one-line summary. `CertificateExtendedInfo`, `CrlInfo` and `OcspInfo` all
 * build instances from pointers they marshal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public partial class CertRdn
        {
            /// <summary>
            /// The structure is received by value, but its members are pointers into native memory.
            /// Every string is copied out here, so the instance no longer depends on that memory
            /// after construction.
            /// </summary>
            public CertRdn(CertRdnStruct certRdnStruct)
            {
                // `OtherData` stays null, not an empty list, whenever there are no extra entries.
                // Consumers such as `GetCardData` test for null rather than for `Count`.
                OtherData = null;
                // The same pattern repeats for each attribute. A zero pointer skips the conversion
                // and leaves the property at its default of null, which the formatting methods
                // treat like an empty string.
                if (certRdnStruct.commonName != IntPtr.Zero)
                {
                    CommonName = CORE_Static.PtrToStringAuto(certRdnStruct.commonName);
                }
                if (certRdnStruct.country != IntPtr.Zero)
                {
                    Country = CORE_Static.PtrToStringAuto(certRdnStruct.country);
                }
                if (certRdnStruct.deviceSerialNumber != IntPtr.Zero)
                {
                    DeviceSerialNumber = CORE_Static.PtrToStringAuto(certRdnStruct.deviceSerialNumber);
                }
                if (certRdnStruct.domainComponent != IntPtr.Zero)
                {
                    DomainComponent = CORE_Static.PtrToStringAuto(certRdnStruct.domainComponent);
                }
                if (certRdnStruct.email != IntPtr.Zero)
                {
                    Email = CORE_Static.PtrToStringAuto(certRdnStruct.email);
                }
                if (certRdnStruct.givenName != IntPtr.Zero)
                {
                    GivenName = CORE_Static.PtrToStringAuto(certRdnStruct.givenName);
                }
                if (certRdnStruct.initials != IntPtr.Zero)
                {
                    Initials = CORE_Static.PtrToStringAuto(certRdnStruct.initials);
                }
                if (certRdnStruct.INN != IntPtr.Zero)
                {
                    Inn = CORE_Static.PtrToStringAuto(certRdnStruct.INN);
                }
                if (certRdnStruct.locality != IntPtr.Zero)
                {
                    Locality = CORE_Static.PtrToStringAuto(certRdnStruct.locality);
                }
                if (certRdnStruct.OGRN != IntPtr.Zero)
                {
                    Ogrn = CORE_Static.PtrToStringAuto(certRdnStruct.OGRN);
                }
                if (certRdnStruct.organization != IntPtr.Zero)
                {
                    Organization = CORE_Static.PtrToStringAuto(certRdnStruct.organization);
                }
                if (certRdnStruct.orgUnit != IntPtr.Zero)
                {
                    OrgUnit = CORE_Static.PtrToStringAuto(certRdnStruct.orgUnit);
                }
                if (certRdnStruct.SNILS != IntPtr.Zero)
                {
                    Snils = CORE_Static.PtrToStringAuto(certRdnStruct.SNILS);
                }
                if (certRdnStruct.state != IntPtr.Zero)
                {
                    State = CORE_Static.PtrToStringAuto(certRdnStruct.state);
                }
                if (certRdnStruct.streetAddress != IntPtr.Zero)
                {
                    StreetAddress = CORE_Static.PtrToStringAuto(certRdnStruct.streetAddress);
                }
                if (certRdnStruct.surname != IntPtr.Zero)
                {
                    Surname = CORE_Static.PtrToStringAuto(certRdnStruct.surname);
                }
                if (certRdnStruct.title != IntPtr.Zero)
                {
                    Title = CORE_Static.PtrToStringAuto(certRdnStruct.title);
                }
                if (certRdnStruct.unstructuredAddress != IntPtr.Zero)
                {
                    UnstructuredAddress = CORE_Static.PtrToStringAuto(certRdnStruct.unstructuredAddress);
                }
                if (certRdnStruct.unstructuredName != IntPtr.Zero)
                {
                    UnstructuredName = CORE_Static.PtrToStringAuto(certRdnStruct.unstructuredName);
                }
                // Both the count and the pointer must be non-zero before anything is read. Either
                // one alone being zero means there are no entries.
                if (certRdnStruct.otherDataCount != 0 && certRdnStruct.otherData != IntPtr.Zero)
                {
                    OtherData = new List<CertRdnOtherData>();
                    // `otherData` points to an array of pointers, not of structures. For a count
                    // of 3, three pointer-sized values are copied into `ptrs`, and each one is
                    // then dereferenced separately.
                    var ptrs = new IntPtr[certRdnStruct.otherDataCount];
                    Marshal.Copy(certRdnStruct.otherData, ptrs, 0, certRdnStruct.otherDataCount);
                    foreach (var ptr in ptrs)
                    {
                        // Each entry is marshalled from its own pointer and wrapped in order. List
                        // positions therefore match the native array.
                        var otherDataStruct = (CertRdnOtherDataStruct)Marshal.PtrToStructure(ptr, typeof(CertRdnOtherDataStruct));
                        OtherData.Add(new CertRdnOtherData(otherDataStruct));
                    }
                }
            }

            /// <summary>
            /// All properties have public setters. Values changed after construction show up in
            /// `GetCardData` and the helper methods, because those read the properties at call
            /// time.
            /// </summary>
            public string CommonName { get; set; }
            public string Country { get; set; }
            public string DeviceSerialNumber { get; set; }
            public string DomainComponent { get; set; }
            public string Email { get; set; }
            public string GivenName { get; set; }
            public string Initials { get; set; }
            public string Inn { get; set; }
            public string Locality { get; set; }
            public string Ogrn { get; set; }
            public string Organization { get; set; }
            public string OrgUnit { get; set; }
            public string Snils { get; set; }
            public string State { get; set; }
            public string StreetAddress { get; set; }
            public string Surname { get; set; }
            public string Title { get; set; }
            public string UnstructuredAddress { get; set; }
            public string UnstructuredName { get; set; }
            /// <summary>
            /// `OtherData` is null when the native record had no extra entries, and a populated
            /// list otherwise.
            /// </summary>
            public List<CertRdnOtherData> OtherData { get; set; }

            /// <summary>
            /// Builds the listing in a fixed order rather than alphabetically: common name,
            /// surname, every `OtherData` entry, given name, initials, then the remaining
            /// attributes. Each present value becomes one line of the form tab, label, colon,
            /// value, newline. For example, `CommonName` "A" plus `Surname` "B" gives two lines. If
            /// every property is null or empty, the result is an empty string.
            /// </summary>
            public string GetCardData()
            {
                var stb = new StringBuilder();

                if (!string.IsNullOrEmpty(CommonName))
                {
                    stb.Append(string.Format("\tНаименование организации владельца открытого ключа: {0}\n",
                        CommonName));
                }
                if (!String.IsNullOrEmpty(Surname))
                {
                    stb.Append(String.Format("\tФамилия: {0}\n", Surname));
                }
                // `OtherData` entries are printed unconditionally, one line each, all under the
                // same label and in list order. An entry whose `Data` is null or empty still
                // produces a line with nothing after the colon.
                if (OtherData != null)
                    OtherData.ForEach(p => stb.Append(String.Format("\tИмя и отчество: {0}\n", p.Data)));
                if (!String.IsNullOrEmpty(GivenName))
                {
                    stb.Append(String.Format("\tИмя: {0}\n", GivenName));
                }
                if (!String.IsNullOrEmpty(Initials))
                {
                    stb.Append(String.Format("\tИнициалы: {0}\n", Initials));
                }
                if (!String.IsNullOrEmpty(Country))
                {
                    stb.Append(String.Format("\tСтрана: {0}\n", Country));
                }
                if (!String.IsNullOrEmpty(DeviceSerialNumber))
                {
                    stb.Append(String.Format("\tСерийный номер: {0}\n", DeviceSerialNumber));
                }
                if (!String.IsNullOrEmpty(DomainComponent))
                {
                    stb.Append(string.Format("\tКомпонента доменного имени: {0}\n", DomainComponent));
                }
                if (!String.IsNullOrEmpty(Email))
                {
                    stb.Append(string.Format("\tЭлектронная почта: {0}\n", Email));
                }
                if (!String.IsNullOrEmpty(Inn))
                {
                    stb.Append(string.Format("\tИНН: {0}\n", Inn));
                }
                if (!String.IsNullOrEmpty(Locality))
                {
                    stb.Append(string.Format("\tНаселенный пункт: {0}\n", Locality));
                }
                if (!String.IsNullOrEmpty(Ogrn))
                {
                    stb.Append(string.Format("\tОГРН: {0}\n", Ogrn));
                }
                if (!String.IsNullOrEmpty(Organization))
                {
                    stb.Append(string.Format("\tОрганизация: {0}\n", Organization));
                }
                if (!String.IsNullOrEmpty(OrgUnit))
                {
                    stb.Append(string.Format("\tПодразделение организации: {0}\n", OrgUnit));
                }
                if (!String.IsNullOrEmpty(Snils))
                {
                    stb.Append(string.Format("\tСНИЛС: {0}\n", Snils));
                }
                if (!String.IsNullOrEmpty(State))
                {
                    stb.Append(string.Format("\tШтат или провинция: {0}\n", State));
                }
                if (!String.IsNullOrEmpty(StreetAddress))
                {
                    stb.Append(string.Format("\tАдрес: {0}\n", StreetAddress));
                }
                if (!String.IsNullOrEmpty(Title))
                {
                    stb.Append(string.Format("\tДолжность: {0}\n", Title));
                }
                if (!String.IsNullOrEmpty(UnstructuredAddress))
                {
                    stb.Append(string.Format("\tНеструктурированный адрес: {0}\n", UnstructuredAddress));
                }
                if (!String.IsNullOrEmpty(UnstructuredName))
                {
                    stb.Append(string.Format("\tНеструктурированное имя: {0}\n", UnstructuredName));
                }
                // The text always ends with a newline when any line was added. Callers can append
                // it straight into a larger block.
                return stb.ToString();
            }

            /// <summary>
            /// The helpers below share one shape: a present value is returned with a trailing
            /// separator, and a missing one yields `string.Empty`. Joining them never produces
            /// doubled commas. For example, `Organization` "A" and `Locality` "B" concatenate to
            /// "A, B, ".
            /// </summary>
            public string GetCommonNameStr()
            {
                if (!string.IsNullOrEmpty(CommonName))
                {
                    return string.Format("{0}, ",   CommonName);
                }
                return string.Empty;
            }
            public string GetMailStr()
            {
                if (!string.IsNullOrEmpty(Email))
                {
                    return string.Format("{0}, ", Email);
                }
                return string.Empty;
            }
            public string GetOrganizationStr()
            {
                if (!string.IsNullOrEmpty(Organization))
                {
                    return string.Format("{0}, ", Organization);
                }
                return string.Empty;
            }

            public string GetOrgUnitStr()
            {
                if (!string.IsNullOrEmpty(OrgUnit))
                {
                    return string.Format("{0}, ", OrgUnit);
                }
                return string.Empty;
            }

            public string GetTitleStr()
            {
                if (!string.IsNullOrEmpty(Title))
                {
                    return string.Format("{0}, ", Title);
                }
                return string.Empty;
            }

            public string GetLocalityStr()
            {
                if (!string.IsNullOrEmpty(Locality))
                {
                    return string.Format("{0}, ", Locality);
                }
                return string.Empty;
            }

            public string GetStateStr()
            {
                if (!string.IsNullOrEmpty(State))
                {
                    return string.Format("{0}, ", State);
                }
                return string.Empty;
            }

            /// <summary>
            /// Unlike the comma helpers above, `Country` gets only a trailing space. Placed last,
            /// it closes a summary such as "A, B, C " without a dangling comma.
            /// </summary>
            public string GetCountryStr()
            {
                if (!string.IsNullOrEmpty(Country))
                {
                    return string.Format("{0} ", Country);
                }
                return string.Empty;
            }

            /// <summary>
            /// `GetName` and `GetSecondName` append a single space, not a comma, so given name and
            /// surname can be joined into one personal name. For example, "Ivan " plus "Petrov "
            /// gives "Ivan Petrov ".
            /// </summary>
            public string GetName()
            {
                if (!string.IsNullOrEmpty(GivenName))
                {
                    return string.Format("{0} ",GivenName);
                }
                return string.Empty;
            }

            public string GetSecondName()
            {
                if (!string.IsNullOrEmpty(Surname))
                {
                    return string.Format("{0} ", Surname);
                }
                return string.Empty;
            }
        }
    }

}
