/*
 * Builds each input as a StateMachineDevice on the connection, starting in an InactiveState from
 * the state factory, wrapped in a DeviceAirplayInput. Release has nothing to do, since Make keeps
 * no reference to what it builds.
 */
using FENVAVEL.Inputs.Airplay.AirplayInput.Device;
using FENVAVEL.Inputs.Airplay.AirplayInput.Device.State;

namespace FENVAVEL.Inputs.Airplay.AirplayInput
{
    public class DeviceAirplayInputFactory : IAirplayInputFactory
    {
        private readonly IStateFactory _stateFactory;

        public DeviceAirplayInputFactory(IStateFactory stateFactory)
        {
            _stateFactory = stateFactory;
        }

        public IAirplayInput Make(IConnection connection)
        {
            IState inactiveState = _stateFactory.Make<InactiveState>();
            var device = new StateMachineDevice(connection, inactiveState, _stateFactory);
            return new DeviceAirplayInput(device);
        }

        public void Release(IAirplayInput input)
        {
        }
    }
}
