/*
 * Replaces the live caller, returning OK without any network request.
 */
using System.Net;

namespace VelneLor.TestMode {
    internal class TestModeAPICaller : IAPICaller {
        public HttpStatusCode CallConfirmationAPI(string user) {
            return HttpStatusCode.OK;
        }
    }
}
