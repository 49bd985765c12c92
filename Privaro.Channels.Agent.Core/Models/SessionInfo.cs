namespace Privaro.Channels.Agent.Core.Models
{
    /// <summary>
    /// An active user session.
    /// </summary>
    public class SessionInfo
    {
        public int Id { get; set; }
    }
}
