/*
 * Lets callers swap the live confirmation request for a stub reporting OK.
 */
using System.Net;

namespace VelneLor {
    internal interface IAPICaller {
        HttpStatusCode CallConfirmationAPI(string user);
    }
}
