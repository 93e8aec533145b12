// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Revocation: revoke requests and the service's answers (CreateCertRevokeRequest, ParseCertRevokeRequest /
// FreeCertRevokeInfo, CreateCertRevokeResponse, ParseCertRevokeResponse / FreeRevokeResponseInfo), the CRL check
// (IsCertRevokedByCrl / FreeCRLInfo) and the OCSP check (VerifyCertByOcsp / FreeOCSPInfo, TestOCSP).
// A revoke request is the DER
//   RevokeRequest ::= SEQUENCE { issuer Name, serialNumber INTEGER, revocationDate GeneralizedTime,
//                                reason CRLReason, comment UTF8String OPTIONAL }
// as it stands when unsigned, or as the content (id-data) of a CMS SignedData by the certificate's own key, which the
// passphrase opens (it is that key's PIN and does not travel in the request). A revoke response is the CMP
// RevRepContent (RFC 4210: one PKIStatusInfo and the CertId of issuer and serial) as the content of a CMS SignedData
// by the service certificate's key. A certificate's issuer is looked up in the store. The CRL check reads the
// issuer's CRLs kept in the store (revoked when one of them lists the certificate), or with remote the CRL at the
// certificate's distribution point; its status is NATIVE.CrlCertStatus (1 good, 0 revoked). The OCSP check asks the
// responder named in the certificate's AIA; its status is NATIVE.OcspCertStatus (1 good, 2 revoked, 3 unknown).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Crmf;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace BHCysaVexCryptography
{
    internal static unsafe partial class Exports
    {
        /// <summary>bool CreateCertRevokeRequest(ref CertRevokeInfo, ref IntPtr req, out uint len): the revoke request for
        /// the certificate (see the top of this file), signed when signReq. DER, freed by FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "CreateCertRevokeRequest", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int CreateCertRevokeRequest(CertRevokeInfo* info, nint* certRevRequestPtr, uint* certRevRequestSize)
        {
            *certRevRequestSize = 0;
            return Errors.Run("CreateCertRevokeRequest", () =>
            {
                var cert = Certs.Parse(NativeBlock.ReadBytes(info->pbCertForRevoke, info->cbCertForRevoke));
                var reason = info->revokeReason;
                if (reason > 10 || reason == 7) throw new StandInException($"{(int)reason} is no CRL reason code (0 to 10 but 7)");
                var fields = new Asn1EncodableVector(cert.IssuerDN, new DerInteger(cert.SerialNumber),
                    new DerGeneralizedTime(Issuing.FromFiletime(info->revokationDate)), new DerEnumerated((int)reason));
                var comment = NativeBlock.ReadUtf8(info->comment);
                if (!string.IsNullOrEmpty(comment)) fields.Add(new DerUtf8String(comment));
                var request = new DerSequence(fields).GetEncoded(Asn1Encodable.Der);
                if (info->signReq != 0) request = SignContent(request, cert, NativeBlock.ReadUtf8(info->passPhrase));
                *certRevRequestPtr = Issuing.Publish(request, certRevRequestSize);
                return true;
            });
        }

        /// <summary>bool ParseCertRevokeRequest(byte[] req, uint len, ref IntPtr info): what a revoke request holds as a
        /// CertRevokeInfo (no certificate, no passphrase); a signed one with its SignInfo, whose certificate and signature
        /// value the caller frees. Freed by FreeCertRevokeInfo.</summary>
        [UnmanagedCallersOnly(EntryPoint = "ParseCertRevokeRequest", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int ParseCertRevokeRequest(byte* pbCertRevReq, uint cbCertRevReq, nint* certRevokeInfoPtr)
        {
            return Errors.Run("ParseCertRevokeRequest", () =>
            {
                var block = new NativeBlock();
                var root = block.Alloc(sizeof(CertRevokeInfo));
                var (content, signInfo) = SignedContent(NativeBlock.ReadBytes((nint)pbCertRevReq, cbCertRevReq), block, "revoke request");
                var info = (CertRevokeInfo*)root;
                try
                {
                    var fields = Asn1Sequence.GetInstance(content);
                    var serial = DerInteger.GetInstance(fields[1]).PositiveValue.ToByteArrayUnsigned();
                    info->certIssuerInfo = Names.ToRdn(block, X509Name.GetInstance(fields[0]));
                    info->pbSerialNumber = block.Bytes(serial);
                    info->cbSerialNumber = (uint)serial.Length;
                    info->revokationDate = Certs.ToFiletime(Asn1GeneralizedTime.GetInstance(fields[2]).ToDateTime());
                    info->revokeReason = (uint)DerEnumerated.GetInstance(fields[3]).IntValueExact;
                    info->comment = fields.Count > 4 ? block.Utf8(DerUtf8String.GetInstance(fields[4]).GetString()) : 0;
                }
                catch (Exception ex) when (ex is not StandInException)
                {
                    throw new StandInException($"not a revoke request: {ex.Message}");
                }
                info->signReq = (byte)(signInfo != 0 ? 1 : 0);
                info->signInfo = signInfo;
                *certRevokeInfoPtr = block.Publish(root);
                return true;
            });
        }

        [UnmanagedCallersOnly(EntryPoint = "FreeCertRevokeInfo", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void FreeCertRevokeInfo(nint* certRevokeInfoPtr)
        {
            if (certRevokeInfoPtr == null) return;
            NativeBlock.Free(*certRevokeInfoPtr);
            *certRevokeInfoPtr = 0;
        }

        /// <summary>bool CreateCertRevokeResponse(ref RevokeResponseInfo, ref IntPtr resp, out uint len): the service's
        /// answer (see the top of this file) with the status, its texts and failure bit (none when negative) and, when
        /// given, the issuer and serial of the certificate; signed by the service certificate's key from the store,
        /// opened with its PIN. DER, freed by FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "CreateCertRevokeResponse", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int CreateCertRevokeResponse(RevokeResponseInfo* revRespInfo, nint* certRevResponsePtr, uint* certRevResponseSize)
        {
            *certRevResponseSize = 0;
            return Errors.Run("CreateCertRevokeResponse", () =>
            {
                if (revRespInfo->statusInfo == 0) throw new StandInException("no status given for the revoke response");
                if (revRespInfo->serviceCertInfo == 0) throw new StandInException("no service certificate given to sign the revoke response");
                var status = *(RevokeStatusInfo*)revRespInfo->statusInfo;
                if (status.status < 0 || status.status > 6) throw new StandInException($"{status.status} is no PKI status (0 to 6)");
                if (status.failInfo > 26) throw new StandInException($"{status.failInfo} is no PKI failure info bit (0 to 26)");
                var texts = new List<string>();
                for (var i = 0; status.statusString != 0 && i < status.statusStringCount; i++)
                    texts.Add(NativeBlock.ReadUtf8(((nint*)status.statusString)[i]) ?? "");
                var statusInfo = new PkiStatusInfo(status.status, texts.Count == 0 ? null : new PkiFreeText(texts.ToArray()),
                    status.failInfo < 0 ? null : new PkiFailureInfo((0x80 >> (status.failInfo % 8)) << (8 * (status.failInfo / 8))));

                var builder = new RevRepContentBuilder();
                var certInfo = revRespInfo->certInfo == 0 ? default : *(RevokedCertificateInfo*)revRespInfo->certInfo;
                var serial = NativeBlock.ReadBytes(certInfo.pbCertSerialNumber, certInfo.cbCertSerialNumber);
                if ((certInfo.certIssuerInfo == 0) != (serial == null))
                    throw new StandInException("the revoked certificate is named by its issuer and its serial number together");
                if (serial == null) builder.Add(statusInfo);
                else builder.Add(statusInfo, new CertId(new GeneralName(Names.FromRdn(*(CertRdnStruct*)certInfo.certIssuerInfo)), new DerInteger(new BigInteger(1, serial))));

                var service = *(IssuerCertInfo*)revRespInfo->serviceCertInfo;
                var cert = Certs.Parse(NativeBlock.ReadBytes(service.pbRootCert, service.cbRootCert));
                var response = SignContent(builder.Build().GetEncoded(Asn1Encodable.Der), cert, NativeBlock.ReadUtf8(service.pinCode));
                *certRevResponsePtr = Issuing.Publish(response, certRevResponseSize);
                return true;
            });
        }

        /// <summary>bool ParseCertRevokeResponse(byte[] resp, uint len, ref IntPtr info): what a revoke response holds as a
        /// RevokeResponseInfo (status, certificate, and the SignInfo of a signed one, whose certificate and signature value
        /// the caller frees). Freed by FreeRevokeResponseInfo.</summary>
        [UnmanagedCallersOnly(EntryPoint = "ParseCertRevokeResponse", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int ParseCertRevokeResponse(byte* pbCertRevRes, uint cbCertRevRes, nint* revRespInfoPtr)
        {
            return Errors.Run("ParseCertRevokeResponse", () =>
            {
                var block = new NativeBlock();
                var root = block.Alloc(sizeof(RevokeResponseInfo));
                var (content, signInfo) = SignedContent(NativeBlock.ReadBytes((nint)pbCertRevRes, cbCertRevRes), block, "revoke response");
                PkiStatusInfo status;
                CertId id;
                try
                {
                    var response = RevRepContent.GetInstance(Asn1Object.FromByteArray(content));
                    status = response.GetStatus().First();
                    id = response.GetRevCerts()?.FirstOrDefault();
                }
                catch (Exception ex)
                {
                    throw new StandInException($"not a revoke response: {ex.Message}");
                }
                var texts = Enumerable.Range(0, status.StatusString?.Count ?? 0).Select(i => block.Utf8(status.StatusString[i].GetString())).ToList();
                var info = (RevokeResponseInfo*)root;
                info->statusInfo = block.Struct(new RevokeStatusInfo
                {
                    status = status.Status.IntValueExact,
                    statusStringCount = texts.Count,
                    statusString = block.Pointers(texts),
                    failInfo = Tsp.FailBit(status.FailInfo),
                });
                if (id != null)
                {
                    var serial = id.SerialNumber.PositiveValue.ToByteArrayUnsigned();
                    info->certInfo = block.Struct(new RevokedCertificateInfo
                    {
                        certIssuerInfo = id.Issuer.TagNo == GeneralName.DirectoryName ? Names.ToRdn(block, X509Name.GetInstance(id.Issuer.Name)) : 0,
                        pbCertSerialNumber = block.Bytes(serial),
                        cbCertSerialNumber = (uint)serial.Length,
                    });
                }
                info->signInfo = signInfo;
                *revRespInfoPtr = block.Publish(root);
                return true;
            });
        }

        [UnmanagedCallersOnly(EntryPoint = "FreeRevokeResponseInfo", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void FreeRevokeResponseInfo(nint* revRespInfoPtr)
        {
            if (revRespInfoPtr == null) return;
            NativeBlock.Free(*revRespInfoPtr);
            *revRespInfoPtr = 0;
        }

        /// <summary>bool IsCertRevokedByCrl(byte[] cert, uint len, bool remote, out uint status, ref IntPtr info): the
        /// certificate's status by its issuer's CRL (see the top of this file) and that CRL as a CrlInfoStruct, freed by
        /// FreeCRLInfo.</summary>
        [UnmanagedCallersOnly(EntryPoint = "IsCertRevokedByCrl", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int IsCertRevokedByCrl(byte* pbCert, uint cbCert, int remote, uint* status, nint* crlInfoStruct)
        {
            *status = 0;
            return Errors.Run("IsCertRevokedByCrl", () =>
            {
                var cert = Certs.Parse(NativeBlock.ReadBytes((nint)pbCert, cbCert));
                var crl = IssuerCrl(cert, IssuerInStore(cert), remote != 0);
                var block = new NativeBlock();
                var root = block.Alloc(sizeof(CrlInfoStruct));
                var entries = (crl.GetRevokedCertificates() ?? new HashSet<X509CrlEntry>()).Select(e =>
                {
                    var serial = e.SerialNumber.ToByteArrayUnsigned();
                    var reason = e.GetExtensionValue(X509Extensions.ReasonCode);
                    return block.Struct(new RevokedCertificateStruct
                    {
                        pbSerialNumber = block.Bytes(serial),
                        cbSerialNumber = serial.Length,
                        revokationDate = Certs.ToFiletime(e.RevocationDate),
                        revokeReason = reason == null ? 0 : DerEnumerated.GetInstance(X509ExtensionUtilities.FromExtensionValue(reason)).IntValueExact,
                    });
                }).ToList();
                var der = crl.GetEncoded();
                *(CrlInfoStruct*)root = new CrlInfoStruct
                {
                    version = crl.Version,
                    issuerInfo = Names.ToRdn(block, crl.IssuerDN),
                    effectiveDate = Certs.ToFiletime(crl.ThisUpdate),
                    expiryDate = crl.NextUpdate.HasValue ? Certs.ToFiletime(crl.NextUpdate.Value) : default,
                    revokedCertificateCount = entries.Count,
                    revokedCertificate = block.Pointers(entries),
                    crlEncodedPtr = block.Bytes(der),
                    crlEncodedSize = (uint)der.Length,
                };
                *crlInfoStruct = block.Publish(root);
                *status = crl.GetRevokedCertificate(cert.SerialNumber) != null ? 0u : 1u;
                return true;
            });
        }

        [UnmanagedCallersOnly(EntryPoint = "FreeCRLInfo", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void FreeCRLInfo(nint* crlInfo)
        {
            if (crlInfo == null) return;
            NativeBlock.Free(*crlInfo);
            *crlInfo = 0;
        }

        /// <summary>bool VerifyCertByOcsp(byte[] cert, uint len, out uint status, ref IntPtr info): the verdict of the OCSP
        /// responder of the certificate's AIA (see the top of this file) as an OCSPInfoStruct, freed by FreeOCSPInfo. The
        /// response must be signed by the issuer or by a responder it authorized, and answer this request.</summary>
        [UnmanagedCallersOnly(EntryPoint = "VerifyCertByOcsp", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int VerifyCertByOcsp(byte* pbCert, uint cbCert, uint* status, nint* ocspInfo)
        {
            *status = 0;
            return Errors.Run("VerifyCertByOcsp", () =>
            {
                var cert = Certs.Parse(NativeBlock.ReadBytes((nint)pbCert, cbCert));
                var address = OcspAddress(cert);
                var issuer = IssuerInStore(cert);
                var (request, id, nonce) = OcspRequest(cert, issuer, null);
                OcspResp response;
                try
                {
                    response = new OcspResp(Tsp.Send(address, request.GetEncoded(), true, "application/ocsp-request"));
                }
                catch (Exception ex) when (ex is not StandInException)
                {
                    throw new StandInException($"{address} sent no OCSP response: {ex.Message}");
                }
                if (response.Status != OcspRespStatus.Successful)
                    throw new StandInException($"OCSP responder {address} answered with status {response.Status} (not successful)");
                var basic = (BasicOcspResp)response.GetResponseObject();
                var responder = basic.GetCerts().Append(issuer).FirstOrDefault(c =>
                                    new RespID(c.SubjectDN).Equals(basic.ResponderId) || new RespID(c.GetPublicKey()).Equals(basic.ResponderId))
                                ?? throw new StandInException($"the OCSP response from {address} carries no certificate of its responder");
                if (!basic.Verify(responder.GetPublicKey()))
                    throw new StandInException($"the signature of the OCSP response from {address} does not verify");
                if (!responder.Equals(issuer) && !(SignedBy(responder, issuer) && (responder.GetExtendedKeyUsage()?.Any(o => o.Id == KeyPurposeID.id_kp_OCSPSigning.Id) ?? false)))
                    throw new StandInException($"OCSP responder \"{Certs.Describe(responder)}\" is neither the issuer nor authorized by it");
                var echoed = basic.ResponseExtensions?.GetExtension(OcspObjectIdentifiers.PkixOcspNonce);
                if (echoed != null && !Arrays.AreEqual(Asn1OctetString.GetInstance(echoed.GetParsedValue()).GetOctets(), nonce))
                    throw new StandInException($"the OCSP response from {address} answers another request (its nonce differs)");
                var single = basic.Responses.FirstOrDefault(r => r.GetCertID().Equals(id))
                             ?? throw new StandInException($"the OCSP response from {address} says nothing of this certificate");

                var certStatus = single.GetCertStatus();
                var block = new NativeBlock();
                var root = block.Alloc(sizeof(OcspInfoStruct));
                var serial = Certs.SerialBytes(cert);
                var responderDer = responder.GetEncoded();
                *(OcspInfoStruct*)root = new OcspInfoStruct
                {
                    version = basic.Version,
                    ocspTime = Certs.ToFiletime(basic.ProducedAt),
                    responderInfo = Names.ToRdn(block, responder.SubjectDN),
                    cbVerifyCertSerialNumber = serial.Length,
                    pbVerifyCertSerialNumber = block.Bytes(serial),
                    certStatus = block.Struct(new OcspVerifyCertStatusStruct
                    {
                        certStatus = certStatus == null ? 1 : certStatus is RevokedStatus ? 2 : 3,
                        revokedInfo = certStatus is RevokedStatus revoked
                            ? block.Struct(new OcspRevokedInfoStruct
                            {
                                revokationDate = Certs.ToFiletime(revoked.RevocationTime),
                                revokeReason = revoked.HasRevocationReason ? revoked.RevocationReason : 0,
                            })
                            : 0,
                    }),
                    cbOCSPCert = responderDer.Length,
                    pbOCSPCert = block.Bytes(responderDer),
                };
                *ocspInfo = block.Publish(root);
                *status = (uint)((OcspVerifyCertStatusStruct*)((OcspInfoStruct*)root)->certStatus)->certStatus;
                return true;
            });
        }

        [UnmanagedCallersOnly(EntryPoint = "FreeOCSPInfo", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void FreeOCSPInfo(nint* ocspInfo)
        {
            if (ocspInfo == null) return;
            NativeBlock.Free(*ocspInfo);
            *ocspInfo = 0;
        }

        /// <summary>bool TestOCSP(byte[] cert, int len, byte[] signCert /*may be null*/, int len, ref IntPtr req, out int len,
        /// ref IntPtr resp, out int len): the OCSP request for the certificate (signed with the key of signCert from the
        /// store when given, which must open without a PIN) and the answer of the responder of its AIA, both DER and freed
        /// by FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "TestOCSP", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int TestOCSP(byte* pbCertForVerify, int cbCertForVerify, byte* pbCertForSign, int cbCertForSign,
            nint* ocspReqPtr, int* cbOcspRequest, nint* ocspResPtr, int* cbOcspResponse)
        {
            *cbOcspRequest = 0;
            *cbOcspResponse = 0;
            return Errors.Run("TestOCSP", () =>
            {
                var cert = Certs.Parse(NativeBlock.ReadBytes((nint)pbCertForVerify, cbCertForVerify));
                var signer = pbCertForSign != null && cbCertForSign > 0 ? Certs.Parse(NativeBlock.ReadBytes((nint)pbCertForSign, cbCertForSign)) : null;
                var address = OcspAddress(cert);
                var request = OcspRequest(cert, IssuerInStore(cert), signer).Request.GetEncoded();
                var response = Tsp.Send(address, request, true, "application/ocsp-request");
                try
                {
                    new OcspResp(response);
                }
                catch (Exception ex)
                {
                    throw new StandInException($"{address} sent no OCSP response: {ex.Message}");
                }
                var requestBlock = new NativeBlock();
                var responseBlock = new NativeBlock();
                *ocspReqPtr = requestBlock.Publish(requestBlock.Bytes(request));
                *cbOcspRequest = request.Length;
                *ocspResPtr = responseBlock.Publish(responseBlock.Bytes(response));
                *cbOcspResponse = response.Length;
                return true;
            });
        }

        /// <summary>CMS SignedData (DER) holding the content, by the certificate's key from the store opened with the PIN.</summary>
        private static byte[] SignContent(byte[] content, X509Certificate cert, string pin)
        {
            var key = Issuing.IssuerKey(cert, pin);
            var generator = new CmsSignedDataGenerator();
            generator.AddSignerInfoGenerator(new SignerInfoGeneratorBuilder().Build(Issuing.Signer(key, cert.CertificateStructure.SubjectPublicKeyInfo, null), cert));
            generator.AddCertificate(cert);
            return generator.Generate(new CmsProcessableByteArray(content), true).GetEncoded(Asn1Encodable.Der);
        }

        /// <summary>The content of CMS SignedData with a SignInfo of its first signature in the block (its certificate and
        /// signature value in blocks of their own, the certificate's problems as the last error), or the data itself and 0.</summary>
        private static (byte[] Content, nint SignInfo) SignedContent(byte[] data, NativeBlock block, string what)
        {
            if (data == null) throw new StandInException($"no {what} given");
            Asn1Sequence outer;
            try
            {
                outer = Asn1Sequence.GetInstance(Asn1Object.FromByteArray(data));
            }
            catch (Exception ex)
            {
                throw new StandInException($"not a {what}: {ex.Message}");
            }
            if (outer.Count == 0 || !CmsObjectIdentifiers.SignedData.Equals(outer[0])) return (data, 0);
            var signed = Signed.Parse(data, null);
            if (signed.SignedContent == null) throw new StandInException($"the signed {what} holds no content");
            var content = new MemoryStream();
            signed.SignedContent.Write(content);
            var signer = signed.GetSignerInfos().GetSigners().FirstOrDefault() ?? throw new StandInException($"the signed {what} has no signature");
            var check = Check(signer, signed.GetCertificates().EnumerateMatches(null).ToList());
            foreach (var problem in check.CertProblems) Errors.Add(problem);
            var cert = new NativeBlock();
            var value = new NativeBlock();
            return (content.ToArray(), block.Struct(new SignInfo
            {
                verifyResult = (byte)(check.SignatureOk ? 1 : 0),
                verifyCertificateResult = (byte)(check.CertProblems.Count == 0 ? 1 : 0),
                comment = block.Utf8(check.Comment),
                signatureTime = check.Time.HasValue ? Certs.ToFiletime(check.Time.Value) : default,
                rawSignerCert = check.Cert == null ? 0 : cert.Publish(cert.Bytes(check.Cert)),
                rawSignerCertSize = (uint)(check.Cert?.Length ?? 0),
                rawSignatureValue = value.Publish(value.Bytes(check.Signature)),
                rawSignatureValueSize = (uint)check.Signature.Length,
            }));
        }

        /// <summary>The first http(s) address of the certificate's OCSP responder (AIA extension).</summary>
        private static string OcspAddress(X509Certificate cert)
        {
            var value = cert.CertificateStructure.TbsCertificate.Extensions?.GetExtensionParsedValue(X509Extensions.AuthorityInfoAccess);
            return (value == null ? null : AuthorityInformationAccess.GetInstance(value).GetAccessDescriptions()
                       .Where(d => d.AccessMethod.Equals(AccessDescription.IdADOcsp) && d.AccessLocation.TagNo == GeneralName.UniformResourceIdentifier)
                       .Select(d => ((IAsn1String)d.AccessLocation.Name).GetString())
                       .FirstOrDefault(a => a.StartsWith("http", StringComparison.OrdinalIgnoreCase)))
                   ?? throw new StandInException($"certificate \"{Certs.Describe(cert)}\" names no OCSP responder (no OCSP address in an authority information access extension)");
        }

        /// <summary>An OCSP request for the certificate (SHA-1 CertID, a nonce), signed by the signer certificate's key from
        /// the store when one is given.</summary>
        private static (OcspReq Request, CertificateID Id, byte[] Nonce) OcspRequest(X509Certificate cert, X509Certificate issuer, X509Certificate signer)
        {
            var id = new CertificateID(new AlgorithmIdentifier(OiwObjectIdentifiers.IdSha1, DerNull.Instance), issuer, cert.SerialNumber);
            var nonce = SecureRandom.GetNextBytes(new SecureRandom(), 16);
            var generator = new OcspReqGenerator();
            generator.AddRequest(id);
            generator.SetRequestExtensions(new X509Extensions(new Dictionary<DerObjectIdentifier, X509Extension>
            {
                { OcspObjectIdentifiers.PkixOcspNonce, new X509Extension(false, new DerOctetString(new DerOctetString(nonce).GetEncoded())) },
            }));
            if (signer == null) return (generator.Generate(), id, nonce);
            var keyInfo = signer.CertificateStructure.SubjectPublicKeyInfo;
            var provider = Providers.ForKey(keyInfo)
                           ?? throw new StandInException($"no crypto provider of this library signs with key algorithm {keyInfo.Algorithm.Algorithm.Id}");
            generator.SetRequestorName(new GeneralName(signer.SubjectDN));
            return (generator.Generate(provider.SignatureName, Issuing.IssuerKey(signer, null), new[] { signer }), id, nonce);
        }

        /// <summary>The issuer's CRL for the certificate: with remote the one at its distribution point, else of the
        /// issuer's CRLs kept in the store (NAME = SHA-1 of the issuer name, .crl) the one listing it, else the freshest.
        /// Only CRLs that verify with the issuer's key count.</summary>
        private static X509Crl IssuerCrl(X509Certificate cert, X509Certificate issuer, bool remote)
        {
            if (remote)
            {
                var value = cert.CertificateStructure.TbsCertificate.Extensions?.GetExtensionParsedValue(X509Extensions.CrlDistributionPoints);
                var address = (value == null ? null : CrlDistPoint.GetInstance(value).GetDistributionPoints()
                                  .Select(p => p.DistributionPointName)
                                  .Where(n => n != null && n.Type == DistributionPointName.FullName)
                                  .SelectMany(n => GeneralNames.GetInstance(n.Name).GetNames())
                                  .Where(n => n.TagNo == GeneralName.UniformResourceIdentifier)
                                  .Select(n => ((IAsn1String)n.Name).GetString())
                                  .FirstOrDefault(a => a.StartsWith("http", StringComparison.OrdinalIgnoreCase)))
                              ?? throw new StandInException($"certificate \"{Certs.Describe(cert)}\" has no CRL distribution point with an http address");
                X509Crl crl;
                try
                {
                    crl = new X509CrlParser().ReadCrl(Tsp.Send(address, null, false, null));
                }
                catch (Exception ex) when (ex is not StandInException)
                {
                    throw new StandInException($"{address} sent no CRL: {ex.Message}");
                }
                if (crl == null || !IssuedBy(crl, issuer))
                    throw new StandInException($"the CRL from {address} is not one of issuer \"{Certs.Describe(issuer)}\" (or its signature does not verify)");
                return crl;
            }
            var file = Convert.ToHexString(DigestUtilities.CalculateDigest("SHA-1", cert.IssuerDN.GetDerEncoded())) + ".crl";
            var folders = Directory.Exists(Store.RootFolder) ? Directory.GetDirectories(Store.RootFolder) : new string[0];
            var crls = folders.Select(f => Path.Combine(f, file)).Where(File.Exists)
                .Select(p => new X509CrlParser().ReadCrl(File.ReadAllBytes(p))).Where(c => c != null && IssuedBy(c, issuer)).ToList();
            if (crls.Count == 0) throw new StandInException($"no CRL of issuer \"{Certs.Describe(issuer)}\" is kept in the store");
            return crls.FirstOrDefault(c => c.GetRevokedCertificate(cert.SerialNumber) != null) ?? crls.OrderByDescending(c => c.ThisUpdate).First();
        }

        private static bool IssuedBy(X509Crl crl, X509Certificate issuer)
        {
            try
            {
                return crl.IssuerDN.Equivalent(issuer.SubjectDN, true) && crl.IsSignatureValid(issuer.GetPublicKey());
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
