// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Entry points of a time-stamp and an OCSP service: CreateTimeStampResp (RFC 3161), CreateOcspResponse
// (RFC 6960), ParseOcspRequest / FreeOcspRequestInfo and GetCertReference / FreeCertReferenceInfo. The
// responder's key is found as an issuer's key is (Exports.Issuing.cs) and opened with the PIN.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace BHCysaVexCryptography
{
    internal static unsafe partial class Exports
    {
        /// <summary>
        /// bool CreateTimeStampResp(byte[] req, uint len, ref CreateTspInfo, ref IntPtr resp, out uint len): a
        /// TimeStampResp for the request, signed by the TSA certificate's key (the certificate must carry the
        /// critical time-stamping EKU). A request that parses but asks for a hash algorithm not in
        /// supportHashAlgs (all known ones when the list is empty), or another policy, gets the RFC 3161
        /// rejection (status rejection, failInfo badAlg / unacceptedPolicy) and the call succeeds; a request that
        /// does not parse fails with the reason. DER, freed by FreePtrMemory.
        /// </summary>
        [UnmanagedCallersOnly(EntryPoint = "CreateTimeStampResp", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int CreateTimeStampResp(byte* tspReq, uint tspReqSize, CreateTspInfo* info, nint* tsRespPtr, uint* cbTsResp)
        {
            *cbTsResp = 0;
            return Errors.Run("CreateTimeStampResp", () =>
            {
                TimeStampRequest request;
                try
                {
                    request = new TimeStampRequest(NativeBlock.ReadBytes((nint)tspReq, tspReqSize) ?? throw new StandInException("no data"));
                }
                catch (Exception ex)
                {
                    throw new StandInException($"not a time-stamp request: {ex.Message}");
                }
                var cert = Certs.Parse(NativeBlock.ReadBytes(info->pbCert, info->cbCert));
                var keyInfo = cert.CertificateStructure.SubjectPublicKeyInfo;
                var provider = Providers.ForKey(keyInfo)
                               ?? throw new StandInException($"no crypto provider of this library signs with key algorithm {keyInfo.Algorithm.Algorithm.Id}");
                var key = Issuing.IssuerKey(cert, NativeBlock.ReadUtf8(info->pinCode));
                var policy = NativeBlock.ReadUtf8(info->policyOid);
                var hashes = new List<string>();
                for (var i = 0; info->supportHashAlgs != 0 && i < info->supportHashAlgsCount; i++)
                    hashes.Add(Oids.Parse(NativeBlock.ReadUtf8(((nint*)info->supportHashAlgs)[i]), "hash algorithm").Id);

                var signerInfo = new SignerInfoGeneratorBuilder().Build(provider.Signer(key), cert);
                var tokens = new TimeStampTokenGenerator(signerInfo, Asn1DigestFactory.Get(new DerObjectIdentifier(provider.HashOid)),
                    string.IsNullOrEmpty(policy) ? null : Oids.Parse(policy, "time-stamp policy"), true);
                tokens.SetCertificates(CollectionUtilities.CreateStore(new[] { cert }));
                var micros = info->accuracyUsecs;
                if (micros < 0) throw new StandInException("the accuracy is negative");
                tokens.SetAccuracySeconds((int)(micros / 1000000));
                tokens.SetAccuracyMillis((int)(micros / 1000 % 1000));
                tokens.SetAccuracyMicros((int)(micros % 1000));
                var responses = new TimeStampResponseGenerator(tokens, hashes.Count > 0 ? hashes : TspAlgorithms.Allowed,
                    string.IsNullOrEmpty(policy) ? null : new List<string> { policy });
                var stampTime = info->stampTime.HighDateTime == 0 && info->stampTime.LowDateTime == 0
                    ? DateTime.UtcNow : Issuing.FromFiletime(info->stampTime);
                var response = responses.Generate(request, Issuing.Serial(info->pbSerialNumber, info->cbSerialNumber), stampTime);
                *tsRespPtr = Issuing.Publish(response.GetEncoded(), cbTsResp);
                return true;
            });
        }

        /// <summary>
        /// bool CreateOcspResponse(int status, ref OcspCertInfo, ref OcspVerifyResults, ref IntPtr resp, out uint len):
        /// an OCSPResponse. A status other than successful gives that bare status. Otherwise a BasicOCSPResponse
        /// signed by the server certificate's key (responder ID by name) with one SingleResponse a result; with
        /// no results, one for the server's own certificate (good within its validity, else unknown; its issuer
        /// is looked up in the store). DER, freed by FreePtrMemory.
        /// </summary>
        [UnmanagedCallersOnly(EntryPoint = "CreateOcspResponse", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int CreateOcspResponse(int respStatus, OcspCertInfo* ocspCertInfo, OcspVerifyResults* results, nint* ocspRespPtr, uint* cbOcspResp)
        {
            *cbOcspResp = 0;
            return Errors.Run("CreateOcspResponse", () =>
            {
                if (!new[] { 0, 1, 2, 3, 5, 6 }.Contains(respStatus)) throw new StandInException($"{respStatus} is no OCSP response status");
                if (respStatus != OcspRespStatus.Successful)
                {
                    *ocspRespPtr = Issuing.Publish(new OCSPRespGenerator().Generate(respStatus, null).GetEncoded(), cbOcspResp);
                    return true;
                }
                var cert = Certs.Parse(NativeBlock.ReadBytes(ocspCertInfo->pbOcspCert, ocspCertInfo->cbOcspCert));
                var key = Issuing.IssuerKey(cert, NativeBlock.ReadUtf8(ocspCertInfo->pinCode));
                var now = DateTime.UtcNow;
                var generator = new BasicOcspRespGenerator(new RespID(cert.SubjectDN));
                for (var i = 0; results->ocspVerifyResults != 0 && i < results->resultCount; i++)
                {
                    var result = *(OcspVerifyResult*)((nint*)results->ocspVerifyResults)[i];
                    if (result.certId == 0 || result.certStatus == 0) throw new StandInException($"result {i + 1} has no certificate ID or no status");
                    var id = *(CertForOcspVerifyInfo*)result.certId;
                    var serial = NativeBlock.ReadBytes(id.pbSerialNumber, id.cbSerialNumber) ?? throw new StandInException($"result {i + 1} has no serial number");
                    var nameHash = NativeBlock.ReadBytes(id.pbIssuerNameHash, id.cbIssuerNameHash) ?? throw new StandInException($"result {i + 1} has no issuer name hash");
                    var keyHash = NativeBlock.ReadBytes(id.pbIssuerKeyHash, id.cbIssuerKeyHash) ?? throw new StandInException($"result {i + 1} has no issuer key hash");
                    var hashOid = NativeBlock.ReadUtf8(id.hashOid);
                    var certId = new CertificateID(new CertID(
                        new AlgorithmIdentifier(string.IsNullOrEmpty(hashOid) ? Org.BouncyCastle.Asn1.Oiw.OiwObjectIdentifiers.IdSha1 : Oids.Parse(hashOid, "hash algorithm"), DerNull.Instance),
                        new DerOctetString(nameHash), new DerOctetString(keyHash), new DerInteger(new BigInteger(1, serial))));
                    var status = *(OcspVerifyCertStatusStruct*)result.certStatus;
                    CertificateStatus certStatus;
                    switch (status.certStatus)
                    {
                        case 1:
                            certStatus = CertificateStatus.Good;
                            break;
                        case 2:
                            if (status.revokedInfo == 0) throw new StandInException($"result {i + 1} is revoked but has no revocation date and reason");
                            var revoked = *(OcspRevokedInfoStruct*)status.revokedInfo;
                            certStatus = new RevokedStatus(Issuing.FromFiletime(revoked.revokationDate), revoked.revokeReason);
                            break;
                        case 3:
                            certStatus = new UnknownStatus();
                            break;
                        default:
                            throw new StandInException($"result {i + 1}: {status.certStatus} is no certificate status (1 good, 2 revoked, 3 unknown)");
                    }
                    generator.AddResponse(certId, certStatus, now, null, null);
                }
                if (results->resultCount == 0 || results->ocspVerifyResults == 0)
                {
                    var issuer = IssuerInStore(cert);
                    var valid = now >= cert.NotBefore && now <= cert.NotAfter;
                    generator.AddResponse(new CertificateID(CertificateID.HashSha1, issuer, cert.SerialNumber), valid ? CertificateStatus.Good : new UnknownStatus());
                }
                var basic = generator.Generate(Issuing.Signer(key, cert.CertificateStructure.SubjectPublicKeyInfo, null), new[] { cert }, now);
                *ocspRespPtr = Issuing.Publish(new OCSPRespGenerator().Generate(OcspRespStatus.Successful, basic).GetEncoded(), cbOcspResp);
                return true;
            });
        }

        /// <summary>The issuer of a certificate: itself when self-signed, else a certificate of any store folder
        /// with its issuer's name whose key verifies it.</summary>
        private static X509Certificate IssuerInStore(X509Certificate cert)
        {
            bool SignedBy(X509Certificate issuer)
            {
                try
                {
                    cert.Verify(issuer.GetPublicKey());
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            if (Certs.IsSelfIssued(cert) && SignedBy(cert)) return cert;
            var folders = Directory.Exists(Store.RootFolder) ? Directory.GetDirectories(Store.RootFolder) : new string[0];
            return folders.SelectMany(f => Store.List(Path.GetFileName(f))).Select(e => e.Cert)
                       .FirstOrDefault(c => c.SubjectDN.Equivalent(cert.IssuerDN, true) && SignedBy(c))
                   ?? throw new StandInException($"issuer certificate \"{cert.IssuerDN}\" of \"{Certs.Describe(cert)}\" not found in the store");
        }

        /// <summary>
        /// bool ParseOcspRequest(byte[] req, uint len, ref IntPtr info): the CertIDs of an OCSP request as an
        /// OcspRequestInfoStruct; for a signed request verifyInfo holds the signer certificate and status 0 when
        /// the signature verifies with it, 1 when it does not. Freed by FreeOcspRequestInfo.
        /// </summary>
        [UnmanagedCallersOnly(EntryPoint = "ParseOcspRequest", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int ParseOcspRequest(byte* pbOcspRequest, uint cbOcspRequest, nint* ocspRequestInfo)
        {
            return Errors.Run("ParseOcspRequest", () =>
            {
                OcspReq request;
                Req[] items;
                try
                {
                    request = new OcspReq(NativeBlock.ReadBytes((nint)pbOcspRequest, cbOcspRequest) ?? throw new StandInException("no data"));
                    items = request.GetRequestList();
                }
                catch (Exception ex)
                {
                    throw new StandInException($"not an OCSP request: {ex.Message}");
                }
                var block = new NativeBlock();
                var root = block.Alloc(sizeof(OcspRequestInfoStruct));
                var ids = items.Select(r =>
                {
                    var id = r.GetCertID();
                    var serial = id.SerialNumber.ToByteArrayUnsigned();
                    var nameHash = id.GetIssuerNameHash();
                    var keyHash = id.GetIssuerKeyHash();
                    return block.Struct(new CertForOcspVerifyInfo
                    {
                        pbSerialNumber = block.Bytes(serial),
                        cbSerialNumber = serial.Length,
                        hashOid = block.Utf8(id.HashAlgOid),
                        pbIssuerNameHash = block.Bytes(nameHash),
                        cbIssuerNameHash = nameHash.Length,
                        pbIssuerKeyHash = block.Bytes(keyHash),
                        cbIssuerKeyHash = keyHash.Length,
                    });
                }).ToList();
                var info = (OcspRequestInfoStruct*)root;
                info->certsInfo = block.Pointers(ids);
                info->certsCount = ids.Count;
                if (request.IsSigned)
                {
                    var signer = request.GetCerts()?.FirstOrDefault();
                    bool verified;
                    try
                    {
                        verified = signer != null && request.Verify(signer.GetPublicKey());
                    }
                    catch (Exception)
                    {
                        verified = false;
                    }
                    var encoded = signer?.GetEncoded();
                    info->verifyInfo = block.Struct(new VerifySignedOcspRequestInfo
                    {
                        status = verified ? 0 : 1,
                        requestorSignerCert = block.Bytes(encoded),
                        signerCertSize = encoded?.Length ?? 0,
                    });
                }
                *ocspRequestInfo = block.Publish(root);
                return true;
            });
        }

        [UnmanagedCallersOnly(EntryPoint = "FreeOcspRequestInfo", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void FreeOcspRequestInfo(nint* ocspRequestInfo)
        {
            if (ocspRequestInfo == null) return;
            NativeBlock.Free(*ocspRequestInfo);
            *ocspRequestInfo = 0;
        }

        /// <summary>
        /// bool GetCertReference(byte[] cert, uint len, IntPtr hashOid /*Ansi, 0 = SHA-1*/, ref IntPtr info): the
        /// hashes of the certificate's subject name and public key that an OCSP CertID of a certificate it
        /// issued holds, as CertIdHashValues, freed by FreeCertReferenceInfo.
        /// </summary>
        [UnmanagedCallersOnly(EntryPoint = "GetCertReference", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int GetCertReference(byte* pbCert, uint cbCert, nint hashOid, nint* certIdHashPtr)
        {
            return Errors.Run("GetCertReference", () =>
            {
                var cert = Certs.Parse(NativeBlock.ReadBytes((nint)pbCert, cbCert));
                var oid = NativeBlock.ReadUtf8(hashOid);
                CertificateID id;
                try
                {
                    id = new CertificateID(string.IsNullOrEmpty(oid) ? CertificateID.HashSha1 : Oids.Parse(oid, "hash algorithm").Id, cert, BigInteger.One);
                }
                catch (Exception ex) when (ex is not StandInException)
                {
                    throw new StandInException($"cannot hash with {oid}: {ex.Message}");
                }
                var nameHash = id.GetIssuerNameHash();
                var keyHash = id.GetIssuerKeyHash();
                var block = new NativeBlock();
                *certIdHashPtr = block.Publish(block.Struct(new CertIdHashValues
                {
                    pbNameHash = block.Bytes(nameHash),
                    cbNameHash = nameHash.Length,
                    pbKeyHash = block.Bytes(keyHash),
                    cbKeyHash = keyHash.Length,
                }));
                return true;
            });
        }

        [UnmanagedCallersOnly(EntryPoint = "FreeCertReferenceInfo", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void FreeCertReferenceInfo(nint* certIdHashPtr)
        {
            if (certIdHashPtr == null) return;
            NativeBlock.Free(*certIdHashPtr);
            *certIdHashPtr = 0;
        }
    }
}
