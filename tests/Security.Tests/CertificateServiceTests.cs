/*
 * Exercises the certificate and request endpoints of the key service through the shared
 * StoreFixture, whose Get and Post take an API path (and a body) and return the answer as the
 * given type. The tests expect the fixture's store to hold exactly two certificates: one issued by
 * Test Root CA under UserSerial, and a self-signed one under SelfSerial. They read lists, single
 * certificates and the validity analysis, capture the console output of ShowCertificate, export a
 * PFX and build a certificate request, checking the PFX and the request with openssl through
 * StoreFixture.Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysavex.RalvenorKeyService.Core;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Every class in the Store collection shares one StoreFixture, and xUnit runs them one at a
    /// time. ShowCertificate swaps the process-wide Console.Out and CreateCertRequest counts key
    /// files in the shared store, so both depend on that.
    /// </summary>
    [Collection("Store")]
    public class CertificateServiceTests
    {
        private readonly StoreFixture _store;

        public CertificateServiceTests(StoreFixture store)
        {
            _store = store;
        }

        [Fact]
        public void GetAllCertificatesListsTheStoreWithItsRdnFields()
        {
            var all = _store.Get<List<LtCertificate>>("/api/Certificate/GetAllCertificates");
            // Exactly the two seeded certificates; a certificate added to the fixture's store
            // changes this count and the index used in OneCertificateByIdOrSerial.
            Assert.Equal(2, all.Count);
            // The user certificate is picked by serial, so these checks do not depend on where the
            // user certificate sits in the list.
            var user = all.Single(c => c.SerialNumber == _store.UserSerial);
            Assert.Equal("Ivanov Ivan", user.SubjectInfoCn);
            Assert.Equal("Test Root CA", user.IssuertInfoCn);
            Assert.Equal("770123456789", user.Inn);
            Assert.Equal("1027700123456", user.Ogrn);
            Assert.Equal("12345678901", user.Snils);
            Assert.Equal("770101001", user.Kpp);
            // TimeNotAfter is compared with local time.
            Assert.True(user.TimeNotAfter > DateTime.Now);
        }

        [Fact]
        public void OneCertificateByIdOrSerial()
        {
            var all = _store.Get<List<LtCertificate>>("/api/Certificate/GetAllCertificates");
            var byId = _store.Get<LtCertificate>("/api/Certificate/GetAllCertificates/1");
            // The id in the path is an index into the full list, counted from zero: id 1 gives
            // all[1], the second entry.
            Assert.Equal(all[1].SerialNumber, byId.SerialNumber);
            var bySerial = _store.Get<LtCertificate>("/api/Certificate/GetCertBySerial/" + _store.SelfSerial);
            Assert.Equal("Self Signed User", bySerial.SubjectInfoCn);
            // A serial that is not in the store must come back as null through Get, not as a
            // certificate.
            Assert.Null(_store.Get<LtCertificate>("/api/Certificate/GetCertBySerial/0BADBAD0"));
        }

        [Fact]
        public void QualifyListHoldsOnlyTheIssuedCertificateWithSignTools()
        {
            var qualified = _store.Get<List<LtCertificate>>("/api/Certificate/GetAllQualifyCertificates");
            // Only the CA-issued user certificate is listed; the self-signed one must be left out.
            Assert.Equal(new[] {_store.UserSerial}, qualified.Select(c => c.SerialNumber));
            // its Id is its place in the whole list, as GetAllCertificates/{id} takes it
            Assert.Equal(_store.UserSerial, _store.Get<LtCertificate>("/api/Certificate/GetAllCertificates/" + qualified[0].Id).SerialNumber);
        }

        [Fact]
        public void AnalyseCertificateGivesValidOrTheReasons()
        {
            // The body maps each serial to analyse to an empty string.
            var valid = _store.Post<List<string>>("/api/Certificate/AnalyseCertificate",
                new Dictionary<string, string> {{_store.UserSerial, ""}});
            Assert.Equal(new[] {"Сертификат действителен!"}, valid);
            var reasons = _store.Post<List<string>>("/api/Certificate/AnalyseCertificate",
                new Dictionary<string, string> {{_store.SelfSerial, ""}});
            Assert.NotEmpty(reasons);
            // The self-signed certificate must yield at least one reason, and the validity message
            // must not be among them.
            Assert.DoesNotContain("Сертификат действителен!", reasons);
        }

        [Fact]
        public void ShowCertificateWritesIssuerAndSubject()
        {
            var output = new StringWriter();
            var console = Console.Out;
            // The check below only works if the service writes to this process's Console.Out. The
            // finally restores the writer even when Post throws.
            Console.SetOut(output);
            try
            {
                _store.Post<object>("/api/Certificate/ShowCertificate", new Dictionary<string, string> {{_store.UserSerial, ""}});
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("Test Root CA", output.ToString());
            Assert.Contains("Ivanov Ivan", output.ToString());
        }

        [Fact]
        public void GetPfxExportsTheKeyUnderThePinAndRefusesAWrongPin()
        {
            var user = _store.Get<LtCertificate>("/api/Certificate/GetCertBySerial/" + _store.UserSerial);
            var pfx = _store.Post<PfxResponse>("/api/Certificate/GetPfx",
                new PfxRequest {FileData = user.CertBody, FileName = "user", Pin = "1234"});
            Assert.Equal("user.pfx", pfx.FileName);
            // openssl must open the PFX with the same PIN and find a private key in it, so the
            // export carries the key and not only the certificate.
            var keys = StoreFixture.Run("openssl", "pkcs12 -nocerts -nodes -passin pass:1234", pfx.FileData);
            Assert.Contains("PRIVATE KEY", keys);

            var wrong = _store.Post<PfxResponse>("/api/Certificate/GetPfx",
                new PfxRequest {FileData = user.CertBody, FileName = "user", Pin = "4321"});
            // 4321 is not the key's PIN. The failure comes back inside the PfxResponse, with
            // FileData null and the error in Message, rather than as a failed call.
            Assert.Null(wrong.FileData);
            Assert.Equal("Ошибка при создании pxf контейнера!", wrong.Message);
        }

        [Fact]
        public void CreateCertRequestMakesASignedPkcs10WithTheSubjectAndExtensions()
        {
            var providers = _store.Get<List<string>>("/api/Request/GetCsp");
            // The request below names this provider, so it must be offered.
            Assert.Contains("RSA", providers);
            var response = _store.Post<CertResponse>("/api/Request/CreateCertRequest", new CertRequest
            {
                Csp = "RSA", Cn = "Петров Пётр", C = "RU", Org = "ООО Ромашка", Inn = "500100732259",
                Eku = "1.3.6.1.5.5.7.3.2"
            });
            Assert.True(response.IsOk, response.Message);
            // req -verify checks the request's own signature; -nameopt utf8 prints the Cyrillic
            // names as text, so the Contains checks can match them.
            var text = StoreFixture.Run("openssl", "req -verify -noout -text -nameopt utf8",
                System.Text.Encoding.ASCII.GetBytes(response.Response));
            Assert.Contains("Петров Пётр", text);
            Assert.Contains("500100732259", text);
            // This is how openssl names the EKU 1.3.6.1.5.5.7.3.2 asked for in the request.
            Assert.Contains("TLS Web Client Authentication", text);
            // This extension is not asked for in the request, so the service must add it on its
            // own.
            Assert.Contains("Signing Tool of Subject", text);
            // The generated key is kept as a .key file in the store's REQUEST folder. Single
            // counts every .key there, so another request key left in the shared store fails this
            // test.
            Assert.Single(Directory.GetFiles(Path.Combine(_store.Store, "REQUEST")), f => f.EndsWith(".key"));
        }

        [Fact]
        public void CreateCertRequestAnswersTheControllersMessagesOnMissingFields()
        {
            // Each request lacks one field, and the check is on the exact Message text the
            // controller returns for that field.
            Assert.Equal("Общее имя не может быть пустым!",
                _store.Post<CertResponse>("/api/Request/CreateCertRequest", new CertRequest {Csp = "RSA", C = "RU"}).Message);
            Assert.Equal("Имя криптопровайдера не может быть пустым!",
                _store.Post<CertResponse>("/api/Request/CreateCertRequest", new CertRequest {Cn = "X", C = "RU"}).Message);
        }
    }
}
