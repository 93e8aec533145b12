/*
 * Serves certificate lookups over Web API, handing each action to a fresh LtCertificate instance,
 * one per call or one per JSON key. Most actions run the blocking lookup on a thread-pool task
 * with Task.Factory.StartNew and await it. Input arrives in three ways: as route values, as the
 * property names of a posted JSON object, or, for GetPfx, as a raw JSON body read by hand. The
 * actions share no state.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using static CYSAVEX.RALMEDEX.ClientCore.Class.NATIVE;
using Cysavex.RalvenorKeyService.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cysavex.RalvenorKeyService.Controllers
{
    public class CertificateController : ApiController
    {
        /// <summary>
        /// The {id:int} constraint admits only integer segments, so this action reaches the int
        /// overload of GetCertificateById, while GetCertBySerial passes a string to the other
        /// overload.
        /// </summary>
        [HttpGet, HttpPost]
        [Route("GetAllCertificates/{id:int}")]
        public async System.Threading.Tasks.Task<LtCertificate> GetAllCertificates(int id)
        {
            return
                await System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    var cert = new LtCertificate();
                    return cert.GetCertificateById(id);
                });
        }

        [HttpGet, HttpPost]
        [Route("GetCertBySerial/{id}")]
        public async System.Threading.Tasks.Task<LtCertificate> GetCertBySerial(string id)
        {
            return
                await System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    var cert = new LtCertificate();
                    return cert.GetCertificateById(id);
                });
        }

        /// <summary>
        /// This action has no Route attribute. It differs from GetAllQualifyCertificates only in
        /// passing false to GetAllCerts, where that action passes true.
        /// </summary>
        [HttpGet, HttpPost]
        public async System.Threading.Tasks.Task<IEnumerable<LtCertificate>> GetAllCertificates()
        {
            return
                await System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    var cert = new LtCertificate();
                    return cert.GetAllCerts(false);
                });
        }

        [HttpGet, HttpPost]
        public async System.Threading.Tasks.Task<IEnumerable<LtCertificate>> GetAllQualifyCertificates()
        {
            return
                await System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    var cert = new LtCertificate();
                    return cert.GetAllCerts(true);
                });
        }

        /// <summary>
        /// Each property name of the posted object is used as a certificate id, and both text forms
        /// go to the console. A missing certificate prints empty lines because of the
        /// null-conditional, and nothing is returned to the client.
        /// </summary>
        [HttpGet, HttpPost]
        public void ShowCertificate(JObject o)
        {
            foreach (var jToken in o)
            {
                var cert = new LtCertificate();
                X509CertEx certEx = cert.GetCertificateExById(jToken.Key);
                Console.WriteLine(certEx?.IsFullStr);
                Console.WriteLine(certEx?.SbFullStr);
            }
        }

        [HttpGet, HttpPost]
        public async System.Threading.Tasks.Task<List<string>> AnalyseCertificate(JObject o)
        {
            return
                await System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    // The loop returns on its first pass, so only the first property name is
                    // analysed. An empty object reaches the null return.
                    foreach (var jToken in o)
                    {
                        var cert = new LtCertificate();

                        return cert.AnalyseCert(jToken.Key);
                    }

                    return null;
                });
        }

        [HttpGet, HttpPost]
        public async System.Threading.Tasks.Task<PfxResponse> GetPfx()
        {
            return
                await System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    // The body is read synchronously inside the task and decoded as UTF-8 JSON.
                    // There is no catch, so a bad body or a failing GetPfx surfaces as an
                    // exception.
                    var req = Request.Content.ReadAsByteArrayAsync().Result;

                    var request =
                        JsonConvert.DeserializeObject<PfxRequest>(System.Text.Encoding.UTF8.GetString(req));
                    return new LtCertificate().GetPfx(request);
                });
        }
    }
}
