/*
 * Decorates another IAirplayInputFactory. Make lets the inner factory build the input and wraps it
 * in an ActiveObjectAirplayInput, so every input made here uses the same command and event active
 * objects. Release unwraps that decorator and hands its WrappedInput back to the inner factory.
 */
using FENVAVEL.Concurrency;

namespace FENVAVEL.Inputs.Airplay.AirplayInput
{
    public class ActiveObjectAirplayInputFactory : IAirplayInputFactory
    {
        private readonly IActiveObject _commandActiveObject;
        private readonly IActiveObject _eventActiveObject;
        private readonly IAirplayInputFactory _airplayInputFactory;

        public ActiveObjectAirplayInputFactory(IActiveObject commandActiveObject, IActiveObject eventActiveObject,
            IAirplayInputFactory airplayInputFactory)
        {
            _commandActiveObject = commandActiveObject;
            _eventActiveObject = eventActiveObject;
            _airplayInputFactory = airplayInputFactory;
        }

        public IAirplayInput Make(IConnection connection)
        {
            IAirplayInput airplayInput = _airplayInputFactory.Make(connection);
            return new ActiveObjectAirplayInput(_commandActiveObject, _eventActiveObject, airplayInput);
        }

        public void Release(IAirplayInput input)
        {
            // Any input that is not an ActiveObjectAirplayInput, including null, is ignored and
            // never reaches the inner factory.
            var activeObjectAirplayInput = input as ActiveObjectAirplayInput;
            if (activeObjectAirplayInput == null)
            {
                return;
            }

            _airplayInputFactory.Release(activeObjectAirplayInput.WrappedInput);
        }
    }
}
