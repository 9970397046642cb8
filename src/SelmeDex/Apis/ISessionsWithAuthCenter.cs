using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SelmeDex.Apis
{
    /// <summary>
    /// The sessions API as SelmeDex calls it: each call names the player, so a failure can be
    /// traced back to that player.
    /// </summary>
    public interface ISessionsWithAuthCenter<TSessionModel, TShotModel>
        where TSessionModel : Session<TSessionModel, TShotModel>, new()
        where TShotModel : Shot<TSessionModel, TShotModel>, new()
    {
        Task<string> StartSessionAsync(int playerId, TSessionModel session, string authToken, string location, CancellationToken cancellationToken);
        Task<List<SessionResultItem>> GetSessions(int playerId, string authToken, DateTime startDate);
        Task<GetSessionByGuidResponse> GetSessionByGuid(int playerId, string authToken, string guid);
        Task UpdateSession(int playerId, string sessionGuid, string name, string authToken, CancellationToken cancellationToken);
        Task<string> DeleteSession(int playerId, string guid, string authToken, CancellationToken cancellationToken);
    }
}
