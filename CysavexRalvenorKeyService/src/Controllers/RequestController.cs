/*
 * Builds a certificate signing request from a JSON body and lists the available cryptographic
 * providers. CreateCertRequest validates the body, then assembles the extension settings, the
 * subject name structure and the key parameters. It passes all three to
 * CORE.ExportCreateCertRequest and wraps the resulting request text in a CertResponse. Upload only
 * runs CreateCertRequest on a thread-pool task. Any failure, including a validation failure, comes
 * back as a CertResponse with IsOk false.
 */
using System.Collections.Generic;
using System.Web.Http;
using CYSAVEX.RALMEDEX.ClientCore;
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;
using static CYSAVEX.RALMEDEX.ClientCore.Class.NATIVE;
using Cysavex.RalvenorKeyService.Core;
using Newtonsoft.Json;

namespace Cysavex.RalvenorKeyService.Controllers
{
    public class RequestController : ApiController
    {
        /// <summary>
        /// This key length is shifted into the upper 16 bits of the key flags built in
        /// CreateCertRequest.
        /// </summary>
        private const uint KeySize = 512u;

        [HttpGet, HttpPost]
        public async System.Threading.Tasks.Task<List<string>> GetCsp()
        {
            return await System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                List<string> providers;
                // A failed enumeration returns null rather than an empty list.
                return CORE.ExportGetCryptoProvNames(out providers) ? providers : null;
            });
        }

        [HttpGet, HttpPost]
        public async System.Threading.Tasks.Task<CertResponse> Upload()
        {
            return await System.Threading.Tasks.Task.Factory.StartNew(() => CreateCertRequest());
        }

        /// <summary>
        /// This method is itself an action, so a direct call runs synchronously instead of through
        /// Upload.
        /// </summary>
        [HttpGet, HttpPost]
        public CertResponse CreateCertRequest()
        {
            try
            {
                // A body that deserializes to null makes the first field access below throw, and
                // the catch turns that into an error response.
                var req = Request.Content.ReadAsByteArrayAsync().Result;

                CertRequest cert =
                    JsonConvert.DeserializeObject<CertRequest>(System.Text.Encoding.UTF8.GetString(req));

                // Only the provider name, the common name and the country are required. All other
                // subject fields may be absent.
                if (string.IsNullOrEmpty(cert.Csp)) throw new System.Exception("Имя криптопровайдера не может быть пустым!");
                if (string.IsNullOrEmpty(cert.Cn)) throw new System.Exception("Общее имя не может быть пустым!");
                if (string.IsNullOrEmpty(cert.C)) throw new System.Exception("Название страны не может быть пустым!");

                // The extended key usage is critical and holds one entry, cert.Eku. The
                // signing-tool entry carries the provider name and is non-critical. Key usage
                // lists the same four values for every request.
                CertExtensionParam extensionParam = new CertExtensionParam()
                {
                    EkuCrit = true,
                    Sstool = new SsignTool()
                    {
                        SignTool = cert.Csp,
                        Critical = false
                    },
                    Istool = null,
                    LbItemEkuList = new List<LbItemEku>()
                    {
                        new LbItemEku()
                        {
                            Value = cert.Eku
                        }
                    },
                    SaltName = null,
                    LbItemKuList = new List<LbItemKu>()
                    {
                        new LbItemKu()
                        {
                            Id = 0,
                            Name = "Цифровая подпись",
                            Value = (uint)KeyUsageValue.DigitalSignature
                        },
                        new LbItemKu()
                        {
                            Id = 0,
                            Name = "Неотрекаемость",
                            Value = (uint)KeyUsageValue.NonRepudiation
                        },
                        new LbItemKu()
                        {
                            Id = 0,
                            Name = "Шифрование ключа",
                            Value = (uint)KeyUsageValue.KeyEncipherment
                        },
                        new LbItemKu()
                        {
                            Id = 0,
                            Name = "Шифрование данных",
                            Value = (uint)KeyUsageValue.DataEncipherment
                        }
                    },
                };

                // Each subject attribute is turned into an unmanaged pointer by CORE_Static.GetPtr
                // for the native builder.
                CertRdnStruct rdn = new CertRdnStruct()
                {
                    commonName = CORE_Static.GetPtr(cert.Cn),
                    organization = CORE_Static.GetPtr(cert.Org),
                    country = CORE_Static.GetPtr(cert.C),
                    INN = CORE_Static.GetPtr(cert.Inn),
                    OGRN = CORE_Static.GetPtr(cert.Ogrn),
                    SNILS = CORE_Static.GetPtr(cert.Snils),
                    deviceSerialNumber = CORE_Static.GetPtr(cert.Num),
                    domainComponent = CORE_Static.GetPtr(cert.Dc),
                    email = CORE_Static.GetPtr(cert.E),
                    givenName = CORE_Static.GetPtr(cert.G),
                    initials = CORE_Static.GetPtr(cert.I),
                    locality = CORE_Static.GetPtr(cert.L),
                    orgUnit = CORE_Static.GetPtr(cert.Ou),
                    state = CORE_Static.GetPtr(cert.S),
                    streetAddress = CORE_Static.GetPtr(cert.Street),
                    surname = CORE_Static.GetPtr(cert.Sn),
                    title = CORE_Static.GetPtr(cert.T),
                    unstructuredAddress = CORE_Static.GetPtr(cert.UnA),
                    unstructuredName = CORE_Static.GetPtr(cert.UnN)
                };

                // The lowest bit of the key flags follows the request's Export field.
                var exp = cert.Export ? 0x1u : 0x0u;

                // Worked value: 512 << 16 is 0x2000000, the same bit as the literal, so the flags
                // are 0x2000000 when Export is false and 0x2000001 when it is true.
                var keyParam = new KeyParam(cert.Csp, null
                    , 0x1u
                    , (KeySize << 16) | 0x2000000 | exp, true, null, null);

                string reqString;

                // The throw expression sends a failed native call into the catch below, so the
                // caller still receives a CertResponse.
                return CORE.ExportCreateCertRequest(rdn, extensionParam, keyParam, out reqString)
                    ? new CertResponse() {IsOk = true, Response = reqString}
                    : throw new System.Exception("Ошибка при создании запроса!");
            }
            catch (System.Exception e)
            {
                // Exceptions from validation, deserialization and the native call all end here,
                // with IsOk false and the exception's message.
                return new CertResponse() {IsOk = false, Message = e.Message};
            }
        }
    }
}
