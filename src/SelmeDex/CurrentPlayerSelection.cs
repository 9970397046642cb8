using SQLite;

namespace SelmeDex
{
    /// <summary>  
    /// This table should only ever contain ONE row...  
    /// </summary>  
    public class CurrentPlayerSelection
    {
        /// <summary>
        /// SetActivePlayer always writes ID 0, which keeps this table to one row.
        /// </summary>
        [Preserve]
        [PrimaryKey]
        public int ID { get; set; }

        [Preserve]
        public int PlayerID { get; set; }
    }
}
