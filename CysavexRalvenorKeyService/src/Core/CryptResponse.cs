/*
 * Result returned by both actions: output bytes and the derived file name.
 */
namespace Cysavex.RalvenorKeyService.Core
{
	public class CryptResponse
	{
		public byte[] FileData { get; set; }

		public string FileName { get; set; }
	}
}
