namespace SelmeDex
{
    /// <summary>
    /// The reply of api/account/getuserinfo.
    /// </summary>
    public class GetInfoResponse
    {
        public string Username { get; set; }
    }
}
