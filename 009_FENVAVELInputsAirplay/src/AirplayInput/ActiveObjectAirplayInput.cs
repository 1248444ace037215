using FENVAVEL.Concurrency;

namespace FENVAVEL.Inputs.Airplay.AirplayInput
{
    /// <summary>
    /// Wraps an input so that commands run on one active object and events are raised on another.
    /// </summary>
    public class ActiveObjectAirplayInput : ActiveObjectH264Input, IAirplayInput
    {
        public event System.Action<IAirplayInput> Disconnected = a => {};
        public event VideoFrameReceivedHandler VideoFrameAvailable = (a,b,c) => {};

        public readonly IAirplayInput WrappedInput;

        public ActiveObjectAirplayInput(IActiveObject commandActiveObject, IActiveObject eventActiveObject, IAirplayInput wrappedInput)
            : base(commandActiveObject, eventActiveObject, wrappedInput)
        {
            WrappedInput = wrappedInput;

            // Events from the wrapped input are re-raised on the event active object, so
            // subscribers never run on the thread that produced them. Disconnected names this
            // input, the one its users hold.
            WrappedInput.Disconnected += source => EnqueueEvent(() => Disconnected(this));
            WrappedInput.VideoFrameAvailable += (source, resetLayout, frame) => EnqueueEvent(() => VideoFrameAvailable(source, resetLayout, frame));
        }

        public bool ForceDisconnect()
        {
            return EnqueueCommand(i => i.ForceDisconnect());
        }

        /// <summary>
        /// Waits for the command to run and returns its result to the caller.
        /// </summary>
        public bool IsUsingConnection(IConnection connection)
        {
            return EnqueueCommand(i => i.IsUsingConnection(connection));
        }

        private void EnqueueCommand(System.Action<IAirplayInput> work)
        {
            EnqueueCommand(WrappedInput, work);
        }

        private T EnqueueCommand<T>(System.Func<IAirplayInput, T> work)
        {
            return EnqueueCommand(WrappedInput, work);
        }
    }
}
