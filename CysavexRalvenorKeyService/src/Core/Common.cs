/*
 * Reads the whole request body synchronously and deserializes it as UTF-8 JSON into the requested
 * type.
 */
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;

namespace Cysavex.RalvenorKeyService.Core
{
	public class Common
	{
		public static T GetData<T>(HttpRequestMessage request)
		{
			var bytes = request.Content.ReadAsByteArrayAsync().Result;

			return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes));
		}
	}
}
