/*
 * Lays out X.509 extension parameters in unmanaged memory for native calls, and turns native
 * certificate and OCSP request data into managed objects. The extension structs copy managed
 * values into unmanaged blocks in their constructors and store only pointers and counts; the
 * matching Dispose frees those blocks with FreeHGlobal. Because they are value types, every copy
 * shares the same pointers, so exactly one copy should be disposed, and only once. X509CertEx asks
 * NATIVE.GetCertificateExtendedInfo for a native info block, copies it into managed fields, frees
 * it, and reports failures through ENGINE.SetLastError instead of throwing. The OCSP classes only
 * copy from native structs and never free them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;

namespace CYSAVEX.RALMEDEX.ClientCore.Class 
{
    public partial class NATIVE
    {
        #region X509 Certificate parameters

        public partial struct SubjectAlternativeName:IDisposable
        {
            /// <summary>
            /// Each non-empty list becomes an unmanaged array of string pointers plus its count; a
            /// null or empty list leaves both the pointer at IntPtr.Zero and the count at 0, and
            /// Dispose then skips that list.
            /// </summary>
            public SubjectAlternativeName(List<string> emails, List<string> iPAddresses, List<string> dNsNames,
                List<string> urIs, CertRdnStruct? directoryName, bool fCritical)
            {
                // Zeroing the whole struct first makes every pointer start as IntPtr.Zero, which
                // is what Dispose tests before freeing.
                this = new SubjectAlternativeName();
                if (emails != null && emails.Count > 0)
                {
                    this.emailsCount = (uint)emails.Count;
                    IntPtr[] emailPtrs = new IntPtr[this.emailsCount];
                    for (int i = 0; i < this.emailsCount; i++)
                    {
                        // Dispose later frees each of these pointers with FreeHGlobal, so the
                        // struct owns whatever GetPtr returns.
                        emailPtrs[i] = emails[i].GetPtr();
                    }
                    // Marshal.SizeOf of an IntPtr field is the pointer size, so three emails need
                    // 3 * 8 = 24 bytes in a 64-bit process.
                    this.emails = Marshal.AllocHGlobal(Marshal.SizeOf(this.emails) * emailPtrs.Length);
                    Marshal.Copy(emailPtrs, 0, this.emails, emailPtrs.Length);
                }
                if (iPAddresses != null && iPAddresses.Count > 0)
                {
                    this.iPAddressesCount = (uint)iPAddresses.Count;
                    IntPtr[] ipAddressPtrs = new IntPtr[this.iPAddressesCount];
                    for (int i = 0; i < this.iPAddressesCount; i++)
                    {
                        ipAddressPtrs[i] = iPAddresses[i].GetPtr();
                    }
                    this.iPAddresses = Marshal.AllocHGlobal(Marshal.SizeOf(this.iPAddresses) * ipAddressPtrs.Length);
                    Marshal.Copy(ipAddressPtrs, 0, this.iPAddresses, ipAddressPtrs.Length);
                }

                if (dNsNames != null && dNsNames.Count > 0)
                {
                    this.dNSNamesCount = (uint)dNsNames.Count;
                    IntPtr[] dnsNamePtrs = new IntPtr[this.dNSNamesCount];
                    for (int i = 0; i < this.dNSNamesCount; i++)
                    {
                        dnsNamePtrs[i] = dNsNames[i].GetPtr();
                    }
                    this.dNSNames = Marshal.AllocHGlobal(Marshal.SizeOf(this.dNSNames) * dnsNamePtrs.Length);
                    Marshal.Copy(dnsNamePtrs, 0, this.dNSNames, dnsNamePtrs.Length);
                }
                if (urIs != null && urIs.Count > 0)
                {
                    this.URIsCount = (uint)urIs.Count;
                    IntPtr[] uriPtrs = new IntPtr[this.URIsCount];
                    for (int i = 0; i < this.URIsCount; i++)
                    {
                        uriPtrs[i] = urIs[i].GetPtr();
                    }

                    this.URIs = Marshal.AllocHGlobal(Marshal.SizeOf(this.URIs) * uriPtrs.Length);
                    Marshal.Copy(uriPtrs, 0, this.URIs, uriPtrs.Length);
                }
                // The directory name is copied by value into its own block; Dispose frees only
                // that block.
                if (directoryName != null)
                {
                    this.directoryName = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CertRdnStruct)));
                    Marshal.StructureToPtr(directoryName, this.directoryName, false);
                }
                this.fCritical = fCritical;
            }

            /// <summary>
            /// The element pointers are read back from unmanaged memory using the stored counts.
            /// The counts must still match the arrays built in the constructor, or the wrong number
            /// of pointers is copied. Fields are not reset afterwards, so a second call would free
            /// the same blocks again.
            /// </summary>
            public void Dispose()
            {
                if (IntPtr.Zero != this.emails)
                {
                    var emailPtrs = new IntPtr[emailsCount];
                    Marshal.Copy(this.emails, emailPtrs, 0, (int)emailsCount);
                    for (int i = 0; i < emailsCount; i++)
                    {
                        if (IntPtr.Zero != emailPtrs[i])
                        {
                            Marshal.FreeHGlobal(emailPtrs[i]);
                        }
                    }

                    Marshal.FreeHGlobal(this.emails);
                }
                if (IntPtr.Zero != this.iPAddresses)
                {
                    var ipAddressPtrs = new IntPtr[iPAddressesCount];
                    Marshal.Copy(this.iPAddresses, ipAddressPtrs, 0, (int)iPAddressesCount);
                    for (int i = 0; i < iPAddressesCount; i++)
                    {
                        if (IntPtr.Zero != ipAddressPtrs[i])
                        {
                            Marshal.FreeHGlobal(ipAddressPtrs[i]);
                        }
                    }
                    Marshal.FreeHGlobal(this.iPAddresses);
                }
                if (IntPtr.Zero != this.dNSNames)
                {
                    var dnsNamePtrs = new IntPtr[dNSNamesCount];
                    Marshal.Copy(this.dNSNames, dnsNamePtrs, 0, (int)dNSNamesCount);
                    for (int i = 0; i < dNSNamesCount; i++)
                    {
                        if (IntPtr.Zero != dnsNamePtrs[i])
                        {
                            Marshal.FreeHGlobal(dnsNamePtrs[i]);
                        }
                    }

                    Marshal.FreeHGlobal(this.dNSNames);
                }
                if (IntPtr.Zero != this.URIs)
                {
                    var uriPtrs = new IntPtr[URIsCount];
                    Marshal.Copy(this.URIs, uriPtrs, 0, (int)URIsCount);
                    for (int i = 0; i < URIsCount; i++)
                    {
                        if (IntPtr.Zero != uriPtrs[i])
                        {
                            Marshal.FreeHGlobal(uriPtrs[i]);
                        }
                    }

                    Marshal.FreeHGlobal(this.URIs);
                }
                // The directory-name block is released last; nothing inside the marshaled
                // CertRdnStruct is freed here.
                if (IntPtr.Zero != this.directoryName)
                {
                    Marshal.FreeHGlobal(this.directoryName);
                }
            }
        }


        /// <summary>
        /// Both fields are plain pointers, so the strings they reference live in separate blocks
        /// that this struct owns.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct MappingComponent : IDisposable
        {
            public IntPtr issuerDomainPolicy;
            public IntPtr subjectDomainPolicy;

            /// <summary>
            /// A null or empty string leaves its pointer at IntPtr.Zero.
            /// </summary>
            public MappingComponent(string issuerDomainPolicy, string subjectDomainPolicy)
            {
                this = new MappingComponent();
                if (!string.IsNullOrEmpty(issuerDomainPolicy))
                {
                    // StringToHGlobalUni already writes a terminator, so the appended '\0' leaves
                    // two null characters at the end of the block.
                    this.issuerDomainPolicy = Marshal.StringToHGlobalUni(issuerDomainPolicy + '\0');
                }
                if (!string.IsNullOrEmpty(subjectDomainPolicy))
                {
                    this.subjectDomainPolicy = Marshal.StringToHGlobalUni(subjectDomainPolicy + '\0');
                }
            }

            public void Dispose()
            {
                if (IntPtr.Zero != this.issuerDomainPolicy)
                {
                    Marshal.FreeHGlobal(this.issuerDomainPolicy);
                }
                if (IntPtr.Zero != this.subjectDomainPolicy)
                {
                    Marshal.FreeHGlobal(this.subjectDomainPolicy);
                }
            }
        }

        /// <summary>
        /// Holds a count and an unmanaged array of pointers, each pointing to a MappingComponent
        /// copied into its own block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PolicyMappings : IDisposable
        {
            public uint count;
            public IntPtr mappingComponents;
            [MarshalAs(UnmanagedType.I1)]
            public bool fCritical;

            /// <summary>
            /// The list must not be null because Count is read directly. With an empty list, count
            /// and pointer stay zero, and fCritical stays false because it is assigned only inside
            /// the branch.
            /// </summary>
            public PolicyMappings(List<MappingComponent> mappingComponents, bool fCritical)
            {
                this = new PolicyMappings();
                if (mappingComponents.Count > 0)
                {
                    this.count = (uint)mappingComponents.Count;
                    IntPtr[] ptrs = new IntPtr[this.count];
                    for (int i = 0; i < this.count; i++)
                    {
                        // StructureToPtr copies the component's two string pointers, not the
                        // strings. The caller's MappingComponent values still own those strings
                        // and must be disposed separately, after this struct is no longer in use.
                        ptrs[i] = Marshal.AllocHGlobal(Marshal.SizeOf(mappingComponents[i]));
                        Marshal.StructureToPtr(mappingComponents[i],ptrs[i], false);
                    }
                    // Pointer array sized as count * pointer size; for two components in a 64-bit
                    // process that is 16 bytes.
                    this.mappingComponents = Marshal.AllocHGlobal(Marshal.SizeOf(this.mappingComponents) * ptrs.Length);
                    Marshal.Copy(ptrs, 0, this.mappingComponents, ptrs.Length);
                    this.fCritical = fCritical;
                }
            }

            public void Dispose()
            {
                // Frees each per-component block and then the pointer array; the policy strings
                // inside the components are left to the MappingComponent owners.
                if (IntPtr.Zero != this.mappingComponents)
                {
                    var componentPtrs = new IntPtr[count];
                    Marshal.Copy(this.mappingComponents, componentPtrs, 0, (int)count);
                    for (int i = 0; i < count; i++)
                    {
                        if (IntPtr.Zero != componentPtrs[i])
                        {
                            Marshal.FreeHGlobal(componentPtrs[i]);
                        }
                    }
                    Marshal.FreeHGlobal(this.mappingComponents);
                }
            }
        }

        /// <summary>
        /// Each limit is an optional 64-bit value stored behind its own pointer, so a zero pointer
        /// marks an absent limit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PolConstraints : IDisposable
        {
            public IntPtr requireExplicitPolicy;
            public IntPtr inhibitPolicyMapping;
            [MarshalAs(UnmanagedType.I1)]
            public bool fCritical;

            public PolConstraints(long? requireExplicitPolicy, long? inhibitPolicyMapping, bool fCritical)
            {
                this = new PolConstraints();
                if (requireExplicitPolicy != null)
                {
                    // The block is sized for a long, matching the long? argument whose value
                    // StructureToPtr writes into it.
                    this.requireExplicitPolicy = Marshal.AllocHGlobal(Marshal.SizeOf(typeof (long)));
                    Marshal.StructureToPtr(requireExplicitPolicy, this.requireExplicitPolicy, false);
                }
                if (inhibitPolicyMapping != null)
                {
                    this.inhibitPolicyMapping = Marshal.AllocHGlobal(Marshal.SizeOf(typeof (long)));
                    Marshal.StructureToPtr(inhibitPolicyMapping, this.inhibitPolicyMapping, false);
                }
                this.fCritical = fCritical;
            }

            public void Dispose()
            {
                if (IntPtr.Zero != this.requireExplicitPolicy)
                {
                    Marshal.FreeHGlobal(this.requireExplicitPolicy);
                }
                if (IntPtr.Zero != this.inhibitPolicyMapping)
                {
                    Marshal.FreeHGlobal(this.inhibitPolicyMapping);
                }
            }
        }

        /// <summary>
        /// This struct has no constructor. Whoever fills keyIdentifier must allocate it with
        /// AllocHGlobal, because Dispose releases it with FreeHGlobal. keyIdSize is not used when
        /// freeing.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SubjectKeyIdentifier : IDisposable
        {
            public IntPtr keyIdentifier;
            public uint keyIdSize;
            [MarshalAs(UnmanagedType.I1)]
            public bool fCritical;

            public void Dispose()
            {
                if (IntPtr.Zero != this.keyIdentifier)
                {
                    Marshal.FreeHGlobal(this.keyIdentifier);
                }
            }
        }

        /// <summary>
        /// As with SubjectKeyIdentifier, all three pointer fields are filled elsewhere and must be
        /// HGlobal blocks, since Dispose frees each non-zero one with FreeHGlobal.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct AuthKeyIdentifier : IDisposable
        {
            public IntPtr keyIdentifier;
            public uint keyIdSize;
            public IntPtr issuerInfo;
            public IntPtr auhtCertSerial;
            public uint auhtCertSerialSize;
            [MarshalAs(UnmanagedType.I1)]
            public bool fCritical;

            /// <summary>
            /// issuerInfo is freed as a single block; nothing it might point to is released here.
            /// </summary>
            public void Dispose()
            {
                if (IntPtr.Zero != this.keyIdentifier)
                {
                    Marshal.FreeHGlobal(this.keyIdentifier);
                }
                if (IntPtr.Zero != this.issuerInfo)
                {
                    Marshal.FreeHGlobal(this.issuerInfo);
                }
                if (IntPtr.Zero != this.auhtCertSerial)
                {
                    Marshal.FreeHGlobal(this.auhtCertSerial);
                }
            }
        }

        /// <summary>
        /// Holds only value fields, so no unmanaged memory is involved and no Dispose is needed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BasicConstraints
        {
            /// <summary>
            /// UnmanagedType.I1 marshals each bool as one byte rather than the default four-byte
            /// BOOL.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool cA;
            public int pathLenConstraint;
            [MarshalAs(UnmanagedType.I1)]
            public bool fCritical;

            public BasicConstraints(bool cA, int pathLenConstraint, bool fCritical)
            {
                this = new BasicConstraints();
                this.cA = cA;
                this.pathLenConstraint = pathLenConstraint;
                this.fCritical = fCritical;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct InhibitAnyPolicy
        {
            public int skipCerts;
            [MarshalAs(UnmanagedType.I1)]
            public bool fCritical;

            public InhibitAnyPolicy(int skipCerts,bool critical)
            {
                this = new InhibitAnyPolicy();
                this.skipCerts = skipCerts;
                this.fCritical = critical;
            }
        }

        /// <summary>
        /// Carries an extension that is passed as an OID string and raw encoded bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct NotInterpretedCertExt : IDisposable
        {
            public IntPtr extOdjectId;
            [MarshalAs(UnmanagedType.I1)]
            public bool isCritical;
            public IntPtr data;
            public uint dataSize;

            /// <summary>
            /// The OID is converted with GetPtrAnsi, so it is stored as an 8-bit string, unlike the
            /// UTF-16 strings used elsewhere here.
            /// </summary>
            public NotInterpretedCertExt(string oid, byte[] content, bool critical)
            {
                this = new NotInterpretedCertExt();
                if (!string.IsNullOrEmpty(oid))
                {
                    this.extOdjectId = oid.GetPtrAnsi();
                }
                // A null array leaves data at IntPtr.Zero with dataSize 0. An empty array still
                // allocates a zero-length block, with dataSize 0. A 5-byte array gives dataSize 5
                // and a 5-byte copy.
                if (content != null)
                {
                    this.dataSize = (uint)content.Length;
                    this.data = Marshal.AllocHGlobal((int)this.dataSize);
                    Marshal.Copy(content, 0, this.data, (int)this.dataSize);
                }
                this.isCritical = critical;
            }

            public void Dispose()
            {
                if (IntPtr.Zero != this.extOdjectId)
                {
                    Marshal.FreeHGlobal(this.extOdjectId);
                }
                if (IntPtr.Zero != this.data)
                {
                    Marshal.FreeHGlobal(this.data);
                }
            }
        }


        /// <summary>
        /// Points at a marshaled DistrPointName and an optional CRL issuer name, with the reason
        /// flags stored inline.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DistrPoint : IDisposable
        {
            public IntPtr pointName;
            public uint reasons;
            public IntPtr crlIssuer;

            /// <summary>
            /// Both nested values are copied by value into fresh blocks. The pointers inside a
            /// copied DistrPointName still belong to the caller's DistrPointName, which must be
            /// disposed by its owner.
            /// </summary>
            public DistrPoint(DistrPointName? pointName, uint reasons, CertRdnStruct? crlIssuer)
            {
                this = new DistrPoint();
                if (pointName != null)
                {
                    this.pointName = Marshal.AllocHGlobal(Marshal.SizeOf(pointName.Value));
                    Marshal.StructureToPtr(pointName.Value, this.pointName, false);
                }
                this.reasons = reasons;
                if (crlIssuer != null)
                {
                    this.crlIssuer = Marshal.AllocHGlobal(Marshal.SizeOf(crlIssuer.Value));
                    Marshal.StructureToPtr(crlIssuer.Value, this.crlIssuer, false);
                }
            }

            /// <summary>
            /// Frees only the two top-level blocks; the full name behind pointName is released by
            /// disposing the original DistrPointName.
            /// </summary>
            public void Dispose()
            {
                if (IntPtr.Zero != this.pointName)
                {
                    Marshal.FreeHGlobal(this.pointName);
                }
                if (IntPtr.Zero != this.crlIssuer)
                {
                    Marshal.FreeHGlobal(this.crlIssuer);
                }
            }
        }


        /// <summary>
        /// The full name is owned through the block at fullName; the relative name is a by-value
        /// copy in its own block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DistrPointName : IDisposable
        {
            public IntPtr fullName;
            public IntPtr nameRelativeToCRLIssuer;

            /// <summary>
            /// Both lists must be non-null because Count is read. A full name is built when either
            /// list has items, so one URL and no CRL names still produces a fullName block.
            /// </summary>
            public DistrPointName(List<string> urls, List<CertRdn> crlNames, CertRdnOtherDataStruct ?nameRelative)
            {
                this = new DistrPointName();
                if (urls.Count != 0 || crlNames.Count != 0)
                {
                    var fullNameStruct = new DistrPointFullName(urls, crlNames);
                    this.fullName = Marshal.AllocHGlobal(Marshal.SizeOf(fullNameStruct));
                    // The local DistrPointFullName is not disposed here: its arrays now belong to
                    // the copy in the fullName block, and Dispose reaches them through that copy.
                    Marshal.StructureToPtr(fullNameStruct, this.fullName, false);
                }
                if (nameRelative != null)
                {
                    this.nameRelativeToCRLIssuer = Marshal.AllocHGlobal(Marshal.SizeOf(nameRelative.Value));
                    Marshal.StructureToPtr(nameRelative.Value, this.nameRelativeToCRLIssuer, false);
                }
            }

            public void Dispose()
            {
                // The full name is read back from its block and disposed first, so its URL strings
                // and name blocks are freed before the block holding their pointers is released.
                if (IntPtr.Zero != this.fullName)
                {
                    ((DistrPointFullName)Marshal.PtrToStructure(this.fullName, typeof(DistrPointFullName))).Dispose();
                    Marshal.FreeHGlobal(this.fullName);
                }
                if (IntPtr.Zero != this.nameRelativeToCRLIssuer)
                {
                    Marshal.FreeHGlobal(this.nameRelativeToCRLIssuer);
                }
            }
        }


        /// <summary>
        /// Two pointer arrays with counts, one of URL string pointers and one of pointers to
        /// marshaled CertRdnStruct blocks.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DistrPointFullName:IDisposable
        {
            public IntPtr urls;
            public uint urlsCount;
            public IntPtr crlNames;
            public uint nameCount;

            /// <summary>
            /// Neither list may be null. An empty list leaves its pointer zero and its count 0.
            /// </summary>
            public DistrPointFullName(List<string> urls, List<CertRdn> crlNames)
            {
                this = new DistrPointFullName();
                if (urls.Count != 0)
                {
                    this.urlsCount = (uint)urls.Count;
                    IntPtr[] urlPtrs = new IntPtr[this.urlsCount];
                    for (int i = 0; i < this.urlsCount; i++)
                    {
                        urlPtrs[i] = urls[i].GetPtr();
                    }
                    this.urls = Marshal.AllocHGlobal(Marshal.SizeOf(this.urls) * urlPtrs.Length);
                    Marshal.Copy(urlPtrs, 0, this.urls, urlPtrs.Length);
                }
                if (crlNames.Count != 0)
                {
                    this.nameCount = (uint)crlNames.Count;
                    IntPtr[] namePtrs = new IntPtr[this.nameCount];
                    for (int i = 0; i < this.nameCount; i++)
                    {
                        // Each CertRdn is converted to a CertRdnStruct and copied into a separate
                        // block, whose pointer goes into the array.
                        var name = new CertRdnStruct(crlNames[i]);
                        namePtrs[i] = Marshal.AllocHGlobal(Marshal.SizeOf(name));
                        Marshal.StructureToPtr(name,namePtrs[i], false);
                    }
                    this.crlNames = Marshal.AllocHGlobal(Marshal.SizeOf(this.crlNames) * namePtrs.Length);
                    Marshal.Copy(namePtrs, 0, this.crlNames, namePtrs.Length);
                }
            }

            /// <summary>
            /// Frees every URL string and name block, then the two arrays. The counts must match
            /// the arrays, since they decide how many pointers are read back.
            /// </summary>
            public void Dispose()
            {
                if (IntPtr.Zero != this.urls)
                {
                    var urlPtrs = new IntPtr[urlsCount];
                    Marshal.Copy(this.urls, urlPtrs, 0, (int)urlsCount);
                    for (int i = 0; i < urlsCount; i++)
                    {
                        if (IntPtr.Zero != urlPtrs[i])
                        {
                            Marshal.FreeHGlobal(urlPtrs[i]);
                        }
                    }
                    Marshal.FreeHGlobal(this.urls);
                }
                if (IntPtr.Zero != this.crlNames)
                {
                    var namePtrs = new IntPtr[nameCount];
                    Marshal.Copy(this.crlNames, namePtrs, 0, (int)nameCount);
                    for (int i = 0; i < nameCount; i++)
                    {
                        if (IntPtr.Zero != namePtrs[i])
                        {
                            Marshal.FreeHGlobal(namePtrs[i]);
                        }
                    }
                    Marshal.FreeHGlobal(this.crlNames);
                }
            }
        }

        /// <summary>
        /// Serializable, but both CertRdn fields are marked NonSerialized. After deserialization
        /// the four Is/Sb string properties therefore return null, while the copied string
        /// properties keep their values.
        /// </summary>
        [Serializable]
        public class X509CertEx
        {
            #region Public properties

            public string SubjectInfo { get; set; }
            [NonSerialized]
            public CertRdn IssuerInfoCert;
            [NonSerialized]
            public CertRdn SubjectInfoCert;
            
            public string IssuerInfo { get; set; }

            public string Time { get; set; }

            public string SerialNumber { get; set; }

            public string CertSignAlgOidName { get; set; }
            
            public string KeyAlgOidName { get; set; }

            public string PublicKey { get; set; }

            public string SuCommonName { get; set; }

            public string SuCountry { get; set; }

            public string SuDevision { get; set; }

            public string SuMail { get; set; }

            public string SuOrganization { get; set; }

            public string SuRegion { get; set; }

            public string SuTitlee { get; set; }

            public string IsCommonName { get; set; }

            public string IsCountry { get; set; }

            public string IsDevision { get; set; }

            public string IsMail { get; set; }

            public string IsOrganization { get; set; }

            public string IsRegion { get; set; }

            public string IsTitlee { get; set; }

            public X509Certificate2 X509CertificateNet { get; set; }

            /// <summary>
            /// These four properties go through ?., so they return null instead of throwing when
            /// the matching CertRdn is missing.
            /// </summary>
            public string IsShotStr { get { return  IssuerInfoCert?.ToShotString(); } }

            public string IsFullStr { get { return IssuerInfoCert?.ToString(); } }

            public string SbShotStr { get { return SubjectInfoCert?.ToShotString(); } }

            public string SbFullStr { get { return SubjectInfoCert?.ToString(); } }

            public string Pin { get; set; }

            public string PathName { get; set; }

            #endregion

            #region Overrides

            /// <summary>
            /// Prefers the short subject string from the parsed RDN, then the .NET certificate's
            /// Subject, and otherwise returns an empty string.
            /// </summary>
            public override string ToString()
            {
                if (this.SubjectInfoCert != null)
                    return this.SbShotStr;

                if (this.X509CertificateNet != null)
                {
                    return this.X509CertificateNet.Subject;
                }
                return string.Empty;
            }

            #endregion

            #region Constructors

            /// <summary>
            /// The encoded bytes go through the byte[] constructor first. X509CertificateNet is
            /// then replaced with a fresh X509Certificate2 built from the same raw data,
            /// overwriting the one set by CreateCertificate.
            /// </summary>
            public X509CertEx(X509Certificate x509Cert)
                : this(x509Cert.GetRawCertData())
            {
                this.X509CertificateNet = new X509Certificate2(x509Cert.GetRawCertData());
            }

            /// <summary>
            /// The passed X509Certificate2 instance itself is kept, replacing the one created from
            /// the native data, so later changes to it are visible here.
            /// </summary>
            public X509CertEx(X509Certificate2 x509Cert)
                : this(x509Cert.GetRawCertData())
            {
                this.X509CertificateNet = x509Cert;
            }

            /// <summary>
            /// CreateCertificate frees the native block behind ptr, so the caller must not use or
            /// free ptr after this call.
            /// </summary>
            public X509CertEx(IntPtr ptr)
            {
                try
                {
                    this.CreateCertificate(ptr);
                }
                catch (Exception ex)
                {
                    // Errors are recorded instead of thrown, so the object may be only partly
                    // filled. Callers must check ENGINE's last error or the null properties.
                    ENGINE.SetLastError(ex);
                }
            }

            /// <summary>
            /// Создает экземпляр сертификата на основании его кодированного вида.
            /// </summary>
            /// <param name="cert">Кодированные данные сертификата.</param>
            public X509CertEx(byte[] cert)
            {
                // A null array returns an object with every property unset. Any exception in this
                // block, including the EdsException raised on native failure, is caught below and
                // recorded through ENGINE.SetLastError, so this constructor does not throw for
                // those cases.
                try
                {
                    if (cert == null)
                        return;

                    IntPtr ptr = IntPtr.Zero;
                    // On success the native call puts into ptr a block that CreateCertificate
                    // reads and then frees.
                    bool returnValue = NATIVE.GetCertificateExtendedInfo(cert, (uint)cert.Length, ref ptr);

                    // SetBhError fills the exception from the native side's error state before it
                    // is thrown and then caught at the end of this constructor.
                    if (false == returnValue)
                    {
                        EdsException exEds = new EdsException();
                        exEds.SetBhError();
                        throw exEds;
                    }
                    // A successful call that returns no block leaves the object empty rather than
                    // failing.
                    if (ptr == IntPtr.Zero)
                        return;
                    this.CreateCertificate(ptr);
                }
                catch (Exception ex)
                {
                    ENGINE.SetLastError(ex);
                }
            }

            #endregion

            private void CreateCertificate(IntPtr ptr)
            {
                // The native struct is copied into the managed CertificateExtendedInfo wrapper
                // before the block is freed. Everything after the free uses only the wrapper, so
                // this order must be kept.
                CertificateExtendedInfo certInfo = new CertificateExtendedInfo((CertificateExtendedInfoStruct)Marshal.PtrToStructure(ptr, typeof(CertificateExtendedInfoStruct)));

                // The pointer is passed by ref to FreeCertExtInfo, which releases the native info
                // block.
                NATIVE.FreeCertExtInfo(ref ptr);

                // The .NET certificate is rebuilt from the encoded bytes carried in the info.
                this.X509CertificateNet = new X509Certificate2(certInfo.CertEncode);

                this.ParseCertificate(certInfo);
            }

            /// <summary>
            /// SubjectInfo and IssuerInfo are dereferenced directly further down, so a null name
            /// throws here. The exception then ends in the constructor's catch.
            /// </summary>
            private void ParseCertificate(CertificateExtendedInfo certInfo)
            {
                IssuerInfoCert = certInfo.IssuerInfo;
                SubjectInfoCert = certInfo.SubjectInfo;
                // Formatting with "{0}" returns GetCertRdnStr's text unchanged; for an RDN whose
                // text is "CN=A" the result is " CN=A\n".
                this.SubjectInfo = string.Format("{0}",
                                                 GetCertRdnStr(certInfo.SubjectInfo, " "));
                this.IssuerInfo = string.Format("{0}",
                                                GetCertRdnStr(certInfo.IssuerInfo, " "));
                // The validity period is written as one text line ending in a newline. The dates
                // use the current culture's long date and time formats.
                this.Time = string.Format("Время действия: с {0} по {1}\n", CreateTimeStr(certInfo.EffectiveDate), CreateTimeStr(certInfo.ExpiryDate));

                this.SerialNumber = certInfo.SerialNumber;

                this.CertSignAlgOidName = certInfo.CertSignAlgOid.GetNameByOid();
                this.KeyAlgOidName = certInfo.KeyAlgOid.GetNameByOid();
                // The key bytes become uppercase hex without separators; bytes 0x0A, 0xFF give
                // "0AFF".
                this.PublicKey = BitConverter.ToString(certInfo.PublicKey).Replace("-", string.Empty);

                // The individual name parts are copied one by one; OrgUnit goes to the Devision
                // properties and State to the Region properties.
                this.SuCommonName = certInfo.SubjectInfo.CommonName;
                this.SuCountry = certInfo.SubjectInfo.Country;
                this.SuDevision = certInfo.SubjectInfo.OrgUnit;
                this.SuMail = certInfo.SubjectInfo.Email;
                this.SuOrganization = certInfo.SubjectInfo.Organization;
                this.SuRegion = certInfo.SubjectInfo.State;
                this.SuTitlee = certInfo.SubjectInfo.Title;
                this.IsCommonName = certInfo.IssuerInfo.CommonName;
                this.IsCountry = certInfo.IssuerInfo.Country;
                this.IsDevision = certInfo.IssuerInfo.OrgUnit;
                this.IsMail = certInfo.IssuerInfo.Email;
                this.IsOrganization = certInfo.IssuerInfo.Organization;
                this.IsRegion = certInfo.IssuerInfo.State;
                this.IsTitlee = certInfo.IssuerInfo.Title;
            }

            /// <summary>
            /// Returns the RDN's text after tab with a trailing newline, or an empty string for a
            /// null RDN. tab is part of the format string, so it must not contain braces.
            /// </summary>
            private static string GetCertRdnStr(CertRdn item, string tab)
            {
                if (item != null)
                {
                    return string.Format(tab + "{0}\n", item);
                }
                return string.Empty;
            }

            /// <summary>
            /// Joins the long date and long time forms with a space, using the current culture.
            /// </summary>
            private static string CreateTimeStr(DateTime time)
            {
                return time.ToLongDateString() + " " + time.ToLongTimeString();
            }
        }

        /// <summary>
		/// Параметры запроса для проверки статуса сертификата
		/// </summary>
        public class OcspRequestInfoClass
        {
            /// <summary>
            /// Copies the native request into managed objects and frees none of the native memory,
            /// which stays with its owner. certsInfo is read as an array of certsCount pointers,
            /// each pointing to one CertForOcspVerifyInfo.
            /// </summary>
            public OcspRequestInfoClass(OcspRequestInfoStruct ocspReqInfo)
            {
                // A zero pointer or zero count leaves CertsForVerify null rather than an empty
                // list.
                if (IntPtr.Zero != ocspReqInfo.certsInfo && ocspReqInfo.certsCount != 0)
                {
                    int certsCount = ocspReqInfo.certsCount;
                    IntPtr[] certInfoPtrs = new IntPtr[certsCount];
                    Marshal.Copy(ocspReqInfo.certsInfo, certInfoPtrs, 0, certsCount);
                    this.CertsForVerify = new List<CertForOcspVerifyInfoClass>();
                    for (int i = 0; i < certsCount; i++)
                    {
                        var certInfo =
                            (CertForOcspVerifyInfo) Marshal.PtrToStructure(certInfoPtrs[i], typeof(CertForOcspVerifyInfo));
                        this.CertsForVerify.Add(new CertForOcspVerifyInfoClass(certInfo));
                    }
                }
                // Without a verifyInfo pointer, OcspVerifyInfo stays null.
                if (IntPtr.Zero != ocspReqInfo.verifyInfo)
                {
                    var verifyInfo =
                            (VerifySignedOcspRequestInfo)
                            Marshal.PtrToStructure(ocspReqInfo.verifyInfo, typeof(VerifySignedOcspRequestInfo));
                    this.OcspVerifyInfo = new VerifySignedOcspRequestInfoClass(verifyInfo);
                }
            }

            /// <summary>
            /// Список сертификатов для проверки
            /// </summary>
            public List<CertForOcspVerifyInfoClass> CertsForVerify { get; }
            /// <summary>
            /// Параметры для корректного формирования
            /// подписанного OCSP запроса. Если запрос не 
            /// подписывается подписью сервера, отправителя запроса, 
            /// то этот параметр может быть Null
            /// </summary>
            public VerifySignedOcspRequestInfoClass OcspVerifyInfo { get; private set; }
        }

        /// <summary>
        /// Сертификат, статус которого нужно проверить.
        /// Сведения должны быть получены при разборе открытого ключа сертификата
        /// </summary>
        public class CertForOcspVerifyInfoClass
        {
            /// <summary>
            /// Each buffer is copied only when both its pointer and its length are non-zero;
            /// otherwise the property stays null. A 20-byte issuer name hash, for example, becomes
            /// a new 20-byte array.
            /// </summary>
            public CertForOcspVerifyInfoClass(CertForOcspVerifyInfo certInfo)
            {
                if (IntPtr.Zero != certInfo.pbSerialNumber && certInfo.cbSerialNumber != 0)
                {
                    this.SerialNumber = new byte[certInfo.cbSerialNumber];
                    Marshal.Copy(certInfo.pbSerialNumber, this.SerialNumber, 0, certInfo.cbSerialNumber);
                }
                if (IntPtr.Zero != certInfo.hashOid)
                {
                    // The OID is read as a null-terminated ANSI string.
                    this.HashOid = Marshal.PtrToStringAnsi(certInfo.hashOid);
                }
                if (IntPtr.Zero != certInfo.pbIssuerNameHash && certInfo.cbIssuerNameHash != 0)
                {
                    this.IssuerNameHash = new byte[certInfo.cbIssuerNameHash];
                    Marshal.Copy(certInfo.pbIssuerNameHash, this.IssuerNameHash, 0, certInfo.cbIssuerNameHash);
                }
                if (IntPtr.Zero != certInfo.pbIssuerKeyHash && certInfo.cbIssuerKeyHash != 0)
                {
                    this.IssuerKeyHash = new byte[certInfo.cbIssuerKeyHash];
                    Marshal.Copy(certInfo.pbIssuerKeyHash, this.IssuerKeyHash, 0, certInfo.cbIssuerKeyHash);
                }
            }

            public byte[] SerialNumber { get; }

            public string HashOid { get; private set; }

            public byte[] IssuerNameHash { get; }

            public byte[] IssuerKeyHash { get; }
        }

        /// <summary>
        /// Copies the status as is and, when present, the encoded signer certificate of the
        /// request's sender.
        /// </summary>
        public class VerifySignedOcspRequestInfoClass
        {
            public VerifySignedOcspRequestInfoClass(VerifySignedOcspRequestInfo verifyInfo)
            {
                this.Status = verifyInfo.status;
                // The certificate bytes are copied only when both the pointer and the size are
                // non-zero, so SignerCert is otherwise null.
                if (IntPtr.Zero != verifyInfo.requestorSignerCert && verifyInfo.signerCertSize != 0)
                {
                    this.SignerCert = new byte[verifyInfo.signerCertSize];
                    Marshal.Copy(verifyInfo.requestorSignerCert,this.SignerCert, 0, verifyInfo.signerCertSize);
                }
            }

            public int Status { get; private set; }
            public byte[] SignerCert { get; }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public partial struct CertForOcspVerifyInfo
        {
            /// <summary>
            /// Sequential layout of pointer and int-length pairs; the field order must match the
            /// native struct. hashOid points to an ANSI string that CertForOcspVerifyInfoClass
            /// reads.
            /// </summary>
            public IntPtr pbSerialNumber;
            public int cbSerialNumber;
            public IntPtr hashOid;
            public IntPtr pbIssuerNameHash;
            public int cbIssuerNameHash;
            public IntPtr pbIssuerKeyHash;
            public int cbIssuerKeyHash;
        }
        #endregion
    }
}
