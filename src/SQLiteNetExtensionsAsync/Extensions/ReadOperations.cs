/*
 * Exposes the synchronous SQLiteNetExtensions read helpers as awaitable calls on an
 * SQLiteAsyncConn. Each method runs the same steps on a thread-pool task. It checks the token,
 * gets the underlying SQLiteConnectionWithLock through SqliteAsyncConnectionWrapper, holds that
 * connection's lock through the Lock extension for the whole call, checks the token again, and
 * then runs the synchronous helper. Holding the lock keeps these reads from interleaving with any
 * other work that takes the same connection lock. Cancellation can stop a call only before the
 * synchronous helper starts; once it is running, it runs to the end.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SQLite;
using SQLiteNetExtensions.Extensions;

namespace SQLiteNetExtensionsAsync.Extensions
{
    public static class ReadOperations
    {
        /// <summary>
        /// Returns the rows of T, narrowed by filter when one is given, with relationships filled
        /// in. A null filter is handed straight to the helper. recursive decides whether the
        /// children's own relationships are loaded too.
        /// </summary>
        public static Task<List<T>> GetAllWithChildrenAsync<T>(this SQLiteAsyncConn conn, Expression<Func<T, bool>> filter = null, bool recursive = false, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
        {
            // The token is also passed to Task.Run, so a token that is already cancelled before
            // the task starts yields a cancelled task and the body never runs.
            return Task.Run(() =>
            {
                // This check comes before the connection is fetched, so a call that is already
                // cancelled does no work.
                cancellationToken.ThrowIfCancellationRequested();
                var connection = SqliteAsyncConnectionWrapper.Lock(conn);
                using (connection.Lock())
                {
                    // The token is checked again once the lock is held, because the wait for the
                    // lock may be long. A cancellation during that wait stops the call before the
                    // query runs, and the task ends as Canceled rather than Faulted.
                    cancellationToken.ThrowIfCancellationRequested();
                    var result = connection.GetAllWithChildren(filter, recursive);
                    return result;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Loads one T by its primary key value, with its relationships.
        /// </summary>
        public static Task<T> GetWithChildrenAsync<T>(this SQLiteAsyncConn conn, object pk, bool recursive = false, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var connection = SqliteAsyncConnectionWrapper.Lock(conn);
                using (connection.Lock())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return connection.GetWithChildren<T>(pk, recursive);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Works like GetWithChildrenAsync but calls FindWithChildren. What a missing key produces
        /// is decided by that helper.
        /// </summary>
        public static Task<T> FindWithChildrenAsync<T>(this SQLiteAsyncConn conn, object pk, bool recursive = false, CancellationToken cancellationToken = default(CancellationToken)) where T : new()
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var connection = SqliteAsyncConnectionWrapper.Lock(conn);
                using (connection.Lock())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return connection.FindWithChildren<T>(pk, recursive);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Fills the relationship properties of an existing element in place. The task has no
        /// result, so the caller reads the loaded values from element.
        /// </summary>
        public static Task GetChildrenAsync<T>(this SQLiteAsyncConn conn, T element, bool recursive = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var connection = SqliteAsyncConnectionWrapper.Lock(conn);
                using (connection.Lock())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    connection.GetChildren(element, recursive);
                }
            }, cancellationToken);
        }

        public static Task GetChildAsync<T>(this SQLiteAsyncConn conn, T element, string relationshipProperty, bool recursive = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var connection = SqliteAsyncConnectionWrapper.Lock(conn);
                using (connection.Lock())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The property is looked up on element's runtime type, not on T, so properties
                    // declared only on a subclass are found. An unknown name hands a null
                    // PropertyInfo to GetChild.
                    connection.GetChild(element, element.GetType().GetRuntimeProperty(relationshipProperty), recursive);
                }
            }, cancellationToken);
        }

        public static Task GetChildAsync<T>(this SQLiteAsyncConn conn, T element, Expression<Func<T, object>> propertyExpression, bool recursive = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Turns a property-access lambda into a PropertyInfo with GetProperty and reuses the
            // PropertyInfo overload, so locking and cancellation behave the same way.
            return GetChildAsync(conn, element, propertyExpression.GetProperty(), recursive, cancellationToken);
        }

        /// <summary>
        /// Loads only the single relationship that relationshipProperty describes into element.
        /// </summary>
        public static Task GetChildAsync<T>(this SQLiteAsyncConn conn, T element, PropertyInfo relationshipProperty, bool recursive = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var connection = SqliteAsyncConnectionWrapper.Lock(conn);
                using (connection.Lock())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    connection.GetChild(element, relationshipProperty, recursive);
                }
            }, cancellationToken);
        }
    }
}
