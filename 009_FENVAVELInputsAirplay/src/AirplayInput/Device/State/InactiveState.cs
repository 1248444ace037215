/*
 * The state each new device starts in; it overrides nothing from StateBase.
 */
namespace FENVAVEL.Inputs.Airplay.AirplayInput.Device.State
{
    public class InactiveState : StateBase
    {
    }
}
