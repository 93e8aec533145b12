// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Entry points of a certification service: CreateSelfSignCert, CreateUserCert, GetCertReqExtensions /
// FreeCertExtensions, FormatInfoForOpenKeyCard / FreeInfoForOpenKeyCard, CreateCRL and
// CreateAttributeCert. Requests are PKCS#10 (DER or PEM) and must carry a valid signature. The
// issuer's private key is NAME.key beside the issuer's NAME.cer in any store folder, or, for a
// certificate made by CreateSelfSignCert whose key still waits in REQUEST, that request key; an
// encrypted key opens with the PIN. Each object is signed with the key's own algorithm (Providers.cs)
// unless the caller names a signature algorithm OID.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace BHCysaVexCryptography
{
    internal static unsafe class Issuing
    {
        /// <summary>A PKCS#10 request, DER or PEM, whose signature verifies with its own key.</summary>
        public static Pkcs10CertificationRequest ParseRequest(byte[] data)
        {
            if (data == null || data.Length == 0) throw new StandInException("no certificate request given");
            Pkcs10CertificationRequest request;
            try
            {
                var text = System.Text.Encoding.ASCII.GetString(data).TrimStart();
                request = text.StartsWith("-----BEGIN", StringComparison.Ordinal)
                    ? new PemReader(new StringReader(text)).ReadObject() as Pkcs10CertificationRequest
                    : new Pkcs10CertificationRequest(data);
            }
            catch (Exception ex)
            {
                throw new StandInException($"not a PKCS#10 certificate request: {ex.Message}");
            }
            if (request == null) throw new StandInException("not a PKCS#10 certificate request (no request in the PEM data)");
            bool verified;
            try
            {
                verified = request.Verify();
            }
            catch (Exception ex)
            {
                throw new StandInException($"the signature of the certificate request cannot be checked: {ex.Message}");
            }
            if (!verified) throw new StandInException("the signature of the certificate request does not verify");
            return request;
        }

        /// <summary>The extensions a request asks for (its extensionRequest attribute), or null.</summary>
        public static X509Extensions RequestExtensions(Pkcs10CertificationRequest request)
        {
            var attributes = request.GetCertificationRequestInfo().Attributes;
            if (attributes == null) return null;
            foreach (var item in attributes)
            {
                var attribute = AttributePkcs.GetInstance(item);
                if (attribute.AttrType.Equals(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest))
                    return X509Extensions.GetInstance(attribute.AttrValues[0]);
            }
            return null;
        }

        /// <summary>The private key of an issuer certificate (see the top of this file).</summary>
        public static AsymmetricKeyParameter IssuerKey(X509Certificate cert, string pin)
        {
            if (Directory.Exists(Store.RootFolder))
            {
                foreach (var folder in Directory.GetDirectories(Store.RootFolder).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var name = Path.GetFileName(folder);
                    if (name == Store.RequestFolder) continue;
                    var entry = Store.List(name).FirstOrDefault(e => e.HasKey && e.Cert.Equals(cert));
                    if (entry != null) return Store.LoadKey(entry, pin);
                }
            }
            var waiting = Exports.RequestKeyPath(cert.CertificateStructure.SubjectPublicKeyInfo);
            if (File.Exists(waiting)) return Store.ReadKeyFile(waiting, pin);
            throw new StandInException($"issuer certificate \"{Certs.Describe(cert)}\" (serial {Certs.SerialHex(cert)}) has no private key in the store (no NAME.key beside it in any store folder)");
        }

        /// <summary>Signs with the key's own algorithm, or the signature algorithm OID the caller names.</summary>
        public static ISignatureFactory Signer(AsymmetricKeyParameter key, SubjectPublicKeyInfo keyInfo, string algorithm)
        {
            if (!string.IsNullOrWhiteSpace(algorithm))
                return new Asn1SignatureFactory(Oids.Parse(algorithm, "signature algorithm").Id, key, new SecureRandom());
            var provider = Providers.ForKey(keyInfo);
            if (provider == null)
                throw new StandInException($"no crypto provider of this library signs with key algorithm {keyInfo.Algorithm.Algorithm.Id}");
            return provider.Signer(key);
        }

        /// <summary>The caller's serial (big-endian, unsigned), or a random 16-byte one when none is given.</summary>
        public static BigInteger Serial(nint bytes, long size)
        {
            var data = NativeBlock.ReadBytes(bytes, size);
            if (data == null) return new BigInteger(127, new SecureRandom()).Add(BigInteger.One);
            var serial = new BigInteger(1, data);
            if (serial.SignValue == 0) throw new StandInException("the serial number is zero");
            return serial;
        }

        public static DateTime FromFiletime(Filetime time) =>
            DateTime.FromFileTimeUtc(((long)time.HighDateTime << 32) | time.LowDateTime);

        /// <summary>SHA-1 key identifier of a public key (RFC 5280 method 1).</summary>
        public static byte[] KeyId(SubjectPublicKeyInfo keyInfo) =>
            DigestUtilities.CalculateDigest("SHA-1", keyInfo.PublicKey.GetBytes());

        /// <summary>The issuer's subject key identifier, or one computed from its key.</summary>
        public static byte[] KeyId(X509Certificate cert)
        {
            var ski = cert.CertificateStructure.TbsCertificate.Extensions?.GetExtensionParsedValue(X509Extensions.SubjectKeyIdentifier);
            return ski != null ? Org.BouncyCastle.Asn1.X509.SubjectKeyIdentifier.GetInstance(ski).GetKeyIdentifier() : KeyId(cert.CertificateStructure.SubjectPublicKeyInfo);
        }

        /// <summary>An X.509 v3 certificate: the request's extensions, then the caller's (which win),
        /// then the subject and authority key identifiers.</summary>
        public static X509Certificate Certificate(Pkcs10CertificationRequest request, X509Name issuer, byte[] issuerKeyId,
            BigInteger serial, Filetime notBefore, Filetime notAfter, in CertExtensionsStruct callerExtensions, ISignatureFactory signer)
        {
            var info = request.GetCertificationRequestInfo();
            var from = FromFiletime(notBefore);
            var to = FromFiletime(notAfter);
            if (to <= from) throw new StandInException($"the validity period is empty (not before {from:u}, not after {to:u})");
            var extensions = new Dictionary<DerObjectIdentifier, X509Extension>();
            foreach (var source in new[] { RequestExtensions(request), Extensions.FromStruct(callerExtensions) })
            {
                if (source == null) continue;
                foreach (var oid in source.GetExtensionOids()) extensions[oid] = source.GetExtension(oid);
            }
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(serial);
            generator.SetIssuerDN(issuer);
            generator.SetSubjectDN(info.Subject);
            generator.SetNotBefore(from);
            generator.SetNotAfter(to);
            generator.SetSubjectPublicKeyInfo(info.SubjectPublicKeyInfo);
            foreach (var pair in extensions) generator.AddExtension(pair.Key, pair.Value.IsCritical, pair.Value.GetParsedValue());
            if (!extensions.ContainsKey(X509Extensions.SubjectKeyIdentifier))
                generator.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new Org.BouncyCastle.Asn1.X509.SubjectKeyIdentifier(KeyId(info.SubjectPublicKeyInfo)));
            if (!extensions.ContainsKey(X509Extensions.AuthorityKeyIdentifier))
                generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifier(issuerKeyId));
            return generator.Generate(signer);
        }

        public static nint Publish(byte[] data, uint* size)
        {
            var block = new NativeBlock();
            *size = (uint)data.Length;
            return block.Publish(block.Bytes(data));
        }
    }

    internal static unsafe partial class Exports
    {
        /// <summary>
        /// bool CreateSelfSignCert(ref SelfSignedCertInfo, ref IntPtr cert, out uint len): a certificate for a
        /// request made by CreateCertRequest, signed by the request's own key (REQUEST/&lt;id&gt;.key, opened
        /// with pinCode), which stays there as the certificate's key. DER, freed by FreePtrMemory.
        /// </summary>
        [UnmanagedCallersOnly(EntryPoint = "CreateSelfSignCert", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int CreateSelfSignCert(SelfSignedCertInfo* info, nint* selfCertPtr, uint* cbSelfCert)
        {
            *cbSelfCert = 0;
            return Errors.Run("CreateSelfSignCert", () =>
            {
                var request = Issuing.ParseRequest(NativeBlock.ReadBytes(info->pbCertRequest, info->cbCertRequest));
                var requestInfo = request.GetCertificationRequestInfo();
                var keyPath = RequestKeyPath(requestInfo.SubjectPublicKeyInfo);
                if (!File.Exists(keyPath))
                    throw new StandInException($"the private key of this request is not in the store ({Store.RequestFolder}/{Path.GetFileName(keyPath)}): only a request made by CreateCertRequest can be self-signed");
                var key = Store.ReadKeyFile(keyPath, NativeBlock.ReadUtf8(info->pinCode));
                var cert = Issuing.Certificate(request, requestInfo.Subject, Issuing.KeyId(requestInfo.SubjectPublicKeyInfo),
                    Issuing.Serial(info->serialNumber, info->serialNumberSize), info->notBefore, info->notAfter, info->CertReqExtensionStruct,
                    Issuing.Signer(key, requestInfo.SubjectPublicKeyInfo, NativeBlock.ReadUtf8(info->algorithm)));
                *selfCertPtr = Issuing.Publish(cert.GetEncoded(), cbSelfCert);
                return true;
            });
        }

        /// <summary>bool CreateUserCert(ref IssuerCertInfo, ref UserCertInfo, ref IntPtr cert, out uint len): a
        /// certificate for the request's subject and key, signed by the issuer. DER, freed by FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "CreateUserCert", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int CreateUserCert(IssuerCertInfo* issuerInfo, UserCertInfo* info, nint* userCertPtr, uint* cbUserCert)
        {
            *cbUserCert = 0;
            return Errors.Run("CreateUserCert", () =>
            {
                var issuer = Certs.Parse(NativeBlock.ReadBytes(issuerInfo->pbRootCert, issuerInfo->cbRootCert));
                var request = Issuing.ParseRequest(NativeBlock.ReadBytes(info->certRequest, info->certRequestSize));
                var key = Issuing.IssuerKey(issuer, NativeBlock.ReadUtf8(issuerInfo->pinCode));
                var cert = Issuing.Certificate(request, issuer.SubjectDN, Issuing.KeyId(issuer),
                    Issuing.Serial(info->serialNumber, info->serialNumberSize), info->notBefore, info->notAfter, info->certExtensionStruct,
                    Issuing.Signer(key, issuer.CertificateStructure.SubjectPublicKeyInfo, NativeBlock.ReadUtf8(info->algorithm)));
                *userCertPtr = Issuing.Publish(cert.GetEncoded(), cbUserCert);
                return true;
            });
        }

        /// <summary>bool GetCertReqExtensions(byte[] req, uint len, ref IntPtr ext): the CertExtensionsStruct of the
        /// extensions the request asks for (all pointers zero when none), freed by FreeCertExtensions.</summary>
        [UnmanagedCallersOnly(EntryPoint = "GetCertReqExtensions", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int GetCertReqExtensions(byte* pbCertReq, uint cbCertReq, nint* certExtensionsPtr)
        {
            return Errors.Run("GetCertReqExtensions", () =>
            {
                var request = Issuing.ParseRequest(NativeBlock.ReadBytes((nint)pbCertReq, cbCertReq));
                var block = new NativeBlock();
                *certExtensionsPtr = block.Publish(Extensions.ToStruct(block, Issuing.RequestExtensions(request)));
                return true;
            });
        }

        [UnmanagedCallersOnly(EntryPoint = "FreeCertExtensions", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void FreeCertExtensions(nint* certExtensionsPtr)
        {
            if (certExtensionsPtr == null) return;
            NativeBlock.Free(*certExtensionsPtr);
            *certExtensionsPtr = 0;
        }

        /// <summary>
        /// bool FormatInfoForOpenKeyCard(byte[] req, int len, ref IntPtr info): the request's subject, extensions and
        /// public key (the key bits, the key algorithm OID and the OIDs of its parameters) as a
        /// CertReqInfoForCardStruct, freed by FreeInfoForOpenKeyCard.
        /// </summary>
        [UnmanagedCallersOnly(EntryPoint = "FormatInfoForOpenKeyCard", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int FormatInfoForOpenKeyCard(byte* certReq, int certReqSize, nint* reqInfo)
        {
            return Errors.Run("FormatInfoForOpenKeyCard", () =>
            {
                var request = Issuing.ParseRequest(NativeBlock.ReadBytes((nint)certReq, certReqSize));
                var info = request.GetCertificationRequestInfo();
                var keyInfo = info.SubjectPublicKeyInfo;
                var block = new NativeBlock();
                var root = block.Alloc(sizeof(CertReqInfoForCardStruct));
                var publicKey = keyInfo.PublicKey.GetBytes();
                var parameters = keyInfo.Algorithm.Parameters;
                var oids = (parameters is DerObjectIdentifier one ? new[] { one }
                    : parameters is Asn1Sequence seq ? seq.OfType<DerObjectIdentifier>().ToArray() : new DerObjectIdentifier[0])
                    .Select(o => block.Utf8(o.Id)).ToList();
                *(CertReqInfoForCardStruct*)root = new CertReqInfoForCardStruct
                {
                    subjectInfo = Names.ToRdn(block, info.Subject),
                    certReqExtensions = Extensions.ToStruct(block, Issuing.RequestExtensions(request)),
                    keyInfo = block.Struct(new OpenKeyInfoStruct
                    {
                        openKeySize = publicKey.Length,
                        openKeyValue = block.Bytes(publicKey),
                        algorithm = block.Utf8(keyInfo.Algorithm.Algorithm.Id),
                        keyParamInfo = oids.Count == 0 ? 0 : block.Struct(new StbKeyParamInfoStruct { oidCount = oids.Count, oids = block.Pointers(oids) }),
                    }),
                };
                *reqInfo = block.Publish(root);
                return true;
            });
        }

        [UnmanagedCallersOnly(EntryPoint = "FreeInfoForOpenKeyCard", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void FreeInfoForOpenKeyCard(nint* reqInfo)
        {
            if (reqInfo == null) return;
            NativeBlock.Free(*reqInfo);
            *reqInfo = 0;
        }

        /// <summary>
        /// bool CreateCRL(ref CreateCrlInfoStruct, ref IssuerCertInfo, ref IntPtr crl, out uint len): a v2 CRL of the
        /// issuer with the revoked serials (big-endian, unsigned), dates and reasons, the CRL number, the delta CRL
        /// indicator and the freshest-CRL points the caller gives, and the issuer's key identifier. DER, freed by
        /// FreePtrMemory.
        /// </summary>
        [UnmanagedCallersOnly(EntryPoint = "CreateCRL", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int CreateCRL(CreateCrlInfoStruct* createCrlInfo, IssuerCertInfo* issuerCertInfo, nint* pbCrl, uint* cbCrl)
        {
            *cbCrl = 0;
            return Errors.Run("CreateCRL", () =>
            {
                var issuer = Certs.Parse(NativeBlock.ReadBytes(issuerCertInfo->pbRootCert, issuerCertInfo->cbRootCert));
                var key = Issuing.IssuerKey(issuer, NativeBlock.ReadUtf8(issuerCertInfo->pinCode));
                var generator = new X509V2CrlGenerator();
                generator.SetIssuerDN(issuer.SubjectDN);
                generator.SetThisUpdate(Issuing.FromFiletime(createCrlInfo->effectiveDate));
                generator.SetNextUpdate(Issuing.FromFiletime(createCrlInfo->expiryDate));
                for (var i = 0; createCrlInfo->revokedCertificate != 0 && i < createCrlInfo->revokedCertificateCount; i++)
                {
                    var revoked = *(RevokedCertificateStruct*)((nint*)createCrlInfo->revokedCertificate)[i];
                    var serial = NativeBlock.ReadBytes(revoked.pbSerialNumber, revoked.cbSerialNumber)
                                 ?? throw new StandInException($"revoked certificate {i + 1} has no serial number");
                    generator.AddCrlEntry(new BigInteger(1, serial), Issuing.FromFiletime(revoked.revokationDate), revoked.revokeReason);
                }
                generator.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifier(Issuing.KeyId(issuer)));
                if (createCrlInfo->crlExtensions != 0)
                {
                    var ext = *(CrlExtensionsStruct*)createCrlInfo->crlExtensions;
                    if (ext.crlNumber != 0)
                    {
                        var number = *(CrlNumberStruct*)ext.crlNumber;
                        generator.AddExtension(X509Extensions.CrlNumber, number.fCritical != 0, new CrlNumber(BigInteger.ValueOf(number.crlNumber)));
                    }
                    if (ext.deltaCRLIndicator != 0)
                    {
                        var delta = *(DeltaCrlIndicatorStruct*)ext.deltaCRLIndicator;
                        generator.AddExtension(X509Extensions.DeltaCrlIndicator, delta.fCritical != 0, new CrlNumber(BigInteger.ValueOf(delta.fullCrlNumber)));
                    }
                    if (ext.freshestCRL != 0)
                        generator.AddExtension(X509Extensions.FreshestCrl, ((CrlDistrPoints*)ext.freshestCRL)->fCritical != 0, Extensions.DistributionPoints(ext.freshestCRL));
                }
                var crl = generator.Generate(Issuing.Signer(key, issuer.CertificateStructure.SubjectPublicKeyInfo, null));
                *pbCrl = Issuing.Publish(crl.GetEncoded(), cbCrl);
                return true;
            });
        }

        /// <summary>
        /// bool CreateAttributeCert(ref IssuerCertInfo, ref AttributeCertInfo, ref IntPtr cert, out int len): an RFC 5755
        /// attribute certificate for the holder certificate (baseCertificateID) with one role attribute
        /// (2.5.4.72) whose roleName is a URI (RFC 5755), urn:oid:ROLE when the role is an OID. No extensions are added.
        /// DER, freed by FreePtrMemory.
        /// </summary>
        [UnmanagedCallersOnly(EntryPoint = "CreateAttributeCert", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int CreateAttributeCert(IssuerCertInfo* issuerCertInfo, AttributeCertInfo* attrCertInfo, nint* attrCertPtr, int* cbAttrCert)
        {
            *cbAttrCert = 0;
            return Errors.Run("CreateAttributeCert", () =>
            {
                var issuer = Certs.Parse(NativeBlock.ReadBytes(issuerCertInfo->pbRootCert, issuerCertInfo->cbRootCert));
                var holder = Certs.Parse(NativeBlock.ReadBytes(attrCertInfo->holderCert, attrCertInfo->holderCertSize));
                var role = attrCertInfo->roleSyntax != 0 ? NativeBlock.ReadUtf8(((RoleAttr*)attrCertInfo->roleSyntax)->roleName) : null;
                if (string.IsNullOrWhiteSpace(role)) throw new StandInException("no role given for the attribute certificate");
                var key = Issuing.IssuerKey(issuer, NativeBlock.ReadUtf8(issuerCertInfo->pinCode));
                var from = Issuing.FromFiletime(attrCertInfo->notBefore);
                var to = Issuing.FromFiletime(attrCertInfo->notAfter);
                if (to <= from) throw new StandInException($"the validity period is empty (not before {from:u}, not after {to:u})");

                var generator = new X509V2AttributeCertificateGenerator();
                generator.SetHolder(new AttributeCertificateHolder(holder));
                generator.SetIssuer(new AttributeCertificateIssuer(issuer.SubjectDN));
                generator.SetSerialNumber(Issuing.Serial(attrCertInfo->serialNumber, attrCertInfo->serialNumberSize));
                generator.SetNotBefore(from);
                generator.SetNotAfter(to);
                var uri = DerObjectIdentifier.TryFromID(role.Trim(), out _) ? "urn:oid:" + role.Trim() : role;
                generator.AddAttribute(new X509Attribute("2.5.4.72", new RoleSyntax(new GeneralName(GeneralName.UniformResourceIdentifier, uri))));
                var certificate = generator.Generate(Issuing.Signer(key, issuer.CertificateStructure.SubjectPublicKeyInfo, null));
                var der = certificate.GetEncoded();
                var block = new NativeBlock();
                *attrCertPtr = block.Publish(block.Bytes(der));
                *cbAttrCert = der.Length;
                return true;
            });
        }
    }
}
