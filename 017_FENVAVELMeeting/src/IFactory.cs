/*
 * Factory contracts: creation without input, and creation from a source with matching release.
 */
namespace FENVAVEL.Meeting
{
    public interface IFactory<out T>
    {
        T Make();
    }

    public interface IFactory<in TSource, TResult>
    {
        TResult Make(TSource source);
        void Release(TResult item);
    }
}
