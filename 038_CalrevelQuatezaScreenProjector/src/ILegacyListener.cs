/*
 * Declares a listener contract that has only start and stop operations.
 */
namespace Calrevel.Quateza.ScreenProjector
{
    using Calrevel.Net;

    internal interface ILegacyListener
    {
        void Start();
        void Stop();
    }
}
