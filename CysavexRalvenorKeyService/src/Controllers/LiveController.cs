/*
 * Answers true to any GET or POST, acting as a liveness probe.
 */
using System.Web.Http;

namespace Cysavex.RalvenorKeyService.Controllers
{
    public class LiveController : ApiController
    {
        [HttpGet, HttpPost]
        public bool IsAlive()
        {
            return true;
        }
    }
}
