/*
 * Creates a new LengthPrefixFramer on every call, so each connection gets its own buffers.
 */
namespace Calrevel.Net.Framing.FramerFactory
{
    public class LengthPrefixFramerFactory : IFramerFactory
    {
        public IFramer MakeFramer()
        {
            return new LengthPrefixFramer();
        }
    }
}
