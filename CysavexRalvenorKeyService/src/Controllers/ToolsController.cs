/*
 * Tests a timestamp service through CORE.ExportTestTspEx, passing the first property name of a
 * posted JSON object. It reports the validity window of the certificate that signed the reply.
 */
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Web.Http;
using CYSAVEX.RALMEDEX.ClientCore;
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;
using Newtonsoft.Json.Linq;

namespace Cysavex.RalvenorKeyService.Controllers
{
    public class ToolsController : ApiController
    {        
        [HttpGet, HttpPost]
        public async System.Threading.Tasks.Task<string> VerifyTsp(JObject o)
        {
            return
                await System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    if (o == null)
                    {
                        return "Ошибка получения штампа времени!";
                    }

                    // The loop returns on its first pass, so only the first property is tried. An
                    // empty object falls through to the final error message.
                    foreach (var key in o)
                    {
                        CYSAVEX.RALMEDEX.ClientCore.Class.NATIVE.ParseTspResponseInfo info;
                        if (!CORE.ExportTestTspEx(key.Key, out info, "1.2.643.2.2.9", null, true,null))
                        {
                            return "Ошибка получения штампа времени!";
                        }
                        // A reply with no signing certificate counts as a failure even though the
                        // call itself succeeded.
                        var cert = info?.TspRespSignInfo?.TspCert;
                        if (cert != null)
                        {
                            var xc = new X509Certificate2(cert);
                            return $"Служба работоспособна с {xc.NotBefore}  до {xc.NotAfter}!";
                        }
                        
                        return "Ошибка получения штампа времени!";

                    }

                    return "Ошибка получения штампа времени!";
                });
        }

    }
}
