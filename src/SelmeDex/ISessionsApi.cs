/*
 * Declares the server's sessions calls with no notion of a player. Each call takes the auth token
 * and an onError callback that receives the failed RestSharp response. SessionsWithAuthCenter
 * supplies that callback so that a 401 can be traced to a player.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SelmeDex
{
    public interface ISessionsApi<TSessionModel, TShotModel>
        where TSessionModel : Session<TSessionModel, TShotModel>, new()
        where TShotModel : Shot<TSessionModel, TShotModel>, new()
    {
        Task<string> StartSessionAsync(TSessionModel session, string authToken, string location, CancellationToken cancellationToken, Action<IRestResponse> onError);
        Task<List<SessionResultItem>> GetSessions(String authToken, DateTime startDate, Action<IRestResponse> onError);
        Task<GetSessionByGuidResponse> GetSessionByGuid(String authToken, String guid, Action<IRestResponse> onError);
        Task<string> DeleteSession(String guid, String authToken, CancellationToken cancellationToken, Action<IRestResponse> onError);
        Task UpdateSession(String sessionGuid, String name, String notes, String authToken, CancellationToken cancellationToken, Action<IRestResponse> onError);
    }
}
