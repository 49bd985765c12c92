/*
 * Supplies random doubles through a replaceable interface.
 */
namespace Privaro.Channels.Agent.Wrapper
{
    public interface IRandomWrapper
    {
        double GetRandomDouble();
    }
}
