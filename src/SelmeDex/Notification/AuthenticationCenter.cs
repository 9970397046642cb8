namespace SelmeDex.Notification
{
    /// <summary>
    /// Tells the app that a player has to sign in again.
    /// </summary>
    public class AuthenticationCenter
    {
        public delegate void OnPlayerNeedsAuth(int playerId);
        public event OnPlayerNeedsAuth PlayerNeedsAuth;

        public void NotifyPlayerNeedsAuth(int playerId)
        {
            PlayerNeedsAuth?.Invoke(playerId);
        }
    }
}
