/*
 * Local SQLite store for shot rows on a SQLiteAsyncConn; Initialize creates the table and must run
 * before any writes. Insert, insert-or-replace and read use the SQLiteNetExtensions WithChildren
 * calls with recursion on, and delete is recursive, so related objects are handled along with each
 * shot. The write methods return the instance they were given.
 */
using SelmeDex.Models;
using SQLiteNetExtensionsAsync.Extensions;
using System.Threading.Tasks;

namespace SelmeDex
{
    public class Shots<TSessionModel, TShotModel>
        where TSessionModel : Session<TSessionModel, TShotModel>, new()
        where TShotModel : Shot<TSessionModel, TShotModel>, new()
    {
        private SQLite.SQLiteAsyncConn db;

        public Shots(SQLite.SQLiteAsyncConn db)
        {
            this.db = db;
        }

        public async Task<TShotModel> CreateOrUpdateAsync(TShotModel shot)
        {
            // Insert-or-replace overwrites any existing row with the same primary key, while
            // InsertAsync always adds a new row.
            await db.InsertOrReplaceWithChildrenAsync(shot, true).ConfigureAwait(false);
            return shot;
        }

        public async Task<TShotModel> InsertAsync(TShotModel shot)
        {
            await db.InsertWithChildrenAsync(shot, true).ConfigureAwait(false);
            return shot;
        }

        public async Task<TShotModel> UpdateAsync(TShotModel shot)
        {
            // Updates the shot's row and its relationship links, without recursion into the
            // children.
            await db.UpdateWithChildrenAsync(shot).ConfigureAwait(false);
            return shot;
        }

        public async Task DeleteShot(TShotModel shot)
        {
            // Recursive delete removes related rows as well.
            await db.DeleteAsync(shot, true);
        }

        internal async Task Initialize()
        {
            await db.CreateTableAsync<TShotModel>().ConfigureAwait(false);
        }

        internal async Task<TShotModel> GetShotByPrimaryKey(int id)
        {
            var results = await db.GetWithChildrenAsync<TShotModel>(id, true);
            return results;
        }
    }
}
