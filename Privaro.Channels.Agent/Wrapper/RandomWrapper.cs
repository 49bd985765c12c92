/*
 * Exposes Random.Shared.NextDouble behind an interface, returning values in [0, 1).
 */
namespace Privaro.Channels.Agent.Wrapper;

public class RandomWrapper : IRandomWrapper
{
    public double GetRandomDouble()
    {
        return Random.Shared.NextDouble();
    }
}
