/*
 * A named command that can carry typed data; T is covariant, so an ICommand<T> can be assigned to
 * an ICommand of a base type of T.
 */
namespace Calrevel.Quateza.Meeting
{
    public interface ICommand
    {
        string Name { get; }
    }

    public interface ICommand<out T> : ICommand
    {
        T Data { get; }
    }
}
