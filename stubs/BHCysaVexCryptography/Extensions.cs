// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Certificate extensions <-> CertExtensionsStruct. Reading fills what CertExtensionsClass reads:
// EKU, key usage, CRL and freshest-CRL points, AIA, policies, the subject and issuer sign tools
// (1.2.643.100.111 / .112), alternative names, basic constraints, key identifiers, OCSP no-check;
// every other extension goes to notInterpretedCertExts as its raw value. Writing (requests, issued
// certificates) takes key usage, EKU, the two sign tools, alternative names, OCSP no-check, basic
// constraints, CRL and freshest-CRL points and AIA from the caller's struct.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace BHCysaVexCryptography
{
    internal static unsafe class Extensions
    {
        private static readonly DerObjectIdentifier SubjectSignToolOid = new DerObjectIdentifier(Oids.SubjectSignTool);
        private static readonly DerObjectIdentifier IssuerSignToolOid = new DerObjectIdentifier(Oids.IssuerSignTool);
        private static readonly DerObjectIdentifier OcspNoCheckOid = new DerObjectIdentifier("1.3.6.1.5.5.7.48.1.5");

        /// <summary>A CertExtensionsStruct for these extensions (null: none), in the block; returns its pointer.</summary>
        public static nint ToStruct(NativeBlock block, X509Extensions extensions)
        {
            var root = block.Alloc(sizeof(CertExtensionsStruct));
            var s = (CertExtensionsStruct*)root;
            if (extensions == null) return root;
            var other = new List<nint>();
            foreach (var oid in extensions.GetExtensionOids())
            {
                var ext = extensions.GetExtension(oid);
                var critical = (byte)(ext.IsCritical ? 1 : 0);
                var value = ext.GetParsedValue();
                if (oid.Equals(X509Extensions.ExtendedKeyUsage))
                {
                    var usages = ExtendedKeyUsage.GetInstance(value).GetAllUsages();
                    s->eku = block.Struct(new EnhancedKeyUsageStruct
                    {
                        enhancedCount = (uint)usages.Count,
                        enhancedValue = block.Pointers(usages.Select(u => block.Utf8(u.Id)).ToList()),
                        critical = critical,
                    });
                }
                else if (oid.Equals(X509Extensions.KeyUsage))
                {
                    s->ku = block.Struct(new KeyUsageStruct { keyValue = (uint)KeyUsage.GetInstance(value).IntValue, critical = critical });
                }
                else if (oid.Equals(X509Extensions.CrlDistributionPoints))
                {
                    s->crlPoints = DistributionPoints(block, value, critical);
                }
                else if (oid.Equals(X509Extensions.FreshestCrl))
                {
                    s->deltaCrlPoints = DistributionPoints(block, value, critical);
                }
                else if (oid.Equals(X509Extensions.AuthorityInfoAccess))
                {
                    var items = AuthorityInformationAccess.GetInstance(value).GetAccessDescriptions()
                        .Select(d => block.Struct(new AuthAccessDestription
                        {
                            accessMethod = block.Utf8(d.AccessMethod.Id),
                            accessLocation = block.Utf8(NameText(d.AccessLocation)),
                        })).ToList();
                    s->authInfoAccess = block.Struct(new AuthInfoAccess { accessDestr = block.Pointers(items), destrCount = (uint)items.Count, fCritical = critical });
                }
                else if (oid.Equals(X509Extensions.CertificatePolicies))
                {
                    var policies = CertificatePolicies.GetInstance(value).GetPolicyInformation().Select(p => Policy(block, p)).ToList();
                    s->certPolicies = block.Struct(new CertPolicies { certificatePolicies = block.Pointers(policies), policiesCount = policies.Count, fCritical = critical });
                }
                else if (oid.Equals(SubjectSignToolOid))
                {
                    s->subjectSignTool = block.Struct(new SubjectSignTool { signTool = block.Utf8(Text(value)), critical = critical });
                }
                else if (oid.Equals(IssuerSignToolOid))
                {
                    var parts = Asn1Sequence.GetInstance(value).Cast<Asn1Encodable>().Select(Text).ToList();
                    string Part(int i) => i < parts.Count ? parts[i] : null;
                    s->issuerSignTool = block.Struct(new IssuerSignTool
                    {
                        signTool = block.Utf8(Part(0)),
                        cATool = block.Utf8(Part(1)),
                        signToolCert = block.Utf8(Part(2)),
                        cAToolCert = block.Utf8(Part(3)),
                        critical = critical,
                    });
                }
                else if (oid.Equals(X509Extensions.SubjectAlternativeName))
                {
                    s->subjectAltName = AltName(block, GeneralNames.GetInstance(value), critical);
                }
                else if (oid.Equals(X509Extensions.BasicConstraints))
                {
                    var bc = Org.BouncyCastle.Asn1.X509.BasicConstraints.GetInstance(value);
                    s->basicConstraints = block.Struct(new BasicConstraints
                    {
                        cA = (byte)(bc.IsCA() ? 1 : 0),
                        pathLenConstraint = bc.PathLenConstraint?.IntValue ?? -1,
                        fCritical = critical,
                    });
                }
                else if (oid.Equals(X509Extensions.AuthorityKeyIdentifier))
                {
                    var aki = AuthorityKeyIdentifier.GetInstance(value);
                    var keyId = aki.GetKeyIdentifier();
                    var issuer = aki.AuthorityCertIssuer?.GetNames().FirstOrDefault(n => n.TagNo == GeneralName.DirectoryName);
                    var serial = aki.AuthorityCertSerialNumber?.ToByteArrayUnsigned();
                    s->authKeyIdentifier = block.Struct(new AuthKeyIdentifier
                    {
                        keyIdentifier = block.Bytes(keyId),
                        keyIdSize = (uint)(keyId?.Length ?? 0),
                        issuerInfo = issuer != null ? Names.ToRdn(block, X509Name.GetInstance(issuer.Name)) : 0,
                        auhtCertSerial = block.Bytes(serial),
                        auhtCertSerialSize = (uint)(serial?.Length ?? 0),
                        fCritical = critical,
                    });
                }
                else if (oid.Equals(X509Extensions.SubjectKeyIdentifier))
                {
                    var keyId = Org.BouncyCastle.Asn1.X509.SubjectKeyIdentifier.GetInstance(value).GetKeyIdentifier();
                    s->subjKeyIdentifier = block.Struct(new SubjectKeyIdentifier { keyIdentifier = block.Bytes(keyId), keyIdSize = (uint)keyId.Length, fCritical = critical });
                }
                else if (oid.Equals(OcspNoCheckOid))
                {
                    s->ocspNoCheck = block.Alloc(1);
                }
                else
                {
                    var data = ext.Value.GetOctets();
                    other.Add(block.Struct(new NotInterpretedCertExt
                    {
                        extOdjectId = block.Utf8(oid.Id),
                        isCritical = critical,
                        data = block.Bytes(data),
                        dataSize = (uint)data.Length,
                    }));
                }
            }
            s->notInterpretedCertExts = block.Pointers(other);
            s->notIntExtSize = (uint)other.Count;
            return root;
        }

        /// <summary>The extensions a caller's CertExtensionsStruct asks for in a request.</summary>
        public static X509Extensions FromStruct(in CertExtensionsStruct s)
        {
            var generator = new X509ExtensionsGenerator();
            if (s.ku != 0)
            {
                var ku = *(KeyUsageStruct*)s.ku;
                if (ku.keyValue != 0) generator.AddExtension(X509Extensions.KeyUsage, ku.critical != 0, new KeyUsage((int)ku.keyValue));
            }
            if (s.eku != 0)
            {
                var eku = *(EnhancedKeyUsageStruct*)s.eku;
                var usages = new List<DerObjectIdentifier>();
                for (var i = 0; eku.enhancedValue != 0 && i < eku.enhancedCount; i++)
                {
                    var oid = NativeBlock.ReadUtf8(((nint*)eku.enhancedValue)[i]);
                    if (string.IsNullOrWhiteSpace(oid)) continue;
                    usages.Add(Oids.Parse(oid, "enhanced key usage"));
                }
                if (usages.Count > 0) generator.AddExtension(X509Extensions.ExtendedKeyUsage, eku.critical != 0, new ExtendedKeyUsage(usages));
            }
            if (s.subjectSignTool != 0)
            {
                var tool = *(SubjectSignTool*)s.subjectSignTool;
                var text = NativeBlock.ReadUtf8(tool.signTool);
                if (!string.IsNullOrEmpty(text)) generator.AddExtension(SubjectSignToolOid, tool.critical != 0, new DerUtf8String(text));
            }
            if (s.issuerSignTool != 0)
            {
                var tool = *(IssuerSignTool*)s.issuerSignTool;
                var parts = new[] { tool.signTool, tool.cATool, tool.signToolCert, tool.cAToolCert }
                    .Select(p => new DerUtf8String(NativeBlock.ReadUtf8(p) ?? string.Empty)).ToArray<Asn1Encodable>();
                generator.AddExtension(IssuerSignToolOid, tool.critical != 0, new DerSequence(parts));
            }
            if (s.subjectAltName != 0)
            {
                var alt = *(SubjectAlternativeName*)s.subjectAltName;
                var names = new List<GeneralName>();
                void Add(nint list, uint count, int tag)
                {
                    for (var i = 0; list != 0 && i < count; i++)
                    {
                        var text = NativeBlock.ReadUtf8(((nint*)list)[i]);
                        if (!string.IsNullOrEmpty(text)) names.Add(new GeneralName(tag, text));
                    }
                }
                Add(alt.emails, alt.emailsCount, GeneralName.Rfc822Name);
                Add(alt.iPAddresses, alt.iPAddressesCount, GeneralName.IPAddress);
                Add(alt.dNSNames, alt.dNSNamesCount, GeneralName.DnsName);
                Add(alt.URIs, alt.URIsCount, GeneralName.UniformResourceIdentifier);
                if (alt.directoryName != 0) names.Add(new GeneralName(Names.FromRdn(*(CertRdnStruct*)alt.directoryName)));
                if (names.Count > 0) generator.AddExtension(X509Extensions.SubjectAlternativeName, alt.fCritical != 0, new GeneralNames(names.ToArray()));
            }
            if (s.ocspNoCheck != 0) generator.AddExtension(OcspNoCheckOid, false, DerNull.Instance);
            if (s.basicConstraints != 0)
            {
                var bc = *(BasicConstraints*)s.basicConstraints;
                generator.AddExtension(X509Extensions.BasicConstraints, bc.fCritical != 0, bc.cA == 0
                    ? new Org.BouncyCastle.Asn1.X509.BasicConstraints(false)
                    : bc.pathLenConstraint >= 0 ? new Org.BouncyCastle.Asn1.X509.BasicConstraints(bc.pathLenConstraint) : new Org.BouncyCastle.Asn1.X509.BasicConstraints(true));
            }
            if (s.crlPoints != 0)
                generator.AddExtension(X509Extensions.CrlDistributionPoints, ((CrlDistrPoints*)s.crlPoints)->fCritical != 0, DistributionPoints(s.crlPoints));
            if (s.deltaCrlPoints != 0)
                generator.AddExtension(X509Extensions.FreshestCrl, ((CrlDistrPoints*)s.deltaCrlPoints)->fCritical != 0, DistributionPoints(s.deltaCrlPoints));
            if (s.authInfoAccess != 0)
            {
                var aia = *(AuthInfoAccess*)s.authInfoAccess;
                var items = new List<AccessDescription>();
                for (var i = 0; aia.accessDestr != 0 && i < aia.destrCount; i++)
                {
                    var d = *(AuthAccessDestription*)((nint*)aia.accessDestr)[i];
                    items.Add(new AccessDescription(Oids.Parse(NativeBlock.ReadUtf8(d.accessMethod), "access method"),
                        new GeneralName(GeneralName.UniformResourceIdentifier, NativeBlock.ReadUtf8(d.accessLocation) ?? string.Empty)));
                }
                if (items.Count > 0) generator.AddExtension(X509Extensions.AuthorityInfoAccess, aia.fCritical != 0, new DerSequence(items.ToArray<Asn1Encodable>()));
            }
            var unsupported = new List<string>();
            if (s.certPolicies != 0) unsupported.Add("certificate policies");
            if (s.authKeyIdentifier != 0) unsupported.Add("authority key identifier");
            if (s.subjKeyIdentifier != 0) unsupported.Add("subject key identifier");
            if (s.policyMappings != 0 || s.policyConstraints != 0 || s.inhibitAnyPolicy != 0 || s.nameConstraints != 0) unsupported.Add("policy constraints");
            if (s.sOAIdentifier != 0 || s.notInterpretedCertExts != 0) unsupported.Add("other extensions");
            if (unsupported.Count > 0)
                throw new StandInException($"this stand-in does not put these extensions into a request or certificate: {string.Join(", ", unsupported)}");
            return generator.IsEmpty ? null : generator.Generate();
        }

        /// <summary>The CRLDistributionPoints syntax of a caller's CrlDistrPoints (URLs and directory names
        /// of each point's full name, its reasons); also the FreshestCRL of a CRL.</summary>
        public static CrlDistPoint DistributionPoints(nint crlDistrPoints)
        {
            var s = *(CrlDistrPoints*)crlDistrPoints;
            var points = new List<DistributionPoint>();
            for (var i = 0; s.distrPoint != 0 && i < s.pointsCount; i++)
            {
                var dp = *(DistrPoint*)((nint*)s.distrPoint)[i];
                var names = new List<GeneralName>();
                var full = dp.pointName != 0 ? ((DistrPointName*)dp.pointName)->fullName : 0;
                if (full != 0)
                {
                    var f = *(DistrPointFullName*)full;
                    for (var j = 0; f.urls != 0 && j < f.urlsCount; j++)
                        names.Add(new GeneralName(GeneralName.UniformResourceIdentifier, NativeBlock.ReadUtf8(((nint*)f.urls)[j]) ?? string.Empty));
                    for (var j = 0; f.crlNames != 0 && j < f.nameCount; j++)
                        names.Add(new GeneralName(Names.FromRdn(*(CertRdnStruct*)((nint*)f.crlNames)[j])));
                }
                var name = names.Count > 0 ? new DistributionPointName(new GeneralNames(names.ToArray())) : null;
                var issuer = dp.crlIssuer != 0 ? new GeneralNames(new GeneralName(Names.FromRdn(*(CertRdnStruct*)dp.crlIssuer))) : null;
                points.Add(new DistributionPoint(name, dp.reasons != 0 ? new ReasonFlags((int)dp.reasons) : null, issuer));
            }
            return new CrlDistPoint(points.ToArray());
        }

        private static nint DistributionPoints(NativeBlock block, Asn1Object value, byte critical)
        {
            var points = CrlDistPoint.GetInstance(value).GetDistributionPoints().Select(dp =>
            {
                nint pointName = 0;
                var dpn = dp.DistributionPointName;
                if (dpn != null && dpn.Type == DistributionPointName.FullName)
                {
                    var names = GeneralNames.GetInstance(dpn.Name).GetNames();
                    var urls = names.Where(n => n.TagNo == GeneralName.UniformResourceIdentifier).Select(n => block.Utf8(NameText(n))).ToList();
                    var dirs = names.Where(n => n.TagNo == GeneralName.DirectoryName).Select(n => Names.ToRdn(block, X509Name.GetInstance(n.Name))).ToList();
                    pointName = block.Struct(new DistrPointName
                    {
                        fullName = block.Struct(new DistrPointFullName
                        {
                            urls = block.Pointers(urls),
                            urlsCount = (uint)urls.Count,
                            crlNames = block.Pointers(dirs),
                            nameCount = (uint)dirs.Count,
                        }),
                    });
                }
                var issuer = dp.CrlIssuer?.GetNames().FirstOrDefault(n => n.TagNo == GeneralName.DirectoryName);
                return block.Struct(new DistrPoint
                {
                    pointName = pointName,
                    reasons = dp.Reasons != null ? (uint)dp.Reasons.IntValue : 0,
                    crlIssuer = issuer != null ? Names.ToRdn(block, X509Name.GetInstance(issuer.Name)) : 0,
                });
            }).ToList();
            return block.Struct(new CrlDistrPoints { distrPoint = block.Pointers(points), pointsCount = (uint)points.Count, fCritical = critical });
        }

        private static nint Policy(NativeBlock block, PolicyInformation policy)
        {
            var qualifiers = new List<nint>();
            if (policy.PolicyQualifiers != null)
            {
                foreach (var item in policy.PolicyQualifiers)
                {
                    var q = PolicyQualifierInfo.GetInstance(item);
                    var isCps = q.PolicyQualifierId.Equals(PolicyQualifierID.IdQtCps);
                    qualifiers.Add(block.Struct(new CpPolicyQualifierInfo
                    {
                        policyQualifierId = block.Utf8(q.PolicyQualifierId.Id),
                        cPSuri = isCps ? block.Utf8(Text(q.Qualifier)) : 0,
                    }));
                }
            }
            return block.Struct(new CpPolicyInformation
            {
                policyIdentifier = block.Utf8(policy.PolicyIdentifier.Id),
                policyQualifiers = block.Pointers(qualifiers),
                qualifiersCount = qualifiers.Count,
            });
        }

        private static nint AltName(NativeBlock block, GeneralNames names, byte critical)
        {
            List<nint> Of(int tag) => names.GetNames().Where(n => n.TagNo == tag).Select(n => block.Utf8(NameText(n))).ToList();
            var emails = Of(GeneralName.Rfc822Name);
            var ips = Of(GeneralName.IPAddress);
            var dns = Of(GeneralName.DnsName);
            var uris = Of(GeneralName.UniformResourceIdentifier);
            var dir = names.GetNames().FirstOrDefault(n => n.TagNo == GeneralName.DirectoryName);
            return block.Struct(new SubjectAlternativeName
            {
                emails = block.Pointers(emails),
                emailsCount = (uint)emails.Count,
                iPAddresses = block.Pointers(ips),
                iPAddressesCount = (uint)ips.Count,
                dNSNames = block.Pointers(dns),
                dNSNamesCount = (uint)dns.Count,
                URIs = block.Pointers(uris),
                URIsCount = (uint)uris.Count,
                directoryName = dir != null ? Names.ToRdn(block, X509Name.GetInstance(dir.Name)) : 0,
                fCritical = critical,
            });
        }

        private static string NameText(GeneralName name)
        {
            switch (name.TagNo)
            {
                case GeneralName.IPAddress:
                    return new IPAddress(Asn1OctetString.GetInstance(name.Name).GetOctets()).ToString();
                case GeneralName.DirectoryName:
                    return X509Name.GetInstance(name.Name).ToString();
                default:
                    return name.Name is IAsn1String s ? s.GetString() : name.Name.ToString();
            }
        }

        private static string Text(Asn1Encodable value) => value is IAsn1String s ? s.GetString() : value?.ToString();
    }
}
