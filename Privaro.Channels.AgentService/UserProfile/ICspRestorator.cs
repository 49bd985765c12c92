/*
 * Declares a single parameterless RestoreAllProfiles operation that returns a bool.
 */
namespace Privaro.Channels.AgentService.UserProfile
{
    public interface ICspRestorator
    {
        bool RestoreAllProfiles();
    }
}
