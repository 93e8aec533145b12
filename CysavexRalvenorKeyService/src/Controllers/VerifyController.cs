/*
 * Verifies signed data posted as JSON and renders the outcome as HTML fragments. GetResult decodes
 * the body and any detached content, then calls the static GetVerifyResult, which
 * VerifyPureController reuses. GetVerifyResult reads the ROOT store through the native layer,
 * verifies with CORE.ExportVerifyEds, and builds one block per signer plus an overall status.
 * Errors reaching GetResult's catch become an error block with VerifyStatus false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using CYSAVEX.RALMEDEX.ClientCore;
using CYSAVEX.RALMEDEX.ClientCore.Class;
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;
using static CYSAVEX.RALMEDEX.ClientCore.Class.NATIVE;
using Cysavex.RalvenorKeyService.Core;
using Newtonsoft.Json;

namespace Cysavex.RalvenorKeyService.Controllers
{
    public class VerifyController : ApiController
    {
        [HttpPost]
        public async System.Threading.Tasks.Task<VerifyResponse> Upload()
        {
            return await System.Threading.Tasks.Task.Factory.StartNew(() => GetResult());
        }


        public static VerifyResponse GetVerifyResult(byte[] fileData, byte[] dfileData, bool isDetached)
        {
            var hCertStore = IntPtr.Zero;
            uint certCount;
            // The unmanaged name is needed only for the store call, so it is freed right after
            // that call and before the result is checked.
            var storeNamePtr = CORE_Static.GetPtr("ROOT");
            //Получаем инфо о сертификате из стора
            var isStoreRead = NATIVE.GetCertInfosFromStore(true, storeNamePtr, ref hCertStore, out certCount);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(storeNamePtr);
            // A failed store read throws an EdsException filled by SetBhError, and callers report
            // its message.
            if (!isStoreRead)
            {
                EdsException ex = new EdsException();
                ex.SetBhError();
                throw ex;
            }

            List<CYSAVEX.RALMEDEX.ClientCore.Class.DVCS_Parser.SignInfo> signInfos;

            if (!CORE.ExportVerifyEds(fileData, out signInfos, isDetached, dfileData))
            {
                throw new Exception("Ошибка при проверке данных!");
            }

            var sb = new System.Text.StringBuilder();

            // Status starts true only when at least one signer exists, so data with no signers
            // reports false.
            bool status = signInfos.Count > 0;
            signInfos.ForEach(p =>
            {
                // Worked case: if two signers are found and the second fails its certificate
                // check, the output is one 'ok' block, one 'error' block and a status of false.
                if (p.GetSIgnatureInfo.VerifyResult == false ||
                    p.GetSIgnatureInfo.VerifyCertificateResult == false)
                {
                    sb.Append("<div><span class='error'>");
                    status = false;
                }
                else
                {
                    sb.Append("<div><span class='ok'>");
                }

                p.SigninfoView.ForEach(z =>
                {
                    sb.Append($"<p>{System.Net.WebUtility.HtmlEncode(z.Header)} {System.Net.WebUtility.HtmlEncode(z.Body)}</p>");
                });


                sb.Append("</span></div>");
            });

            return new VerifyResponse()
            {
                VerifyResult = sb.ToString(),
                VerifyStatus = status
            };
        }

        private VerifyResponse GetResult()
        {
            try
            {
                var req = Request.Content.ReadAsByteArrayAsync().Result;

                VerifyRequest request =
                    JsonConvert.DeserializeObject<VerifyRequest>(System.Text.Encoding.UTF8.GetString(req));
                if (request.FileData == null) throw new Exception("Необходимо выбрать документ для проверки!");

                var file = Convert.FromBase64String(request.FileData);
                // A second decode handles base64 text that was encoded again for transport, as
                // SignController produces when Base64 is set. If this decode fails, the first
                // result is kept.
                try
                {
                    file = Convert.FromBase64String(System.Text.Encoding.UTF8.GetString(file));
                }
                catch
                {
                }

                if (file.Length == 0) throw new Exception("Файл не может быть пустым!");


                byte[] dfile = null;

                // The presence of DfileData alone decides whether verification is detached.
                if (request.DfileData != null)
                {
                    dfile = Convert.FromBase64String(request.DfileData);
                }


                return GetVerifyResult(file,dfile,request.DfileData!=null);
            }
            catch (Exception e)
            {
                // The message is HTML-encoded into the same error markup the per-signer blocks
                // use.
                return new VerifyResponse()
                {
                    VerifyResult = $"<div><span class='error'>{System.Net.WebUtility.HtmlEncode(e.Message)}</span></div>",
                    VerifyStatus = false
                };
            }
        }

    }
}
