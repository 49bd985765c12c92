namespace Privaro.Channels.Tools.Helpers
{
    /// <summary>
    /// Marker for AuthenticationHelper, whose members are all static.
    /// </summary>
    public interface IAuthenticationHelper
    {
    }
}
