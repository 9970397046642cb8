namespace SelmeDex.Models
{
    /// <summary>
    /// Shot measurements as the server sends them; a shot keeps each as JSON text.
    /// </summary>
    public class BallData
    {
    }

    public class ClubData
    {
    }

    public class PuttBallData
    {
    }

    public enum ShotTypes
    {
        DEFAULT
    }
}
