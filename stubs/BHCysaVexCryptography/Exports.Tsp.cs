// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Time stamps (RFC 3161) and HTTP: CreateTspRequest, SendHttpRequest, ParseTspResponse /
// FreeTspResponseInfoStruct, and the signature time stamp that UpgradeSignedToAdvanced asks a
// time-stamp server for.
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;

namespace BHCysaVexCryptography
{
    /// <summary>
    /// Builds, sends and parses RFC 3161 time-stamp requests with BouncyCastle, and exposes them to
    /// native callers through cdecl entry points. Send makes a POST or GET with the shared
    /// HttpClient (30-second timeout). It turns a blank or non-http(s) address, an unreachable host
    /// (reported with the innermost exception's message) or a non-success status into
    /// StandInException. Stamp asks for the TSA certificate and sends a random nonce of up to 64
    /// bits. It checks the response against its own request and the token against the signer
    /// certificate found in the token. The exports read native buffers inside Errors.Run and return
    /// results allocated in a NativeBlock that the caller frees. ParseTspResponse records a token
    /// that carries no certificate or fails to verify as an error code inside the result instead of
    /// failing. FailBit counts bits from the high bit of the first byte and gives -2 when none is
    /// set.
    /// </summary>
    internal static class Tsp
    {
        /// <summary>Replaced by SetProxy.</summary>
        internal static HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>The body of the answer to a POST (or GET) of the request; a failure names the address.</summary>
        public static byte[] Send(string address, byte[] body, bool isPost, string contentType)
        {
            if (string.IsNullOrWhiteSpace(address)) throw new StandInException("no server address given");
            if (!Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                throw new StandInException($"'{address}' is not an http(s) address");
            using var request = new HttpRequestMessage(isPost ? HttpMethod.Post : HttpMethod.Get, uri);
            if (isPost)
            {
                request.Content = new ByteArrayContent(body ?? Array.Empty<byte>());
                request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            }
            HttpResponseMessage response;
            try
            {
                response = Client.Send(request);
            }
            catch (Exception ex)
            {
                while (ex.InnerException != null) ex = ex.InnerException;
                throw new StandInException($"cannot reach {uri}: {ex.Message}");
            }
            using (response)
            {
                if (!response.IsSuccessStatusCode)
                    throw new StandInException($"{uri} answered HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
                return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>A time-stamp token on the digest from the server, checked against the request and
        /// signed by the TSA certificate it carries.</summary>
        public static TimeStampToken Stamp(string address, string digestOid, byte[] digest)
        {
            var generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            var request = generator.Generate(digestOid, digest, new BigInteger(64, new SecureRandom()));
            var response = new TimeStampResponse(Send(address, request.GetEncoded(), true, "application/timestamp-query"));
            if (response.TimeStampToken == null)
                throw new StandInException($"time-stamp server {address} refused the request (status {response.Status}: {response.GetStatusString()})");
            response.Validate(request);
            var token = response.TimeStampToken;
            token.Validate(SignerCert(token) ?? throw new StandInException($"time-stamp server {address} sent no TSA certificate"));
            return token;
        }

        public static X509Certificate SignerCert(TimeStampToken token) =>
            token.GetCertificates().EnumerateMatches(null).FirstOrDefault(c => token.SignerID.Match(c));

        /// <summary>The first PKIFailureInfo bit set, -2 (PkiFailureInfoNoERROR) for none.</summary>
        public static int FailBit(DerBitString failInfo)
        {
            var bytes = failInfo?.GetBytes() ?? Array.Empty<byte>();
            for (var bit = 0; bit < bytes.Length * 8; bit++)
                if ((bytes[bit / 8] & (0x80 >> (bit % 8))) != 0) return bit;
            return -2;
        }
    }

    internal static unsafe partial class Exports
    {
        /// <summary>bool CreateTspRequest(ref CreateTspReqParam, byte[] data, uint len, ref IntPtr req, out uint len):
        /// a DER TimeStampReq on the digest of the data, freed by FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "CreateTspRequest", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int CreateTspRequest(CreateTspReqParam* param, byte* pbData, uint cbData, nint* tspReqPtr, uint* cbTspReq)
        {
            *cbTspReq = 0;
            return Errors.Run("CreateTspRequest", () =>
            {
                var hashOid = Oids.Parse(NativeBlock.ReadUtf8(param->hashOid), "hash algorithm").Id;
                var digest = DigestUtilities.CalculateDigest(hashOid, NativeBlock.ReadBytes((nint)pbData, cbData) ?? Array.Empty<byte>());
                var generator = new TimeStampRequestGenerator();
                generator.SetCertReq(param->tspCertReq != 0);
                var policy = NativeBlock.ReadUtf8(param->reqPolicy);
                if (!string.IsNullOrEmpty(policy)) generator.SetReqPolicy(Oids.Parse(policy, "request policy"));
                var nonce = NativeBlock.ReadBytes(param->pbNonce, param->cbNonce);
                var request = generator.Generate(hashOid, digest, nonce == null ? null : new BigInteger(1, nonce)).GetEncoded();
                var block = new NativeBlock();
                *tspReqPtr = block.Publish(block.Bytes(request));
                *cbTspReq = (uint)request.Length;
                return true;
            });
        }

        /// <summary>bool SendHttpRequest(bool isPost, LPWStr address, byte[] req, uint len, ref IntPtr resp, out uint len):
        /// the body of the server's answer, freed by FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "SendHttpRequest", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int SendHttpRequest(int isPost, char* address, byte* pbRequest, uint cbRequest, nint* pbResponse, uint* cbResponse)
        {
            *cbResponse = 0;
            return Errors.Run("SendHttpRequest", () =>
            {
                var body = Tsp.Send(address == null ? null : new string(address), NativeBlock.ReadBytes((nint)pbRequest, cbRequest),
                    isPost != 0, "application/octet-stream");
                var block = new NativeBlock();
                *pbResponse = block.Publish(block.Bytes(body));
                *cbResponse = (uint)body.Length;
                return true;
            });
        }

        /// <summary>bool ParseTspResponse(byte[] resp, uint len, ref IntPtr info): a ParseTspResponseInfoStruct
        /// (status, the token's signature check and TSA certificate, the token info), freed by FreeTspResponseInfoStruct.</summary>
        [UnmanagedCallersOnly(EntryPoint = "ParseTspResponse", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int ParseTspResponse(byte* pbTspResponse, uint cbTspResponse, nint* tspInfoPtr)
        {
            return Errors.Run("ParseTspResponse", () =>
            {
                var bytes = NativeBlock.ReadBytes((nint)pbTspResponse, cbTspResponse) ?? throw new StandInException("no time-stamp response given");
                TimeStampResponse response;
                try
                {
                    response = new TimeStampResponse(bytes);
                }
                catch (Exception ex)
                {
                    throw new StandInException($"not a time-stamp response: {ex.Message}");
                }
                var block = new NativeBlock();
                var root = block.Alloc(sizeof(ParseTspResponseInfoStruct));
                var info = (ParseTspResponseInfoStruct*)root;
                var statusText = response.GetStatusString();
                info->tspRespStatusInfo = block.Struct(new TspRespStatusInfoStruct
                {
                    status = response.Status,
                    statusStringCount = statusText == null ? 0 : 1,
                    statusString = statusText == null ? 0 : block.Pointers(new[] { block.Utf8(statusText) }),
                    failInfo = Tsp.FailBit(response.GetFailInfo()),
                });
                var token = response.TimeStampToken;
                if (token != null)
                {
                    var cert = Tsp.SignerCert(token);
                    string problem = null;
                    try
                    {
                        if (cert == null) problem = "the time-stamp token carries no TSA certificate";
                        else token.Validate(cert);
                    }
                    catch (Exception ex)
                    {
                        problem = $"the time-stamp token does not verify: {ex.Message}";
                    }
                    var encoded = cert?.GetEncoded();
                    nint signError = 0;
                    if (problem != null)
                    {
                        var codes = block.Alloc(sizeof(int));
                        *(int*)codes = (int)Errors.Code(problem);
                        signError = block.Struct(new BhErrorInfo { bhCysaVexErrorCode = codes, countBHCysaVexError = 1 });
                    }
                    info->tspRespSignInfo = block.Struct(new TspRespSignInfoStruct
                    {
                        isSignCorrect = (byte)(problem == null ? 1 : 0),
                        pbTspCert = block.Bytes(encoded),
                        cbTspCert = (uint)(encoded?.Length ?? 0),
                        signError = signError,
                    });
                    var tst = token.TimeStampInfo;
                    var imprint = tst.GetMessageImprintDigest();
                    var serial = tst.SerialNumber.ToByteArrayUnsigned();
                    var accuracy = tst.GenTimeAccuracy;
                    info->tspTokenInfo = block.Struct(new TspTokenInfoStruct
                    {
                        version = (uint)tst.TstInfo.Version.IntValueExact,
                        tspMessImprint = block.Struct(new TspMessageImprintStruct
                        {
                            hashAlgorithm = block.Utf8(tst.MessageImprintAlgOid),
                            hashedMessage = block.Bytes(imprint),
                            messageSize = imprint.Length,
                        }),
                        policyOid = block.Utf8(tst.Policy),
                        pbSerialNumber = block.Bytes(serial),
                        cbSerialNumber = (uint)serial.Length,
                        stampTime = Certs.ToFiletime(tst.GenTime),
                        accuracyUsecs = accuracy == null ? 0 : accuracy.Seconds * 1000000L + accuracy.Millis * 1000L + accuracy.Micros,
                    });
                }
                *tspInfoPtr = block.Publish(root);
                return true;
            });
        }

        /// <summary>void FreeTspResponseInfoStruct(ref IntPtr): frees the parsed response and all it points to.</summary>
        [UnmanagedCallersOnly(EntryPoint = "FreeTspResponseInfoStruct", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void FreeTspResponseInfoStruct(nint* tspInfoPtr)
        {
            if (tspInfoPtr == null) return;
            NativeBlock.Free(*tspInfoPtr);
            *tspInfoPtr = 0;
        }
    }
}
