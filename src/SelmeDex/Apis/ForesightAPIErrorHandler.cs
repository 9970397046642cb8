using RestSharp;
using System;
using System.Net;

namespace SelmeDex.Apis
{
    /// <summary>
    /// Gets the failed responses of the sessions API. A 401 means the server no longer accepts
    /// the player's token, so the player's id is passed to the action given here.
    /// </summary>
    public class ForesightAPIErrorHandler
    {
        private Action<int> onPlayerNeedsAuth;

        public ForesightAPIErrorHandler(Action<int> onPlayerNeedsAuth)
        {
            this.onPlayerNeedsAuth = onPlayerNeedsAuth;
        }

        public void OnError(int playerId, IRestResponse response)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                onPlayerNeedsAuth(playerId);
            }
        }
    }
}
