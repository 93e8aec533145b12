/*
 * Drives the ClientCore DVCS functions of CORE end to end. Requests are built and signed with the
 * store's MY/user certificate, posted to a TspServer started with --dvcs, and the answers are
 * parsed, checked and rendered as HTML. The constructor uses openssl to make the server's DVCS
 * certificate and the renewal one, once per fixture folder, both signed by the fixture's CA. Other
 * tests take a receipt and attach it to a signature, renew it, or check it against a mismatched
 * request or tampered bytes. Two nested helpers route requests through a counting loopback HTTP
 * proxy.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CYSAVEX.RALMEDEX.ClientCore;
using CYSAVEX.RALMEDEX.ClientCore.Class;
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;
using CYSAVEX.RALMEDEX.ClientCore.Class.DVCS_Parser;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The DVCS client (RFC 3029) against the DVCS part of stubs/TspServer, whose certificate (EKU id-kp-dvcs) the
    /// seeded CA issues. A second such certificate with its key, in the test store folder DVCS, renews receipts
    /// and signs error notices.
    /// </summary>
    [Collection("Store")]
    public class DvcsTests
    {
        /// <summary>
        /// Non-ASCII text and a trailing newline; the imprint checks depend on these exact UTF-8
        /// bytes.
        /// </summary>
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("Протокол №5: data to certify\n");
        private readonly StoreFixture _store;
        private readonly byte[] _user;

        public DvcsTests(StoreFixture store)
        {
            _store = store;
            // The requester's certificate; Request signs with its key under PIN 1234.
            _user = File.ReadAllBytes(Path.Combine(store.Store, "MY", "user.cer"));
            Directory.CreateDirectory(Path.Combine(store.Store, "DVCS"));
            // xUnit builds a new instance for every test, so the certificates are made only when
            // dvcs.pem is missing. Both are made together, so a missing renewed certificate alone
            // is not made again.
            if (!File.Exists(InFolder("dvcs.pem")))
            {
                // The first certificate is served by the stub; the second goes into the store's
                // DVCS folder.
                MakeDvcsCert(InFolder("dvcs"));
                MakeDvcsCert(Path.Combine(store.Store, "DVCS", "renewed"));
            }
        }

        private string InFolder(string name) => Path.Combine(_store.Folder, name);

        private void MakeDvcsCert(string name)
        {
            // The openssl extension file gives each certificate the EKU 1.3.6.1.5.5.7.3.10,
            // id-kp-dvcs.
            File.WriteAllText(InFolder("dvcs.ext"), "extendedKeyUsage=1.3.6.1.5.5.7.3.10\n");
            StoreFixture.Run("openssl", $"genpkey -algorithm EC -pkeyopt ec_paramgen_curve:P-256 -out \"{name}.key\"");
            StoreFixture.Run("openssl", $"req -new -key \"{name}.key\" -subj \"/O=Test DVCS/CN=Test DVCS {Path.GetFileName(name)}\" -out \"{name}.csr\"");
            // The tick count makes the two certificates' serials differ, since each openssl run
            // takes far longer than one tick. The certificates last 30 days.
            StoreFixture.Run("openssl", $"x509 -req -in \"{name}.csr\" -CA \"{_store.CaFile("ca.pem")}\" -CAkey \"{_store.CaFile("ca.key")}\" " +
                                        $"-set_serial {DateTime.UtcNow.Ticks} -days 30 -extfile \"{InFolder("dvcs.ext")}\" -out \"{name}.pem\"");
            // The .cer copy holds the same PEM text; renewed.cer is read in the renewal and
            // error-notice tests.
            File.Copy(name + ".pem", name + ".cer", true);
        }

        private TspServer Server() =>
            new TspServer(null, $"--dvcs \"{InFolder("dvcs.pem")}\" \"{InFolder("dvcs.key")}\" \"{_store.CaFile("ca.pem")}\"");

        /// <summary>A request signed by MY/user (PIN 1234) on the data</summary>
        private byte[] Request(NATIVE.DvcServiceType service, byte[] data)
        {
            // The data is handed over as a blob; the other parts are left null.
            var present = new NATIVE.DvcsReqInDataPresent(NATIVE.DvscDataPresentType.DataPresentBlob, null, data, null, null);
            Assert.True(CORE.ExportCreateDvcRequest(NATIVE.EdsFormat.Cades, present, new System.Security.Cryptography.X509Certificates.X509Certificate(_user),
                service, out var request, false, null, null, "1234"), CORE.GetLastError());
            return request;
        }

        private byte[] Send(TspServer server, byte[] request)
        {
            // The server's Url ends with a slash, so this posts to the stub's /dvcs path.
            Assert.True(CORE.ExportSendHttpRequest(request, out var result, server.Url + "dvcs"), CORE.GetLastError());
            return result;
        }

        private byte[] Signature()
        {
            // The signature must carry its content: the stub's vsd refuses a signed document
            // without it.
            Assert.True(CORE.ExportSignData(Data, _user, "1234", null, NATIVE.CreateEdsFlags.CRYPT_MESSAGE_BARE_CONTENT_OID, out var signed, null),
                CORE.GetLastError());
            return signed;
        }

        [Fact]
        public void EachServiceIsRequestedSentParsedAndViewed()
        {
            // The inputs line up with the types and with the service numbers 1 to 4 that the stub
            // switches on: cpd gets the data, vsd the signature, vpkc the user certificate, ccpd
            // the data.
            var inputs = new[] {Data, Signature(), _user, Data};
            var types = new[] {typeof(Cpd), typeof(Vsd), typeof(Vpkc), typeof(Ccpd)};
            using (var server = Server())
                for (var i = 0; i < 4; i++)
                {
                    // The enum is cast from the loop index, e.g. i = 2 gives service 3, vpkc, with
                    // _user as input.
                    var service = (NATIVE.DvcServiceType) (i + 1);
                    var request = Request(service, inputs[i]);
                    var result = Send(server, request);
                    // The request is passed so the parser can match the response against it.
                    Assert.True(CORE.ExportParseDvcResponse(result, out var receipt, request), CORE.GetLastError());
                    Assert.IsType(types[i], receipt);
                    Assert.True(receipt.GetSIgnatureInfo.VerifyResult && receipt.GetSIgnatureInfo.VerifyCertificateResult);
                    // The receipt is signed by the stub's certificate; the subject reads in the
                    // reverse order of openssl's -subj.
                    Assert.Equal("CN=Test DVCS dvcs, O=Test DVCS", receipt.GetCert().Subject);
                    // The stub sets status 0 only when every check passes, so for vsd and vpkc the
                    // user's signature and certificate must verify against ca.pem.
                    Assert.Equal(0, receipt.GetOkResult.VerifyStatus.Status);

                    // The stub forms the imprint differently for each service: a hash of the
                    // octets, a hash of the DER, or the digest info sent as is. The library must
                    // therefore compute the hash for the given service with SHA-256, the digest
                    // the stub finds in the signed request.
                    Assert.True(CORE.ExportGetDvcsRequestHashValue(inputs[i], null, "2.16.840.1.101.3.4.2.1", false, service, out var hash),
                        CORE.GetLastError());
                    // BitConverter gives "AB-CD"; with the dashes removed this becomes "ABCD", so
                    // the library's hash string must be uppercase hex.
                    Assert.Equal(hash, BitConverter.ToString(receipt.GetOkResult.MessageImprint.HashedMessage).Replace("-", ""));

                    Assert.True(CORE.ExportParseBaseResponseToHtml(receipt, out var html), CORE.GetLastError());
                    html = WebUtility.HtmlDecode(html); // the texts are HTML-encoded
                    // The view embeds a JPEG as a base64 data URI.
                    Assert.Contains("<img src='data:image/jpeg;base64,", html);
                    // The decoded view of a granted receipt must not contain the word "НЕ ".
                    Assert.DoesNotContain("НЕ ", html);
                    if (service == NATIVE.DvcServiceType.Vsd)
                        Assert.Contains("Проверка ЭП на документе", html);
                }
        }

        [Fact]
        public void RequestsGoThroughAProxy()
        {
            using (var server = Server())
            using (var proxy = new Proxy())
            {
                var request = Request(NATIVE.DvcServiceType.Cpd, Data);
                // A malformed proxy URL is refused, and the error names SetProxy.
                Assert.False(CORE.ExportSetProxy("http://[bad", "user", "pass"));
                Assert.Contains("SetProxy", CORE.GetLastError());
                // The proxy setting stays in CORE after this call, so it is cleared in the
                // finally; otherwise later sends would still go to this proxy after it is
                // disposed.
                Assert.True(CORE.ExportSetProxy(proxy.Address, null, null), CORE.GetLastError());
                try
                {
                    var result = Send(server, request);
                    // The request went through the proxy exactly once.
                    Assert.Equal(1, proxy.Count);
                    Assert.True(CORE.ExportParseDvcResponse(result, out var receipt, request), CORE.GetLastError());
                }
                finally
                {
                    CORE.ExportSetProxy("", null, null);
                }

                // This overload takes its own IWebProxy. ThroughProxy is used so the loopback
                // address is not bypassed.
                Assert.True(CORE.ExportSendPostRequest(request, out var posted, server.Url + "dvcs", new ThroughProxy {Address = new Uri("http://" + proxy.Address)},
                    "application/dvcs"), CORE.GetLastError());
                Assert.Equal(2, proxy.Count);
                Assert.IsType<Cpd>(Parse(posted, request));
                Assert.IsType<Cpd>(Parse(Send(server, request), request)); // direct again
                // After the setting is cleared, the direct send leaves the count at 2.
                Assert.Equal(2, proxy.Count);
            }
        }

        private static BaseDvcs Parse(byte[] result, byte[] request)
        {
            // request may be null; the error-notice test parses that way.
            Assert.True(CORE.ExportParseDvcResponse(result, out var receipt, request), CORE.GetLastError());
            return receipt;
        }

        [Fact]
        public void TheReceiptIsAttachedFoundAndMatchedToItsData()
        {
            var signature = Signature();
            byte[] receipt;
            // A vsd receipt, whose imprint is a hash of the signature bytes.
            using (var server = Server())
                receipt = Send(server, Request(NATIVE.DvcServiceType.Vsd, signature));

            // The receipt is added as an attribute to the signature in memory.
            Assert.True(CORE.ExportAddAttrToFile(receipt, signature, out var withReceipt), CORE.GetLastError());
            var file = InFolder("signed-with-receipt.p7s");
            File.WriteAllBytes(file, signature);
            // The file overload rewrites the file in place and must give the same bytes as the
            // in-memory one. The file then holds the receipt, so it is reset before the second
            // signer is added.
            Assert.True(CORE.ExportAddAttrToFile(null, receipt, file), CORE.GetLastError());
            Assert.Equal(withReceipt, File.ReadAllBytes(file));
            // The attribute is looked up by this OID; exactly one must be found, and its value
            // must equal the receipt bytes.
            Assert.True(CORE.ExportGetAttrFromFile(withReceipt, "1.2.840.113549.1.9.16.2.29", out var attrs), CORE.GetLastError());
            Assert.Equal(receipt, Assert.Single(attrs).AttrBuf);
            Assert.True(CORE.ExportVerifyEds(withReceipt, out var list), CORE.GetLastError()); // the signature still verifies
            Assert.True(Assert.Single(list).GetSIgnatureInfo.VerifyResult);

            // with a second signer (the DVCS key, EC) the receipt stays on signature 0
            File.WriteAllBytes(file, signature);
            // openssl adds a second signer to the signature with the DVCS key and certificate.
            StoreFixture.Run("openssl", $"cms -resign -inform DER -in \"{file}\" -signer \"{InFolder("dvcs.pem")}\" -inkey \"{InFolder("dvcs.key")}\" -outform DER -out \"{file}.2\"");
            // The file has two signers now, yet the receipt must be added only once, so Single
            // still holds.
            Assert.True(CORE.ExportAddAttrToFile(receipt, File.ReadAllBytes(file + ".2"), out withReceipt), CORE.GetLastError());
            Assert.True(CORE.ExportGetAttrFromFile(withReceipt, "1.2.840.113549.1.9.16.2.29", out attrs), CORE.GetLastError());
            Assert.Equal(receipt, Assert.Single(attrs).AttrBuf);

            // The receipt matches the signature it certified and not the raw data inside it.
            Assert.True(CORE.ExportCheckCorrespondDataDvc(signature, receipt, out var correspond), CORE.GetLastError());
            Assert.True(correspond);
            Assert.True(CORE.ExportCheckCorrespondDataDvc(Data, receipt, out correspond), CORE.GetLastError());
            Assert.False(correspond);
        }

        [Fact]
        public void AReceiptIsRenewedUnderANewCertificate()
        {
            var request = Request(NATIVE.DvcServiceType.Cpd, Data);
            byte[] receipt;
            using (var server = Server())
                receipt = Send(server, request);
            var renewedCert = File.ReadAllBytes(Path.Combine(_store.Store, "DVCS", "renewed.cer"));
            // The receipt is passed with its length, and the renewed certificate with its length.
            // The per-class summary says the key for this certificate is taken from the store's
            // DVCS folder.
            Assert.True(CORE.ExportProlongationDvc(receipt, (uint) receipt.Length, renewedCert, (uint) renewedCert.Length, null, out var renewed),
                CORE.GetLastError());

            var before = Parse(receipt, request);
            var after = Parse(renewed, request);
            Assert.Equal("CN=Test DVCS renewed, O=Test DVCS", after.GetCert().Subject);
            Assert.True(after.GetSIgnatureInfo.VerifyResult && after.GetSIgnatureInfo.VerifyCertificateResult);
            // Renewal keeps the serial and the imprint; only the signer changes.
            Assert.Equal(before.GetOkResult.ResponseSerial, after.GetOkResult.ResponseSerial);
            Assert.Equal(before.GetOkResult.MessageImprint.HashedMessage, after.GetOkResult.MessageImprint.HashedMessage);
        }

        [Fact]
        public void AResponseToAnotherRequestOrATamperedOneFails()
        {
            var request = Request(NATIVE.DvcServiceType.Cpd, Data);
            byte[] result;
            using (var server = Server())
                result = Send(server, request);

            // A fresh cpd request for the same data carries another nonce, so the response does
            // not belong to it.
            Assert.False(CORE.ExportParseDvcResponse(result, out var receipt, Request(NATIVE.DvcServiceType.Cpd, Data)));
            Assert.Contains("does not answer this request (another nonce)", CORE.GetLastError());
            // A ccpd request (service 4) against a cpd response is refused by service type.
            Assert.False(CORE.ExportParseDvcResponse(result, out receipt, Request(NATIVE.DvcServiceType.Ccpd, Data)));
            Assert.Contains("the request asked for 4", CORE.GetLastError());

            // The signed content is found in the response by a byte search for its first
            // occurrence. One bit in its middle is flipped, so the signature no longer covers the
            // content.
            Assert.True(CORE.ExportGetDataFromSignData(result, out var content), CORE.GetLastError());
            var at = Enumerable.Range(0, result.Length).First(i => result.Skip(i).Take(content.Length).SequenceEqual(content));
            result[at + content.Length / 2] ^= 1;
            Assert.False(CORE.ExportParseDvcResponse(result, out receipt, request));
            Assert.Contains("the signature of the DVCS data does not verify", CORE.GetLastError());
        }

        [Fact]
        public void ErrorNoticesReadBackAsErrorResp()
        {
            var signer = File.ReadAllBytes(Path.Combine(_store.Store, "DVCS", "renewed.cer"));
            // The library builds an error notice for a bad request, with a text and a transaction
            // id, signed by the renewed certificate.
            var notice = SlDvcs.CreateDvcsErorrResponse(NATIVE.EdsFormat.Cades, NATIVE.PkiFailureInfo.PkiFailureInfoBadRequest,
                "Поле <ИНН> не заполнено", "tr-17", signer);
            var error = Assert.IsType<ErrorResp>(Parse(notice, null));
            Assert.True(error.IsErrorResponse());
            Assert.False(error.IsAnonim());
            Assert.Equal("CN=Test DVCS renewed, O=Test DVCS", error.GetCert().Subject);
            Assert.Equal("tr-17", error.GetErrorResult.TransactionId);
            Assert.Equal(NATIVE.PkiFailureInfo.PkiFailureInfoBadRequest, error.GetErrorResult.ErrorInfo.FailInfo);
            // The library prefixes the status text with "Клиент: ".
            Assert.Equal("Клиент: Поле <ИНН> не заполнено", Assert.Single(error.GetErrorResult.ErrorInfo.StatusString));
            Assert.True(CORE.ExportParseBaseResponseToHtml(error, out var html), CORE.GetLastError());
            Assert.Contains("Ошибка!", html);
            // The raw view holds the text HTML-encoded, so "<ИНН>" appears only after decoding.
            Assert.DoesNotContain("<ИНН>", html);
            Assert.Contains("Клиент: Поле <ИНН> не заполнено", WebUtility.HtmlDecode(html));

            using (var server = Server()) // the server's notice on what is no request
                error = Assert.IsType<ErrorResp>(Parse(Send(server, Data), null));
            Assert.Equal(NATIVE.PkiFailureInfo.PkiFailureInfoBadDataFormat, error.GetErrorResult.ErrorInfo.FailInfo);
        }

        /// <summary>Mono's WebProxy never proxies a loopback address: this one always does</summary>
        private sealed class ThroughProxy : IWebProxy
        {
            /// <summary>
            /// The URI of the proxy that every request is sent to.
            /// </summary>
            public Uri Address;
            public ICredentials Credentials { get; set; }
            /// <summary>
            /// Every destination goes through Address, loopback included.
            /// </summary>
            public Uri GetProxy(Uri destination) => Address;
            public bool IsBypassed(Uri host) => false;
        }

        /// <summary>An HTTP proxy on a free loopback port: forwards each request to its absolute URI and counts them.</summary>
        private sealed class Proxy : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port; Address reads the real port from the
            /// endpoint once Start has run.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            private int _count;
            public int Count => _count;
            public string Address => "127.0.0.1:" + ((IPEndPoint) _listener.LocalEndpoint).Port;

            public Proxy()
            {
                _listener.Start();
                // Connections are served one at a time on a background task until Dispose stops
                // the listener.
                Task.Run(() =>
                {
                    while (true)
                        using (var client = _listener.AcceptTcpClient())
                        using (var stream = client.GetStream())
                            Forward(stream);
                });
            }

            private void Forward(NetworkStream stream)
            {
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char) stream.ReadByte());
                var lines = head.ToString().Split(new[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries);
                // The client waits for 100 Continue before sending the body; 25 is the length of
                // that reply.
                if (lines.Any(l => l.StartsWith("Expect:", StringComparison.OrdinalIgnoreCase)))
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), 0, 25);
                // The value follows the 15 characters of "Content-Length:"; without the header the
                // body is empty.
                var length = lines.Where(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    .Select(l => int.Parse(l.Substring(15).Trim())).FirstOrDefault();
                var body = new byte[length];
                // Read may return fewer bytes than asked for, so it loops until the whole body is
                // in.
                for (var read = 0; read < length;) read += stream.Read(body, read, length - read);
                byte[] answer;
                using (var http = new HttpClient(new HttpClientHandler {UseProxy = false}))
                    answer = http.PostAsync(lines[0].Split(' ')[1], new ByteArrayContent(body)).Result.Content.ReadAsByteArrayAsync().Result;
                // Only forwarded requests are counted.
                Interlocked.Increment(ref _count);
                // Connection: close with an exact length ends the exchange; the using blocks then
                // close the socket.
                var status = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {answer.Length}\r\nConnection: close\r\n\r\n");
                stream.Write(status, 0, status.Length);
                stream.Write(answer, 0, answer.Length);
            }

            public void Dispose() => _listener.Stop();
        }
    }
}
