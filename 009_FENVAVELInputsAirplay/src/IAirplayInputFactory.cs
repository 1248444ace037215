/*
 * Creates an input for a connection and takes it back through Release.
 */
namespace FENVAVEL.Inputs.Airplay
{
    public interface IAirplayInputFactory
    {
        IAirplayInput Make(IConnection connection);
        void Release(IAirplayInput input);
    }
}
