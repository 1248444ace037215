/*
 * A named part of the application that can be started and stopped.
 */
namespace Calrevel.Quateza
{
    public interface IComponent
    {
        string Name { get; }
        void Start();
        void Stop();
    }
}
