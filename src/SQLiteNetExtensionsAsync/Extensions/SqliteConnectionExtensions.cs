/*
 * Invokes the Lock method declared on the connection's runtime type through reflection and returns
 * the result as an IDisposable, which callers dispose through using.
 */
using System;
using System.Reflection;
using SQLite;

namespace SQLiteNetExtensionsAsync.Extensions
{
    public static class SqliteConnectionExtensions
    {
        public static IDisposable Lock(this SQLiteConnectionWithLock connection)    
        {
            var lockMethodInfo = connection.GetType().GetTypeInfo().GetDeclaredMethod("Lock");
            return (IDisposable)lockMethodInfo.Invoke(connection, null);
        }
    }
}
