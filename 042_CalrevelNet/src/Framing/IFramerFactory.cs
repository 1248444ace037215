/*
 * Factory contract whose single method produces IFramer instances.
 */
namespace Calrevel.Net.Framing
{
    public interface IFramerFactory
    {
        IFramer MakeFramer();
    }
}
