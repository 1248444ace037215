using System.Collections.Generic;
using System.Net;
using FENVAVEL.Inputs;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common.Meetings;
using Calrevel.Quateza.Common;
using ValreTro.Net;

namespace Calrevel.Quateza.Inputs.RemoteMeeting
{
    /// <summary>
    /// Provides the input of the presenter this unit views in a meeting: at most one, made when
    /// viewing starts and removed when it ends.
    /// </summary>
    public class RemoteMeetingInputProvider : IInputProvider
    {
        private readonly IConfigManager _configManager;
        private readonly RtpOptions _rtpOptions;
        private readonly object _lock = new object();
        private RemoteMeetingInput _input;

        public event InputAddedHandler InputAdded = delegate { };
        public event InputRemovedHandler InputRemoved = delegate { };

        public RemoteMeetingInputProvider(IConfigManager configManager, RtpOptions rtpOptions)
        {
            _configManager = configManager;
            _rtpOptions = rtpOptions;
        }

        public bool IsRunning { get; private set; }

        public bool AllowNewInputs { get; set; }

        public bool Startup()
        {
            IsRunning = true;
            return true;
        }

        public void Shutdown()
        {
            StopViewing();
            IsRunning = false;
        }

        /// <summary>
        /// Plays the presenter's output that its viewing info names, over the meeting protocol of
        /// the config, in place of any presenter viewed before; the input is provided once it
        /// plays. Returns the outcome to report to the meeting.
        /// </summary>
        public ViewingStatus View(MeetingViewingInfo viewingInfo)
        {
            lock (_lock)
            {
                StopViewing();

                int track = viewingInfo.PrimaryDisplay == PrimaryDisplay.B ? 1 : 0;
                var input = new RemoteMeetingInput(new RemoteMeetingInfo(viewingInfo, track, _configManager.Config.MeetingProtocol, _rtpOptions));
                if (input.Startup())
                {
                    _input = input;
                    InputAdded(this, input);
                }
                return input.ViewingStatus;
            }
        }

        /// <summary>
        /// Removes the viewed presenter's input, if there is one.
        /// </summary>
        public void StopViewing()
        {
            lock (_lock)
            {
                if (_input == null)
                    return;

                _input.Shutdown();
                InputRemoved(this, _input);
                _input = null;
            }
        }

        public IEnumerable<IInput> GetCurrentInputs()
        {
            lock (_lock)
            {
                return _input == null ? new IInput[0] : new IInput[] { _input };
            }
        }

        // The presenter is viewed over unicast with the login of its viewing info: no name,
        // password or multicast group of this unit applies.
        public void SetPassword(string password) { }
        public void SetName(string name) { }
        public void AddMembershipIntoMGrp(IPAddress groupAddress) { }
        public void DropMembershipFromMGrp(IPAddress groupAddress) { }
    }
}
