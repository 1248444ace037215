using System;
using System.Collections.Generic;
using System.Linq;
using FENVAVEL.Inputs;
using FENVAVEL.Logging;

namespace Calrevel.Quateza
{
    /// <summary>
    /// Holds the input providers: passes on their inputs coming and going and the media of those
    /// inputs, hands each provider the current password, and switches input audio for meetings.
    /// </summary>
    public class InputManager : IInputManager, IAudioManager
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(InputManager));

        private readonly List<IInputProvider> _inputProviders;
        private readonly object _lock;
        private string _ixrinixPassword;

        public event InputAddedHandler InputAdded = delegate { };
        public event InputRemovedHandler InputRemoved = delegate { };
        public event MediaEventHandler MediaEvent = delegate { };

        public InputManager()
        {
            _inputProviders = new List<IInputProvider>();
            _lock = new object();
        }

        /// <summary>
        /// The provider gets the current password; its inputs, present and future, are passed on.
        /// </summary>
        public void AddInputProvider(IInputProvider inputProvider)
        {
            string password;
            lock (_lock)
            {
                if (_inputProviders.Contains(inputProvider))
                    return;
                _inputProviders.Add(inputProvider);
                password = _ixrinixPassword;
            }

            inputProvider.InputAdded += InputProviderOnInputAdded;
            inputProvider.InputRemoved += InputProviderOnInputRemoved;
            inputProvider.SetPassword(password);

            var currentInputs = inputProvider.GetCurrentInputs();
            if (currentInputs != null)
            {
                foreach (var input in currentInputs.ToList())
                    InputProviderOnInputAdded(inputProvider, input);
            }
        }

        public IEnumerable<IInputProvider> GetInputProviders()
        {
            lock (_lock)
            {
                return _inputProviders.ToList();
            }
        }

        /// <summary>
        /// Every input of every provider.
        /// </summary>
        public List<IInput> GetInputs()
        {
            return GetInputProviders()
                .SelectMany(p => p.GetCurrentInputs() ?? Enumerable.Empty<IInput>())
                .ToList();
        }

        public void RemoveAllInputs()
        {
            foreach (var input in GetInputs())
            {
                var disconnectable = input as ISupportForcedDisconnect;
                if (disconnectable == null)
                    continue;

                try
                {
                    Log.Debug("Disconnecting input {0}", input.Name);
                    disconnectable.ForceDisconnect();
                }
                catch (Exception e)
                {
                    Log.Warn(e, "Error disconnecting input {0}", input.Name);
                }
            }
        }

        public void SetIxrinixPassword(string password)
        {
            lock (_lock)
            {
                _ixrinixPassword = password;
            }

            foreach (var inputProvider in GetInputProviders())
                inputProvider.SetPassword(password);
        }

        public Guid? DisableAllAudioAndReturnIdOfPrevouslyEnabledAudio()
        {
            Guid? previouslyEnabled = null;
            foreach (var input in GetInputs().Where(i => i.IsAudioSupported && i.IsAudioEnabled))
            {
                if (previouslyEnabled == null)
                    previouslyEnabled = input.ID;
                input.EnableAudio(false);
            }
            return previouslyEnabled;
        }

        public void EnableAudio(Guid inputId, bool isAudioEnabled)
        {
            var input = GetInputs().FirstOrDefault(i => i.ID == inputId);
            if (input == null)
            {
                Log.Debug("No input {0} to set audio on.", inputId);
                return;
            }
            input.EnableAudio(isAudioEnabled);
        }

        private void InputProviderOnInputAdded(object sender, IInput inputAdded)
        {
            var h264Input = inputAdded as IH264Input;
            if (h264Input != null)
                h264Input.MediaEvent += OnMediaEvent;

            InputAdded(sender, inputAdded);
        }

        private void InputProviderOnInputRemoved(object sender, IInput inputRemoved)
        {
            var h264Input = inputRemoved as IH264Input;
            if (h264Input != null)
                h264Input.MediaEvent -= OnMediaEvent;

            InputRemoved(sender, inputRemoved);
        }

        private void OnMediaEvent(MediaEventArgs args)
        {
            MediaEvent(args);
        }
    }
}
