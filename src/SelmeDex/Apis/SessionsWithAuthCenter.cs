/*
 * Adapts the plain sessions API to calls that carry a player id. Each method passes its arguments
 * on and adds an error callback bound to that id, so a 401 on any call reaches
 * ForesightAPIErrorHandler with the right player. Nothing is awaited or caught here: the task
 * returned is the sessions API's own, and so are its results and exceptions.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SelmeDex.Apis
{
    /// <summary>
    /// Hands each call on to the sessions API, with an onError that gives the error handler the
    /// player's id and the failed response.
    /// </summary>
    public class SessionsWithAuthCenter<TSessionModel, TShotModel> : ISessionsWithAuthCenter<TSessionModel, TShotModel>
        where TSessionModel : Session<TSessionModel, TShotModel>, new()
        where TShotModel : Shot<TSessionModel, TShotModel>, new()
    {
        /// <summary>
        /// Both fields are set once in the constructor and shared by every call. A null sessionsApi
        /// fails on the first call; a null errorHandler fails only when an error is reported.
        /// </summary>
        private ISessionsApi<TSessionModel, TShotModel> sessionsApi;
        private ForesightAPIErrorHandler errorHandler;

        public SessionsWithAuthCenter(ISessionsApi<TSessionModel, TShotModel> sessionsApi, ForesightAPIErrorHandler errorHandler)
        {
            this.sessionsApi = sessionsApi;
            this.errorHandler = errorHandler;
        }

        public Task<string> StartSessionAsync(int playerId, TSessionModel session, string authToken, string location, CancellationToken cancellationToken)
        {
            return sessionsApi.StartSessionAsync(session, authToken, location, cancellationToken, OnError(playerId));
        }

        public Task<List<SessionResultItem>> GetSessions(int playerId, string authToken, DateTime startDate)
        {
            return sessionsApi.GetSessions(authToken, startDate, OnError(playerId));
        }

        public Task<GetSessionByGuidResponse> GetSessionByGuid(int playerId, string authToken, string guid)
        {
            return sessionsApi.GetSessionByGuid(authToken, guid, OnError(playerId));
        }

        /// <summary>
        /// SelmeDex sends no notes, so none is passed; the serializer leaves it out.
        /// </summary>
        public Task UpdateSession(int playerId, string sessionGuid, string name, string authToken, CancellationToken cancellationToken)
        {
            return sessionsApi.UpdateSession(sessionGuid, name, null, authToken, cancellationToken, OnError(playerId));
        }

        public Task<string> DeleteSession(int playerId, string guid, string authToken, CancellationToken cancellationToken)
        {
            return sessionsApi.DeleteSession(guid, authToken, cancellationToken, OnError(playerId));
        }

        /// <summary>
        /// A new closure is built per call and captures playerId. An error that the sessions API
        /// reports later is therefore charged to the player who made that call, even when calls for
        /// different players overlap.
        /// </summary>
        private Action<IRestResponse> OnError(int playerId)
        {
            return response => errorHandler.OnError(playerId, response);
        }
    }
}
