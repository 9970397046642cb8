/*
 * Holds a single integer Count, starting at zero, marked Preserve for SQLite.
 */
using SQLite;

namespace SelmeDex
{
    public class SessionsCount
    {
        [Preserve]
        public int Count { get; set; } = 0;
    }
}
