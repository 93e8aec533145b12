// Stand-in for Microsoft.Owin.Cors.CorsOptions of the OWIN self-host: only AllowAll,
// which makes WebApp answer every request with Access-Control-Allow-Origin: *.
namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public static CorsOptions AllowAll => new CorsOptions();
    }
}
