namespace SQLite
{
    /// <summary>
    /// sqlite-net's async connection under the name this code uses. GetConnection is declared
    /// here, so SqliteAsyncConnectionWrapper finds it on this type by reflection.
    /// </summary>
    public class SQLiteAsyncConn : SQLiteAsyncConnection
    {
        /// <summary>
        /// No encryption key is named anywhere in the code, so generateUnencryptedDatabase changes
        /// nothing: the database is always opened as plain SQLite.
        /// </summary>
        public SQLiteAsyncConn(string databasePath, bool generateUnencryptedDatabase, bool storeDateTimeAsTicks)
            : base(databasePath, storeDateTimeAsTicks)
        {
        }

        public new SQLiteConnectionWithLock GetConnection()
        {
            return base.GetConnection();
        }
    }
}
