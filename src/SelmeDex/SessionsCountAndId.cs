/*
 * Pairs a player ID with a count; GetAllPlayersSessionCountAsync returns these.
 */
using SQLite;

namespace SelmeDex
{
    public class SessionsCountAndId
    {
        [Preserve]
        public int PlayerId { get; set; } = 0;

        [Preserve]
        public int Count { get; set; } = 0;

    }
}
