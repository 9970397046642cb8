/*
 * Provides async versions of the SQLiteNetExtensions write helpers for an SQLiteAsyncConn: insert,
 * insert-or-replace, update and delete, for single items and for batches. Each method moves the
 * synchronous call onto a thread-pool task, takes the underlying SQLiteConnectionWithLock from
 * SqliteAsyncConnectionWrapper, and holds its lock for the whole call. As a result, a write and
 * the locked reads in ReadOperations cannot interleave on that connection. Unlike the read
 * methods, none of these accepts a cancellation token, so a write that has started runs until it
 * returns or throws. Exceptions from the helper surface when the returned task is awaited.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SQLite;
using SQLiteNetExtensions.Extensions;

namespace SQLiteNetExtensionsAsync.Extensions
{
    public static class WriteOperations
    {
        /// <summary>
        /// Unlike the insert and delete methods, this one has no recursive flag, so
        /// UpdateWithChildren decides how relationships are written.
        /// </summary>
        public static Task UpdateWithChildrenAsync(this SQLiteAsyncConn conn, object element)
        {
            return Task.Run(() =>
            {
                var connection = SqliteAsyncConnectionWrapper.Lock(conn);
                using (connection.Lock())
                {
                    connection.UpdateWithChildren(element);
                }
            });
        }
        /// <summary>
        /// Players.Add calls this with recursive set to true, so that a player is stored together
        /// with its sessions.
        /// </summary>
        public static Task InsertWithChildrenAsync(this SQLiteAsyncConn conn, object element, bool recursive = false) {
            return Task.Run(() => {
                var connection = SqliteAsyncConnectionWrapper.Lock(conn);
                using (connection.Lock()) {
                    connection.InsertWithChildren(element, recursive);
                }
            });
        }

        /// <summary>
        /// Insert-or-replace keeps one row per primary key. An existing row with the same key is
        /// replaced instead of causing a failure.
        /// </summary>
        public static Task InsertOrReplaceWithChildrenAsync(this SQLiteAsyncConn conn, object element, bool recursive = false) {
            return Task.Run(() => {
                var connection = SqliteAsyncConnectionWrapper.Lock(conn);
                using (connection.Lock()) {
                    connection.InsertOrReplaceWithChildren(element, recursive);
                }
            });
        }

        /// <summary>
        /// Accepts a non-generic IEnumerable, so elements of any type can be passed. The whole
        /// batch runs under one hold of the lock.
        /// </summary>
        public static Task InsertAllWithChildrenAsync(this SQLiteAsyncConn conn, IEnumerable elements, bool recursive = false) {
            return Task.Run(() => {
                var connection = SqliteAsyncConnectionWrapper.Lock(conn);
                using (connection.Lock()) {
                    connection.InsertAllWithChildren(elements, recursive);
                }
            });
        }

        public static Task InsertOrReplaceAllWithChildrenAsync(this SQLiteAsyncConn conn, IEnumerable elements, bool recursive = false) {
            return Task.Run(() => {
                var connection = SqliteAsyncConnectionWrapper.Lock(conn);
                using (connection.Lock()) {
                    connection.InsertOrReplaceAllWithChildren(elements, recursive);
                }
            });
        }

        /// <summary>
        /// Deletes every object in the sequence under a single hold of the lock.
        /// </summary>
        public static Task DeleteAllAsync(this SQLiteAsyncConn conn, IEnumerable objects, bool recursive = false) {
            return Task.Run(() => {
                var connection = SqliteAsyncConnectionWrapper.Lock(conn);
                using (connection.Lock()) {
                    connection.DeleteAll(objects, recursive);
                }
            });
        }

        /// <summary>
        /// recursive has no default here, so every caller must state it. Players.RemovePlayerAsync
        /// passes true.
        /// </summary>
        public static Task DeleteAsync(this SQLiteAsyncConn conn, object element, bool recursive) {
            return Task.Run(() => {
                var connection = SqliteAsyncConnectionWrapper.Lock(conn);
                using (connection.Lock()) {
                    connection.Delete(element, recursive);
                }
            });
        }

        /// <summary>
        /// Deletes rows of table T by their primary key values alone, so the objects do not need to
        /// be loaded first.
        /// </summary>
        public static Task DeleteAllIdsAsync<T>(this SQLiteAsyncConn conn, IEnumerable<object> primaryKeyValues) {
            return Task.Run(() => {
                var connection = SqliteAsyncConnectionWrapper.Lock(conn);
                using (connection.Lock()) {
                    connection.DeleteAllIds<T>(primaryKeyValues);
                }
            });
        }
    }
}
