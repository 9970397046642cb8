/*
 * Stores and loads FsxLivePlayer rows through an SQLiteAsyncConn. Initialize must complete before
 * any other call so that the table exists. Writes and the recursive reads go through the locked
 * SQLiteNetExtensionsAsync helpers, so sessions are handled along with the player. The two
 * NonRecursive lookups, by key and by username, instead run a plain query that reads only the
 * player's own columns and no relationships.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SelmeDex.Models;
using SQLite;
using SQLiteNetExtensions.Extensions;
using SQLiteNetExtensionsAsync.Extensions;

namespace SelmeDex
{
    public class Players<TSessionModel, TShotModel> where TSessionModel : Session<TSessionModel, TShotModel>, new()
                                                            where TShotModel : Shot<TSessionModel, TShotModel>, new() {
        private SQLiteAsyncConn _database;
        public Players(SQLiteAsyncConn database) {
            _database = database;
        }

        public async Task Initialize() {
            await _database.CreateTableAsync<FsxLivePlayer<TSessionModel, TShotModel>>().ConfigureAwait(false);
        }

        /// <summary>
        /// Inserts recursively so that the player's sessions are stored with it. The instance
        /// passed in is the one returned.
        /// </summary>
        internal async Task<FsxLivePlayer<TSessionModel, TShotModel>> Add(FsxLivePlayer<TSessionModel,TShotModel> player) {            
            await _database.InsertWithChildrenAsync(player, true).ConfigureAwait(false);
            return player;
        }

        internal async Task<FsxLivePlayer<TSessionModel, TShotModel>> Update(FsxLivePlayer<TSessionModel, TShotModel> player) {
            await _database.UpdateWithChildrenAsync(player).ConfigureAwait(false);
            return player;
        }

        internal Task<List<FsxLivePlayer<TSessionModel,TShotModel>>> GetPlayers() {
            return _database.GetAllWithChildrenAsync<FsxLivePlayer<TSessionModel,TShotModel>>(null, true);
        }

        internal Task<List<FsxLivePlayer<TSessionModel, TShotModel>>> GetPlayersNonRecursive() {
            return _database.GetAllWithChildrenAsync<FsxLivePlayer<TSessionModel, TShotModel>>(null, false);
        }

        /// <summary>
        /// Deletes recursively, so the cascade settings on Sessions apply to the player's sessions
        /// as well.
        /// </summary>
        internal Task RemovePlayerAsync(FsxLivePlayer<TSessionModel,TShotModel> player) {
            return _database.DeleteAsync(player, true);
        }

        /// <summary>
        /// Uses GetWithChildrenAsync with recursive set to true, so relationships are loaded beyond
        /// the first level too.
        /// </summary>
        internal async Task<FsxLivePlayer<TSessionModel,TShotModel>> GetPlayerByPrimaryKeyRecursive(int playerId) {
            FsxLivePlayer<TSessionModel,TShotModel> result = await _database.GetWithChildrenAsync<FsxLivePlayer<TSessionModel,TShotModel>>(playerId, true);
            return result;
        }

        internal async Task<FsxLivePlayer<TSessionModel,TShotModel>> GetPlayerByPrimaryKeyNonRecursive(int playerId) {
            // For a generic type, Name carries an arity suffix, such as FsxLivePlayer`2, so the
            // table name is quoted. The id is bound through the ? placeholder rather than
            // concatenated into the query.
            string statement = "SELECT * from \"" + typeof(FsxLivePlayer<TSessionModel,TShotModel>).Name + "\" where id = ?";
            List<FsxLivePlayer<TSessionModel,TShotModel>> results = await _database.QueryAsync<FsxLivePlayer<TSessionModel,TShotModel>>(statement, playerId);
            // When no row matches, the method returns null. When several rows match, the first is
            // taken.
            if (results.Count == 0) {
                return null;
            }

            return results[0];
        }

        internal async Task<FsxLivePlayer<TSessionModel,TShotModel>> GetPlayerByUsernameNonRecursive(string username) {
            // FSXLiveUsername carries no uniqueness attribute, so a duplicate username resolves to
            // whichever matching row the query returns first.
            string statement = "SELECT * from \"" + typeof(FsxLivePlayer<TSessionModel,TShotModel>).Name + "\" where FSXLiveUsername = ?";
            List<FsxLivePlayer<TSessionModel,TShotModel>> results = await _database.QueryAsync<FsxLivePlayer<TSessionModel,TShotModel>>(statement, username);
            if (results.Count == 0) {
                return null;
            }

            return results[0];
        }
    }
}
