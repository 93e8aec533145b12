/*
 * Variant of the verify endpoint that accepts looser input encodings. It hands the bytes to
 * VerifyController.GetVerifyResult for the shared verification and HTML rendering.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using Cysavex.RalvenorKeyService.Core;
using Newtonsoft.Json;

namespace Cysavex.RalvenorKeyService.Controllers
{
    public class VerifyPureController : ApiController
    {
        [HttpPost]
        public async System.Threading.Tasks.Task<VerifyResponse> Upload()
        {
            return await System.Threading.Tasks.Task.Factory.StartNew(() => GetResult());
        }


        private VerifyResponse GetResult()
        {
            try
            {
                var req = Request.Content.ReadAsByteArrayAsync().Result;

                VerifyRequest request =
                    JsonConvert.DeserializeObject<VerifyRequest>(System.Text.Encoding.UTF8.GetString(req));
                if (request.FileData == null) throw new Exception("Необходимо выбрать документ для проверки!");
                byte[] file;
                // FileData is tried as base64 first. If it is not valid base64, its UTF-8 bytes
                // are verified instead, so the field may carry unencoded text.
                try
                {
                    file = System.Convert.FromBase64String(request.FileData);
                }
                catch
                {
                    file = System.Text.Encoding.UTF8.GetBytes(request.FileData);
                }

                if (file.Length == 0) throw new Exception("Файл не может быть пустым!");

                byte[] dfile = null;

                // Unlike VerifyController, detached content is read as plain text and encoded with
                // the windows-1251 code page rather than base64-decoded.
                if (request.DfileData != null)
                {
                    dfile = System.Text.Encoding.GetEncoding("windows-1251").GetBytes(request.DfileData);
                }


                return VerifyController.GetVerifyResult(file, dfile, request.DfileData != null);
            }
            catch (Exception e)
            {
                // Any failure, including a body that deserializes to null, returns an error block
                // with VerifyStatus false.
                return new VerifyResponse()
                {
                    VerifyResult = $"<div><span class='error'>{System.Net.WebUtility.HtmlEncode(e.Message)}</span></div>",
                    VerifyStatus = false
                };
            }
        }
    }
}
