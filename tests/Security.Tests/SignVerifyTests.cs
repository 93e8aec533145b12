/*
 * Signs and verifies data both through the fixture's Web API and through CORE directly, and
 * defines TspServer, which runs the time-stamp server as a child process. The HTTP helpers post
 * JSON to /api/Sign/Upload and /api/Verify/Upload. The verification text comes back HTML-encoded
 * and is decoded before the Russian verdict phrases are searched. The tests cover attached and
 * detached signatures, a CMS with two signers where one fails, a tampered byte, and an advanced
 * signature with comment and time stamp that openssl checks too. They also cover the controllers'
 * validation messages and the time-stamp probe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CYSAVEX.RALMEDEX.ClientCore;
using CYSAVEX.RALMEDEX.ClientCore.Class;
using Cysavex.RalvenorKeyService.Core;
using Xunit;

namespace Security.Tests
{
    [Collection("Store")]
    public class SignVerifyTests
    {
        /// <summary>
        /// Non-ASCII content. The tamper test looks for these exact UTF-8 bytes inside the attached
        /// signature.
        /// </summary>
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("Договор №17: data to sign\n");
        private readonly StoreFixture _store;

        public SignVerifyTests(StoreFixture store)
        {
            _store = store;
        }

        /// <summary>
        /// Posts the default Data as base64 unless data is given. An empty string is passed through
        /// as is, unlike null.
        /// </summary>
        private SignResponse Sign(string serial, int flag, string data = null) =>
            _store.Post<SignResponse>("/api/Sign/Upload", new SignRequest
                {Serial = serial, FileData = data ?? Convert.ToBase64String(Data), FileName = "doc.txt", Flag = flag});

        private VerifyResponse Verify(byte[] signed, byte[] data = null)
        {
            var response = _store.Post<VerifyResponse>("/api/Verify/Upload", new VerifyRequest
                {FileData = Convert.ToBase64String(signed), DfileData = data == null ? null : Convert.ToBase64String(data)});
            // The result is HTML, so entities are decoded before the plain-text Contains checks.
            response.VerifyResult = WebUtility.HtmlDecode(response.VerifyResult);
            return response;
        }

        [Fact]
        public void SignUploadThenVerifyUploadAttachedAndDetached()
        {
            // Flag 0 with the self-signed certificate; the result is verified with no separate
            // data, as an attached signature.
            var attached = Verify(Convert.FromBase64String(Sign(_store.SelfSerial, 0).SignedFile));
            Assert.Contains("ПОДТВЕРЖДЕНА", attached.VerifyResult);
            // "ПОДТВЕРЖДЕНА" is a substring of "НЕ ПОДТВЕРЖДЕНА", so this negative check is what
            // tells a confirmed signature from a failed one.
            Assert.DoesNotContain("НЕ ПОДТВЕРЖДЕНА", attached.VerifyResult);
            // The signature is confirmed, but the certificate is reported invalid because its root
            // is not trusted, so VerifyStatus is false.
            Assert.Contains("НЕ ДЕЙСТВИТЕЛЕН", attached.VerifyResult);
            Assert.Contains("root certificate \"Self Signed User\" is not trusted", attached.VerifyResult);
            Assert.False(attached.VerifyStatus);

            // detached, signer named by its key id
            var detached = Verify(Convert.FromBase64String(Sign(_store.SelfSerial, 3).SignedFile), Data);
            Assert.Contains("ПОДТВЕРЖДЕНА", detached.VerifyResult);
            Assert.DoesNotContain("НЕ ПОДТВЕРЖДЕНА", detached.VerifyResult);
        }

        [Fact]
        public void ADocumentWithOneFailingSignatureOfTwoFails()
        {
            // MY/self (root not trusted), then MY/user (chain to ROOT) signs it again
            var self = Path.Combine(_store.Folder, "two-signers.p7s");
            // The file goes to disk because openssl cms -resign reads a file. It writes a second
            // file, ending .2, with the user certificate added as a signer.
            File.WriteAllBytes(self, Convert.FromBase64String(Sign(_store.SelfSerial, 0).SignedFile));
            StoreFixture.Run("openssl", $"cms -resign -inform DER -in \"{self}\" -signer \"{Path.Combine(_store.Store, "MY", "user.cer")}\" " +
                                        $"-inkey \"{Path.Combine(_store.Store, "MY", "user.key")}\" -passin pass:1234 -outform DER -out \"{self}.2\"");
            var both = Verify(File.ReadAllBytes(self + ".2"));
            // At least one signer shows as ok in the HTML, yet the overall status is false because
            // the self-signed one fails.
            Assert.Contains("<span class='ok'>", both.VerifyResult);
            Assert.False(both.VerifyStatus);
        }

        [Fact]
        public void AChangedByteFailsTheSignature()
        {
            var attached = Convert.FromBase64String(Sign(_store.SelfSerial, 0).SignedFile);
            // Finds the first offset where all of Data appears in the DER, i.e. the embedded
            // content. First throws if the content is not stored byte for byte.
            var at = Enumerable.Range(0, attached.Length).First(i => attached.Skip(i).Take(Data.Length).SequenceEqual(Data));
            attached[at + 5] ^= 1; // a byte of the signed content
            Assert.Contains("НЕ ПОДТВЕРЖДЕНА", Verify(attached).VerifyResult);

            // A flag 1 signature, checked against different bytes, must not be confirmed.
            var detached = Convert.FromBase64String(Sign(_store.SelfSerial, 1).SignedFile);
            Assert.Contains("НЕ ПОДТВЕРЖДЕНА", Verify(detached, Encoding.UTF8.GetBytes("other data")).VerifyResult);
        }

        [Fact]
        public void AdvancedSignatureCarriesCommentTimeStampAndATrustedChain()
        {
            var cert = File.ReadAllBytes(Path.Combine(_store.Store, "MY", "user.cer"));
            byte[] signed;
            // The time-stamp process lives only while signing. Verification afterwards reads the
            // stamp embedded in the signature.
            using (var tsp = new TspServer())
                Assert.True(CORE.ExportSignData(Data, cert, "1234", "Комментарий к подписи", NATIVE.CreateEdsFlags.CMSG_DETACHED_FLAG,
                    out signed, tsp.Url, true), CORE.GetLastError());

            // The signature is detached, so Data is passed again for verification.
            Assert.True(CORE.ExportVerifyEds(signed, out var list, true, Data), CORE.GetLastError());
            var info = Assert.Single(list).GetSIgnatureInfo;
            Assert.True(info.VerifyResult);
            Assert.True(info.VerifyCertificateResult);
            Assert.True(info.IsTimeStampIncluded && info.IsAdvanced);
            Assert.Equal("Комментарий к подписи", info.Comment);
            // The signing time must lie between five minutes before and one minute after now.
            Assert.InRange(info.SignatureDate, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(1));

            var content = Path.Combine(_store.Folder, "signed.txt");
            File.WriteAllBytes(content, Data);
            // openssl reads the CMS from stdin through Run's input. -binary keeps the content
            // bytes as they are, and -purpose any lifts the certificate purpose restriction.
            Assert.Contains("Verification successful", StoreFixture.Run("openssl",
                $"cms -verify -binary -inform DER -content \"{content}\" -CAfile \"{_store.CaFile("ca.pem")}\" -purpose any -out /dev/null", signed));
        }

        [Fact]
        public void SignUploadAnswersTheControllersMessages()
        {
            // Each call trips one controller check: an empty serial, empty file data, or an
            // unknown serial.
            Assert.Equal("Серийный номер не может быть пустым!", Sign("", 0).Message);
            Assert.Equal("Файл не может быть пустым!", Sign(_store.SelfSerial, 0, "").Message);
            Assert.Equal("Сертификат подписчика не найден!", Sign("0BADBAD0", 0).Message);
            // Omitting FileData (null) gives a different message from an empty string.
            var noData = _store.Post<SignResponse>("/api/Sign/Upload", new SignRequest {Serial = _store.SelfSerial});
            Assert.Equal("Необходимо выбрать документ для подписи!", noData.Message);
        }

        [Fact]
        public void VerifyTspAnswersTheTsaCertificateDatesOrTheError()
        {
            using (var tsp = new TspServer())
            {
                // The body is a dictionary whose single key is the TSA address.
                var answer = _store.Post<string>("/api/Tools/VerifyTsp", new System.Collections.Generic.Dictionary<string, string> {{tsp.Url, ""}});
                Assert.Matches("^Служба работоспособна с .+ до .+!$", answer);
            }
            // A fresh free address has no listener, so the probe fails with this message.
            Assert.Equal("Ошибка получения штампа времени!",
                _store.Post<string>("/api/Tools/VerifyTsp", new System.Collections.Generic.Dictionary<string, string> {{TspServer.FreeUrl(), ""}}));
        }
    }

    /// <summary>The time-stamp server stand-in (stubs/TspServer) on a free loopback port, for one test.</summary>
    internal sealed class TspServer : IDisposable
    {
        private readonly Process _process;
        public string Url { get; }

        /// <param name="url">the address to listen on (a free one when null)</param>
        /// <param name="arguments">further arguments, e.g. "--ocsp ca.pem ca.key revoked.crl"</param>
        public TspServer(string url = null, string arguments = "")
        {
            // A null url picks a free loopback address; RevocationTests passes a fixed one because
            // its certificates embed it.
            Url = url ?? FreeUrl();
            // The server DLL is located relative to the test binaries' folder.
            var dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/TspServer/bin/Debug/net10.0/TspServer.dll");
            // The port is the first argument, and any extra arguments follow it.
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.GetFullPath(dll)}\" {new Uri(Url).Port} {arguments}")
                {UseShellExecute = false, RedirectStandardOutput = true});
            Assert.StartsWith("TspServer on", _process.StandardOutput.ReadLine()); // written once it listens
        }

        /// <summary>
        /// Binds port 0 so the OS picks a free port, then releases it. The port is only known to be
        /// free at that moment.
        /// </summary>
        public static string FreeUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        public void Dispose()
        {
            // Kill, then wait, so the port is released before the next test starts a server.
            _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
