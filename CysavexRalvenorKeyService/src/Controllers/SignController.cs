/*
 * Signs a base64 file from a JSON body with a certificate looked up by serial number. GetResult
 * validates the request and maps the numeric Flag onto three things: message flags, a detached
 * switch, and whether the timestamp address is kept. It then calls CORE.ExportSignData with the
 * signer's raw certificate bytes. The signature returns base64-encoded in a SignResponse, and
 * failures are reported in Message instead of being thrown.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using CYSAVEX.RALMEDEX.ClientCore;
using static CYSAVEX.RALMEDEX.ClientCore.Class.NATIVE;
using Cysavex.RalvenorKeyService.Core;
using Newtonsoft.Json;

namespace Cysavex.RalvenorKeyService.Controllers
{
    public class SignController : ApiController
    {
        [HttpPost]
        public async System.Threading.Tasks.Task<SignResponse> Upload()
        {
            return await System.Threading.Tasks.Task.Factory.StartNew(() => GetResult());
        }


        private SignResponse GetResult()
        {
            try
            {
                var req = Request.Content.ReadAsByteArrayAsync().Result;

                SignRequest request =
                    JsonConvert.DeserializeObject<SignRequest>(System.Text.Encoding.UTF8.GetString(req));

                if (string.IsNullOrEmpty(request.Serial)) throw new Exception("Серийный номер не может быть пустым!");
                if (request.FileData == null) throw new Exception("Необходимо выбрать документ для подписи!");

                // FromBase64String throws on malformed input, and the catch reports that as the
                // error message.
                var file = System.Convert.FromBase64String(request.FileData);

                if (file.Length == 0) throw new Exception("Файл не может быть пустым!");


                // Flag table, starting from the bare-content flag. 1 adds the detached flag and
                // drops the timestamp address. 5 and 7 add the detached flag and set isDetached. 2
                // adds the key-id signer flag. 6 sets only isDetached. 3 adds both flags. 4 sets
                // isDetached and adds the key-id flag. Any other value keeps just the base flag.
                bool isDetached = false;
                var flags = CreateEdsFlags.CRYPT_MESSAGE_BARE_CONTENT_OID;
                // Empty strings become null, so the native call receives no timestamp address or
                // comment rather than an empty one.
                var tspUri = string.IsNullOrEmpty(request.Tsp) ? null : request.Tsp;
                var comment = string.IsNullOrEmpty(request.Comment) ? null : request.Comment;
                switch (request.Flag)
                {
                    case 1:
                    {
                        tspUri = null;
                        flags |= CreateEdsFlags.CMSG_DETACHED_FLAG;
                    }
                        break;
                    case 5:
                    case 7:
                    {
                        isDetached = true;
                        flags |= CreateEdsFlags.CMSG_DETACHED_FLAG;
                    }
                        break;
                    case 2:
                    {
                        flags |= CreateEdsFlags.CRYPT_MESSAGE_KEYID_SIGNER_FLAG;
                    }
                        break;
                    case 6:
                    {
                        isDetached = true;
                    }
                        break;
                    case 3:
                    {
                        flags |= CreateEdsFlags.CMSG_DETACHED_FLAG | CreateEdsFlags.CRYPT_MESSAGE_KEYID_SIGNER_FLAG;
                    }
                        break;
                    case 4:
                    {
                        isDetached = true;
                        flags |= CreateEdsFlags.CRYPT_MESSAGE_KEYID_SIGNER_FLAG;
                    }
                        break;
                }

                var lt = new LtCertificate();
                var cert = lt.GetCertificateExById(request.Serial);
                if (cert == null) throw new System.Exception("Сертификат подписчика не найден!");


                byte[] signData;

                // The signer is given to the native call as its raw encoded certificate bytes.
                bool isSigned = CORE.ExportSignData(file, cert.X509CertificateNet.GetRawCertData(), null,
                    comment, flags, out signData, tspUri, isDetached);

                if (!isSigned)
                {
                    throw new System.Exception("Ошибка при подписи данных!");
                }

                // With Base64 set, the signature is already base64 text before the transport
                // encoding below. A client decoding SignedFile therefore gets text, not binary.
                if (request.Base64)
                {
                    signData = System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String(signData));
                }

                // A null FileName still yields ".p7s".
                return new SignResponse()
                {
                    Message = "Данные подписаны успешно!",
                    SignedFile = Convert.ToBase64String(signData),
                    FileName = request.FileName + ".p7s"
                };
            }
            catch (Exception e)
            {
                return new SignResponse()
                {
                    Message = e.Message,
                    SignedFile = null,
                };
            }
        }
    }
}
