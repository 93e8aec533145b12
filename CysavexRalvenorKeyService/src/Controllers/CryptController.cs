/*
 * Web API actions read a JSON CryptRequest from the body, encrypt its file bytes to p7m data for
 * the listed certificates or decrypt such data, and return a CryptResponse, or null when any step
 * fails.
 */
using CYSAVEX.RALMEDEX.ClientCore;
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;
using Cysavex.RalvenorKeyService.Core;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;

namespace Cysavex.RalvenorKeyService.Controllers
{
    public class CryptController : ApiController
    {
		[HttpGet, HttpPost]
		public async System.Threading.Tasks.Task<CryptResponse> Encrypt()
		{
			return await System.Threading.Tasks.Task.Factory.StartNew(() =>
			{
				var request = Common.GetData<CryptRequest>(Request);

				if(request.CertList.Count == 0)
				{
					return null;
				}

				var oLtCert = new LtCertificate();

				// Maps each ID to raw certificate bytes; an unknown ID gives null through ?., and
				// one null entry makes the request return null.
				var certDataList = request.CertList.Select(sn => oLtCert.GetCertificateExById(sn)?.X509CertificateNet.GetRawCertData()).ToList();
				if (certDataList.Contains(null))
				{
					return null;
				}

				byte[] p7m;
				if(!CORE.ExportEncryptData(request.FileData, certDataList, out p7m))
				{
					CORE_Static.Logger(CORE.GetLastErrorEx(), "C:\\\\UcLog.txt");
					return null;
				}

				return new CryptResponse { FileData = p7m, FileName = string.Format("{0}.p7m", request.FileName) };
			});
		}

		[HttpGet, HttpPost]
		public async System.Threading.Tasks.Task<CryptResponse> Decrypt()
		{
			return await System.Threading.Tasks.Task.Factory.StartNew(() =>
			{
				var request = Common.GetData<CryptRequest>(Request);

				byte[] data, thumbPrint;
				if (!CORE.ExportDecryptData(request.FileData, out thumbPrint, out data))
				{
					CORE_Static.Logger(CORE.GetLastErrorEx(), "C:\\\\UcLog.txt");
					return null;
				}

				// Removes every ".p7m" occurrence, so "a.p7m" becomes "a"; a null name formats to
				// an empty string.
				return new CryptResponse { FileData = data, FileName = string.Format("{0}", request.FileName).Replace(".p7m", "") };
			});
		}
    }
}
