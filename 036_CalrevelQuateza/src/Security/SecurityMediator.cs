/*
 * Connects the security component to the rest of the system. Idle notifications from the monitor
 * are forwarded to ISecurity. Security events in the other direction clear annotations, reset
 * inputs and the background, push the current password to the input manager, and fan out state or
 * settings messages to other parties. Start subscribes before running the initial work, and Stop
 * removes the same four handlers.
 */
using System;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.IxrinixExchange.Message;
using Calrevel.Messaging.Fanout;

namespace Calrevel.Quateza.Security
{
    public class SecurityMediator : IComponent
    {
        // constructor injection
        private readonly ISecurity _security;
        private readonly IIxrinixIdleMonitor _ixrinixIdleMonitor;
        private readonly IQuatezaServer _server;
        private readonly IWhiteboard _whiteboard;
        private readonly FENVAVEL.Inputs.IInputManager _inputManager;
        private readonly IExchangeSender<IIxrinixFanoutExchangeSendingMessage> _ixrinixFanoutSender;

        // policies
        public Action InitialWork;

        public string Name
        {
            get { return "Security Mediator"; }
        }

        public SecurityMediator(ISecurity security, IExchangeSender<IIxrinixFanoutExchangeSendingMessage> ixrinixFanoutSender, IIxrinixIdleMonitor ixrinixIdleMonitor, IQuatezaServer server, IWhiteboard whiteboard, FENVAVEL.Inputs.IInputManager inputManager)
        {
            _security = security;
            _ixrinixFanoutSender = ixrinixFanoutSender;
            _ixrinixIdleMonitor = ixrinixIdleMonitor;
            _server = server;
            _whiteboard = whiteboard;
            _inputManager = inputManager;

            InitialWork = DoInitialWork;
        }

        public void Start()
        {
            _ixrinixIdleMonitor.IxrinixIdleStateChanged += OnIxrinixIdleStateChanged;
            _security.SecurityStatusChanged += OnSecurityStatusChanged;
            _security.SecuritySettingsChanged += OnSecuritySettingsChanged;
            _security.PasswordChanged += OnPasswordChanged;
            InitialWork();
        }

        private void DoInitialWork()
        {
            var settings = _security.GetSecuritySettings();
            SetInactivitySeconds(settings);
            DoSecurityChangedPolicy();
        }

        public void Stop()
        {
            _ixrinixIdleMonitor.IxrinixIdleStateChanged -= OnIxrinixIdleStateChanged;
            _security.SecurityStatusChanged -= OnSecurityStatusChanged;
            _security.SecuritySettingsChanged -= OnSecuritySettingsChanged;
            _security.PasswordChanged -= OnPasswordChanged;
        }


        /// <summary>
        /// Only the transition to Idle is forwarded. Other idle states are ignored.
        /// </summary>
        private void OnIxrinixIdleStateChanged(IxrinixIdleState state)
        {
            if (state == IxrinixIdleState.Idle)
                _security.IxrinixIsIdle();
        }

        private void OnPasswordChanged()
        {
            DoSecurityChangedPolicy();
        }

        /// <summary>
        /// The screen and input reset happens before the fan-out message, so the time left and
        /// password sent reflect the new state.
        /// </summary>
        private void OnSecurityStatusChanged(SecuritySessionState state)
        {
            DoSecurityChangedPolicy();
            SendSessionStateChangedFanoutMessage(state);
        }

        /// <summary>
        /// Everything on screen and every input is cleared whenever the password or the secure
        /// status changes. The input manager then receives the current plain password, which is
        /// empty while security is disabled.
        /// </summary>
        private void DoSecurityChangedPolicy()
        {
            _whiteboard.ClearAllAnnotationsAndWhiteboard();
            _inputManager.RemoveAllInputs();
            _inputManager.SetIxrinixPassword(_security.GetIxrinixPassword());
            _server.UpdateBackground(BackgroundOption.Default, "");
        }

        private void SendSessionStateChangedFanoutMessage(SecuritySessionState state)
        {
            // Time left is 0 for persistent and disabled sessions, so only timed sessions report a
            // countdown.
            var secondsLeft = _security.GetSecurityTimeLeft();
            var encryptedIxrinixPassword = _security.GetEncryptedIxrinixPassword();

            var message = new SecureSessionStateChangedIxrinixExchangeMessage(secondsLeft, state, encryptedIxrinixPassword);
            _ixrinixFanoutSender.SendMessage(message);
        }

        /// <summary>
        /// Settings are read back from the security component rather than passed with the event.
        /// Other parties receive the same snapshot that sets the idle timeout.
        /// </summary>
        private void OnSecuritySettingsChanged()
        {
            var settings = _security.GetSecuritySettings();
            SetInactivitySeconds(settings);

            _ixrinixFanoutSender.SendMessage(new SecuritySettingsChangedIxrinixExchangeMessage(settings));
        }

        private void SetInactivitySeconds(SecuritySettings settings)
        {
            // Minutes are converted to seconds for the monitor. For example, 5 minutes becomes
            // 300.
            _ixrinixIdleMonitor.SetInactivitySeconds(settings.InactivityMinutes * 60);
        }
    }
}
