/*
 * Reaches the synchronous SQLiteConnectionWithLock behind an SQLiteAsyncConn by invoking its
 * GetConnection method through reflection. Lock only returns that connection; no lock is taken
 * here.
 */
using System.Reflection;
using SQLite;

namespace SQLiteNetExtensionsAsync.Extensions
{
    public static class SqliteAsyncConnectionWrapper
    {
        private static SQLiteConnectionWithLock GetConnectionWithLock(SQLiteAsyncConn asyncConnection)
        {
            return ((SQLiteConnectionWithLock) GetConnectionMethodInfo.Invoke(asyncConnection, null));
        }

        public static SQLiteConnectionWithLock Lock(SQLiteAsyncConn asyncConnection)
        {
            return GetConnectionWithLock(asyncConnection);
        }

        /// <summary>
        /// Looked up once when the type initializes, before any static method here runs.
        /// </summary>
        private static readonly MethodInfo GetConnectionMethodInfo = typeof(SQLiteAsyncConn).GetTypeInfo().GetDeclaredMethod("GetConnection");
    }
}
