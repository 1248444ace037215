/*
 * On entry it tells the context the device disconnected; every later event is ignored.
 */
namespace FENVAVEL.Inputs.Airplay.AirplayInput.Device.State
{
    public class DisconnectedState : NullState
    {
        public override void OnEnter(IContext context)
        {
            context.OnDisconnected();
        }
    }
}
