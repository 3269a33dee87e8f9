/*
 * Sends a GET request to the confirmation-email endpoint for one user and returns the server's
 * HTTP status, bypassing caches.
 */
using System.Net;
using System.Net.Cache;

namespace VelneLor {
    internal class APICaller : IAPICaller {
        public HttpStatusCode CallConfirmationAPI(string user) {
            // A null user becomes an empty query value, and escaping keeps characters such as &
            // from breaking the query.
            var uri = new System.Uri(string.Format("https://api.vendor.example/utilities/sendconfirmationemail?user={0}", System.Uri.EscapeDataString(user ?? string.Empty)));

            var request = WebRequest.Create(uri) as HttpWebRequest;
            request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);

            request.KeepAlive = false;
			
			// Error statuses arrive as a WebException from GetResponse, not as a returned code.
			using (var response = request.GetResponse() as HttpWebResponse) {
                return response.StatusCode;
            }
        }
    }
}
