using SQLitePCL;

namespace SelmeDex
{
    /// <summary>
    /// Stands in for SQLite3.Config of sqlite-net builds that call SQLite directly, which
    /// sqlite-net-pcl 1.11 lacks: it hands the option on to SQLitePCLRaw.
    /// </summary>
    internal static class SQLite3
    {
        internal enum ConfigOption
        {
            Serialized = 3 // SQLITE_CONFIG_SERIALIZED
        }

        /// <summary>
        /// Config is the process's first SQLite call, before any connection sets up SQLitePCLRaw,
        /// so the provider is set here, once.
        /// </summary>
        static SQLite3()
        {
            raw.SetProvider(new SQLite3Provider_e_sqlite3());
        }

        /// <summary>
        /// Returns SQLite's result code; once a connection is open SQLite refuses a change.
        /// </summary>
        internal static int Config(ConfigOption option)
        {
            return raw.sqlite3_config((int)option);
        }
    }
}
