/*
 * A flat row for a session history list, holding the session with its shot count and player joined
 * in. Created and TagsJson are kept as strings, not parsed.
 */
namespace Sessions.sessions.AdditionalModel
{
    /// <summary>
    /// One row of SelmeDex.GetSessionsForHistorySessionAsync's query.
    /// </summary>
    public class HistorySessionData
    {
        public int Id { get; set; }
        public string Created { get; set; }
        public bool Starred { get; set; }
        public int ShotCount { get; set; }
        public int PlayerId { get; set; }
        public string PlayerName { get; set; }
        public string TagsJson { get; set; }
        public string ClubName { get; set; }
    }
}
