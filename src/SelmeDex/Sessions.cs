/*
 * Local SQLite store for session rows on a SQLiteAsyncConn; InitializeAsync creates the table and
 * must run before any other call. Lookups by player or GUID use typed Table queries. The
 * WithChildren and recursive calls also load or write the Shots relation. Count queries use raw
 * SQL whose table name is the session type's class name.
 */
using SelmeDex.Models;
using SQLite;
using SQLiteNetExtensionsAsync.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SelmeDex
{
    public class Sessions<TSessionModel, TShotModel>
        where TSessionModel : Session<TSessionModel, TShotModel>, new()
        where TShotModel : Shot<TSessionModel, TShotModel>, new()
    {
        private SQLiteAsyncConn _database;

        public Sessions(SQLiteAsyncConn database)
        {
            _database = database;
        }

        public async Task InitializeAsync()
        {
            await _database.CreateTableAsync<TSessionModel>().ConfigureAwait(false);
        }

        public Task<List<TSessionModel>> GetSessions(String playerID)
        {
            // Returns an empty list when the player has no sessions.
            return _database.Table<TSessionModel>().Where(s => s.PlayerID == playerID).ToListAsync();
        }


        public Task<TSessionModel> GetSession(String sessionGuid)
        {
            // FirstAsync throws when no row has this GUID, rather than returning null.
            return _database.Table<TSessionModel>().Where(s => s.SessionGUID == sessionGuid).FirstAsync();
        }

        public async Task<TSessionModel> CreateOrUpdateSession(TSessionModel session)
        {
            // The transaction callback is synchronous, so the async insert-with-children is waited
            // on with GetResult before the callback returns.
            await _database.RunInTransactionAsync((connection) =>
            {
                _database.InsertOrReplaceWithChildrenAsync(session, true).ConfigureAwait(false).GetAwaiter().GetResult();
            });
            // Returns the same instance that was passed in, not a reloaded copy.
            return session;
        }

        public async Task<TSessionModel> UpdateSession(TSessionModel session)
        {
            await _database.UpdateWithChildrenAsync(session).ConfigureAwait(false);
            return session;
        }

        public Task DeleteSession(TSessionModel session)
        {
            // The second argument requests a recursive delete, which also removes the related
            // shots.
            return _database.DeleteAsync(session, true);
        }

        public async Task DeleteSessionByGuidAsync(String sessionGuid)
        {
            var query = _database.Table<TSessionModel>().Where(s => s.SessionGUID == sessionGuid);
            // Throws if no session has the GUID, so nothing is deleted in that case.
            TSessionModel session = await query.FirstAsync();
            var delete = _database.DeleteAsync(session, true);
            await delete;
        }

        internal async Task<TSessionModel> GetSessionByPrimaryKey(int id)
        {
            var result = await _database.GetWithChildrenAsync<TSessionModel>(id, true).ConfigureAwait(false);
            return result;
        }

        internal async Task<List<TSessionModel>> GetSessionsNeedToUpload()
        {
            // Loads every flagged session together with its shots.
            return await _database.GetAllWithChildrenAsync<TSessionModel>(FilterSessionByNeedToUpload(true), true);
        }

        internal System.Linq.Expressions.Expression<Func<TSessionModel, bool>> FilterSessionByNeedToUpload(bool needToUpload)
        {
            return x => x.NeedToUpload == needToUpload;
        }

        internal async Task<int> UpdateSessionGuid(TSessionModel session)
        {
            // Rewrites only the SessionGUID column of the row with this Id; shots and other
            // columns are untouched. For a class named MySession the statement targets table
            // MySession.
            var statement = string.Format("UPDATE {0} SET SessionGUID = ? WHERE Id = ?", typeof(TSessionModel).Name);
            var result = await _database.ExecuteAsync(statement, session.SessionGUID, session.Id).ConfigureAwait(false);
            return result;
        }

        public async Task<int> GetSessionsCountByPlayerId(int playerID)
        {
            String tableName = typeof(TSessionModel).Name;
            // The integer is formatted straight into the SQL, so playerID 7 gives WHERE PlayerID =
            // 7.
            var query = string.Format("SELECT COUNT(*) as Count FROM {0} WHERE PlayerID = {1}", tableName, playerID);
            var count = await _database.QueryAsync<SessionsCount>(query).ConfigureAwait(false);
            // COUNT(*) always yields one row, so SingleOrDefault returns that row's Count.
            return count.SingleOrDefault().Count;
        }

        public async Task<List<SessionsCountAndId>> GetAllPlayersSessionCountAsync()
        {
            String tableName = typeof(TSessionModel).Name;
            // Returns one entry for each distinct PlayerID value.
            var query = "SELECT PlayerID as PlayerId, COUNT(*) as Count FROM " + tableName + " GROUP BY PlayerID;";
            List<SessionsCountAndId> sessionsCount = await _database.QueryAsync<SessionsCountAndId>(query).ConfigureAwait(false);
            return sessionsCount;
        }

        public async Task<int> GetSessionsNeedToUploadByPlayerId(int playerID)
        {
            String tableName = typeof(TSessionModel).Name;
            // Filters on the PlayerForeignKey column rather than on PlayerID.
            var query = string.Format("SELECT COUNT(*) as Count FROM {0} WHERE NeedToUpload = 1 AND PlayerForeignKey = {1}", tableName, playerID);
            var count = await _database.QueryAsync<SessionsCount>(query).ConfigureAwait(false);
            return count.SingleOrDefault().Count;
        }

        public async Task<int> GetSessionsNeedToUploadCount()
        {
            String tableName = typeof(TSessionModel).Name;
            // Counts flagged sessions across all players.
            var query = "SELECT COUNT(*) as Count FROM " + tableName + " WHERE NeedToUpload = 1";
            var count = await _database.QueryAsync<SessionsCount>(query).ConfigureAwait(false);
            return count.SingleOrDefault().Count;
        }

        public async Task<TSessionModel> GetSessionsByIdAsync(int id)
        {
            // Same lookup as GetSessionByPrimaryKey, but public and without ConfigureAwait(false).
            return await _database.GetWithChildrenAsync<TSessionModel>(id, true);
        }

        private System.Linq.Expressions.Expression<Func<TSessionModel, bool>> FilterSessionById(int id)
        {
            return x => x.Id == id;
        }
    }
}
