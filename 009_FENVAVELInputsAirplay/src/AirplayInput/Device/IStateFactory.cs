/*
 * Builds a state by type; StateFactory returns a new instance on each call.
 */
namespace FENVAVEL.Inputs.Airplay.AirplayInput.Device
{
    public interface IStateFactory
    {
        IState Make<T>() where T : IState;
    }
}
