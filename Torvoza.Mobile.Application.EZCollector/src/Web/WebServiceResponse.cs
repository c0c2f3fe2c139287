/*
 * Carries the HTTP status, a local error code and an optional JSON payload from a web service
 * call. Only status 200 counts as success, and only 401 as access denied. LocalErrorCode affects
 * neither check.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace Torvoza.Mobile.Application.EZCollector.Web
{
    public class WebServiceResponse
    {
        public HttpStatusCode   HttpCode { get; set; }
        public SyncErrorEnum    LocalErrorCode { get; set; }
        public JToken Data { get; set; }

        public WebServiceResponse(HttpStatusCode _HttpCode,  SyncErrorEnum _LocalErrorCode, JToken _Data = null)
        {
            HttpCode = _HttpCode;
            LocalErrorCode = _LocalErrorCode;
            Data = _Data;
        }
        public bool IsSuccess ()
        {
            return ( HttpCode == HttpStatusCode.OK );
        }
        public bool IsAccessDenied ()
        {
            return ( HttpCode == HttpStatusCode.Unauthorized );
        }
    }
}
