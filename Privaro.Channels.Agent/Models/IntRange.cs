/*
 * Holds a mutable pair of integer bounds, which NetworkChangeHandler reads as seconds.
 */
namespace Privaro.Channels.Agent.Models
{
    public class IntRange
    {
        public IntRange(int min, int max)
        {
            Min = min;
            Max = max;
        }
        public int Min { get; set; }
        public int Max { get; set; }
    }
}
