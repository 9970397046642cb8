using RestSharp;

namespace SelmeDex

{

    public static class MyExtensions
    {
        /*
         * 1xx - Informational
         * 2xx - Success
         * 3xx - Redirection
         * 4xx - Client error
         * 5xx - Server error
         */
        public static bool IsSuccessful(this IRestResponse response) {
            // Both must hold: a 2xx status and a completed transfer. A completed 204 passes; a
            // timeout with status 0 fails.
            return ((int)response.StatusCode >= 200 && (int)response.StatusCode <= 299) && (response.ResponseStatus == ResponseStatus.Completed);
        }
    }
}
