/*
 * JSON request shape shared by encryption and decryption; only encryption reads CertList.
 */
using System.Collections.Generic;

namespace Cysavex.RalvenorKeyService.Core
{
	public class CryptRequest
	{
		public byte[] FileData { get; set; }
		public string FileName { get; set; }
		public List<string> CertList { get; set; }
	}
}
