/*
 * Holds the shot identifier that was passed to the constructor.
 */
namespace SelmeDex
{
    public class DeleteBallRequest{
        public string ShotID { get; set; }
        public DeleteBallRequest(string shotGuid) {
            ShotID = shotGuid;
        }
    }
}
