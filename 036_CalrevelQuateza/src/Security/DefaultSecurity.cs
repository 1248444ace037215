/*
 * Keeps the security settings and decides which session strategy is active: persistent, timed or
 * disabled. Public operations change the settings inside _threadsafe.Run and then call
 * OnSecuritySettingsChanged. That method picks the strategy again, starts or stops the session
 * timer, and queues SecuritySettingsChanged, PasswordChanged and SecurityStatusChanged through
 * addPendingEvent instead of raising them inline. Passwords are stored encrypted in the settings
 * and decrypted only when compared or requested. The timer callback feeds back into
 * EndSecuritySession, which ends a timed session when its end time arrives.
 */
using System;
using FENVAVEL.Concurrency;
using FENVAVEL.Logging;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Calrevel.Quateza.Security.StandardSessionStrategy;
using Calrevel.Sys.Crypto;

namespace Calrevel.Quateza.Security
{
    public class DefaultSecurity : ISecurity, IComponent
    {
        // constructor injection
        private readonly SecuritySettings _settings;
        private readonly IValidator<SecuritySettings> _validator;
        private readonly IEncryption _encryption;
        private readonly ITimerFactory _timerFactory;
        private readonly IPasswordGenerator _passwordGenerator;
        private readonly string _servicePassword;

        // for threadsafety
        private readonly Threadsafe _threadsafe;

        // not injected
        private IStandardSessionStrategy _standardSessionStrategy;
        /// <summary>
        /// Tracks the IsSecure value last reported through SecurityStatusChanged, so the status
        /// event fires only when that value actually flips.
        /// </summary>
        private bool _currentlySecure;

        // for timed session
        private ITimer _currentTimer;

        // events
        public event Action<SecuritySessionState> SecurityStatusChanged = state => {};
        public event Action SecuritySettingsChanged = () => {};
        public event Action PasswordChanged = () => {};
        
        // testability
        public Func<DateTime> DateTimeNow = () => DateTime.Now;

        public string Name
        {
            get { return "Security"; }
        }

        public DefaultSecurity(SecuritySettings settings, IValidator<SecuritySettings> validator, IEncryption encryption,
            ITimerFactory timerFactory, IPasswordGenerator passwordGenerator, string servicePassword)
        {
            // The settings are copied, so later changes made by the caller to its own instance do
            // not reach this object.
            _settings = settings.Copy();
            _validator = validator;
            _encryption = encryption;
            _timerFactory = timerFactory;
            _passwordGenerator = passwordGenerator;
            _servicePassword = servicePassword;
            _threadsafe = new Threadsafe();

            _currentlySecure = false;
            // The object starts insecure. If Start then selects a persistent or timed strategy,
            // the change from Disabled queues a Secure status event.
            _standardSessionStrategy = new DisabledSecurityStrategy();
        }

        public void Start()
        {
            // At startup no settings-changed event is raised. Only the strategy selection can
            // queue an event, and only when security turns on.
            _threadsafe.Run(addPendingEvent =>
            {
                // end timed security at startup when Restart Override or Inactive Override is enabled
                if (_settings.IsRestartOverrideEnabled || _settings.IsInactiveOverrideEnabled)
                    EndSecurity(true, false, false);

                // Idle-restart mode implies a persistent session, which is the same rule
                // SetSecuritySettings applies.
                if (_settings.StartNewSecureSessionOnIdle)
                    _settings.IsForeverSecure = true;

                SetStandardSessionStrategy(addPendingEvent);
            });
        }

        public void Stop()
        {
            _threadsafe.Run(StopTimer);
        }

        /// <summary>
        /// Switches to a persistent session using a freshly generated password. The plain password
        /// is returned to the caller, while only its encrypted form is stored. Turning
        /// StartNewSecureSessionOnIdle off here stops an idle event from replacing this password.
        /// </summary>
        public string StartSecureSession()
        {
            return _threadsafe.Run(addPendingEvent =>
            {
                var initialSettings = _settings.Copy();

                var ixrinixPassword = GenerateMeetingPassword();
                _settings.IsForeverSecure = true;
                _settings.StartNewSecureSessionOnIdle = false;
                _settings.PersistentPassword = _encryption.Encrypt(ixrinixPassword, null, null);
                OnSecuritySettingsChanged(initialSettings, addPendingEvent);
                return ixrinixPassword;
            });
        }

        /// <summary>
        /// Starts or extends a timed session lasting duration seconds. For example, 300 sets
        /// SessionEndTime to now plus 5 minutes and starts a 300-second timer. If IsForeverSecure
        /// is already true, the persistent strategy still wins and this password is stored but not
        /// used.
        /// </summary>
        public bool SetIxrinixPassword(string password, int duration)
        {
            // Input is checked before the thread-safe section, so bad input returns false without
            // touching the settings or raising events.
            if (!IsSetIxrinixPasswordInputValid(password, duration)) return false;

            return _threadsafe.Run(addPendingEvent =>
            {
                Log.Debug("Setting password with duration {0}", duration);

                var initialSettings = _settings.Copy();
                
                _settings.SecurePassword = _encryption.Encrypt(password, null, null);
                _settings.SessionEndTime = DateTimeNow().AddSeconds(duration);
                
                OnSecuritySettingsChanged(initialSettings, addPendingEvent);

                return true;
            });
        }

        private bool IsSetIxrinixPasswordInputValid(string password, int duration)
        {
            if (!IsValidPassword(password))
            {
                Log.Warn("Attempted to set an invalid password");
                return false;
            }
            if (duration <= 0)
            {
                Log.Warn("Attempted to set an invalid duration: {0}", duration);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Ends the timed, persistent and idle-restart modes together, which leaves the disabled
        /// strategy in place.
        /// </summary>
        public bool EndSecureSession()
        {
            return _threadsafe.Run(addPendingEvents =>
            {
                EndSecurityAndRaiseEvents(SecuritySessionState.EndedThroughJalvera, true, true, true, addPendingEvents);
                return true;
            });
        }

        /// <summary>
        /// Ends only the timed part. This is the path the timer callback uses, so a persistent
        /// session survives the timer.
        /// </summary>
        public void EndSecuritySession(SecuritySessionState state)
        {
            _threadsafe.Run(addPendingEvent => EndSecurityAndRaiseEvents(state, true, false, false, addPendingEvent));
        }

        /// <summary>
        /// The snapshot is taken before ending security, so OnSecuritySettingsChanged can detect
        /// what changed and report the given state as the reason.
        /// </summary>
        private void EndSecurityAndRaiseEvents(SecuritySessionState state, bool endTimedSecurity, bool endPersistent, bool endIdle, Action<Action> addPendingEvent)
        {
            var initialSettings = _settings.Copy();

            EndSecurity(endTimedSecurity, endPersistent, endIdle);

            OnSecuritySettingsChanged(initialSettings, addPendingEvent, state);
        }

        private void EndSecurity(bool endTimedBased, bool endPersistent, bool endIdleBased)
        {
            Log.Debug("Ending Security. Timed: {0}, Persistent: {1}, Idle: {2}", endTimedBased, endPersistent, endIdleBased);

            if (endTimedBased)
                _settings.SessionEndTime = DateTime.MinValue;

            if (endPersistent)
                _settings.IsForeverSecure = false;

            if (endIdleBased)
                _settings.StartNewSecureSessionOnIdle = false;
        }

        /// <summary>
        /// Returns true or false and never throws, because any exception, including one from
        /// decryption, is logged and reported as invalid. With the disabled strategy, a
        /// secure-session check accepts any password.
        /// </summary>
        public bool ValidatePassword(string password, SecuritySessionType sessionType)
        {
            return _threadsafe.Run(() =>
            {
                var isValid = false;
                try
                {
                    Log.Trace("Validating unencrypted password for session type {0}", sessionType);

                    switch (sessionType)
                    {
                        case SecuritySessionType.SecureSession:
                            isValid = _standardSessionStrategy.DoPasswordsMatch(password, _settings);
                            break;
                        case SecuritySessionType.AdministratorSession:
                            // The service password is checked first, so it grants administrator
                            // access whatever AdminPassword holds.
                            if (password == _servicePassword)
                            {
                                Log.Info("Valid service password used");
                                isValid = true;
                            }
                            else
                            {
                                var adminPass = _encryption.Decrypt(_settings.AdminPassword, null, null);
                                isValid = password == adminPass;
                            }
                            break;
                        default:
                            Log.Warn("Unknown session type given: {0}", sessionType);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Exception in ValidatePassword");
                }

                Log.Debug("Password valid: {0}", isValid);
                return isValid;
            });
        }

        /// <summary>
        /// Decrypts first and then applies exactly the same rules as ValidatePassword. An exception
        /// from this Decrypt is not caught here.
        /// </summary>
        public bool ValidateEncryptedPassword(string encryptedPassword, SecuritySessionType sessionType)
        {
            return _threadsafe.Run(() =>
            {
                Log.Debug("Validating encrypted password.");
                var password = _encryption.Decrypt(encryptedPassword, null, null);
                var success = ValidatePassword(password, sessionType);
                Log.Debug("Password valid: {0}", success);
                return success;
            });
        }

        // The idle monitor detected inactivity
        public void IxrinixIsIdle()
        {
            // Idle-restart mode takes precedence. It rotates the persistent password, which raises
            // PasswordChanged. Only when that mode is off does the inactive override end a timed
            // session with StandardSessionTimedOut. If neither is set, going idle does nothing.
            _threadsafe.Run(addPendingEvent =>
            {
                if (_settings.StartNewSecureSessionOnIdle)
                {
                    var initialSettings = _settings.Copy();
                    SetNewRandomPassword();
                    OnSecuritySettingsChanged(initialSettings, addPendingEvent);
                }
                else if (_settings.IsInactiveOverrideEnabled)
                {
                    EndSecurityAndRaiseEvents(SecuritySessionState.StandardSessionTimedOut, true, false, false, addPendingEvent);
                }
            });
        }

        public string GetIxrinixPassword()
        {
            return _threadsafe.Run(() => _standardSessionStrategy.GetPassword(_settings));
        }

        public string GetEncryptedIxrinixPassword()
        {
            return _threadsafe.Run(() => _standardSessionStrategy.GetEncryptedPassword(_settings));
        }

        /// <summary>
        /// Delegates to the active strategy. For example, a timed session ending 90.7 seconds from
        /// now gives 90, while the persistent and disabled strategies give 0.
        /// </summary>
        public int GetSecurityTimeLeft()
        {
            return _threadsafe.Run(() =>
            {
                var now = DateTimeNow();
                return _standardSessionStrategy.GetTimeLeft(now, _settings);
            });
        }

        /// <summary>
        /// Hands out a Copy() result, with IsMeetingSecure filled in from the active strategy,
        /// rather than the internal _settings object.
        /// </summary>
        public SecuritySettings GetSecuritySettings()
        {
            return _threadsafe.Run(() =>
            {
                var settings = _settings.Copy();
                settings.IsMeetingSecure = _standardSessionStrategy.IsSecure;

                return settings;
            });
        }

        /// <summary>
        /// SessionEndTime and SecurePassword are not taken from the input. Timed sessions are
        /// changed only through SetIxrinixPassword and the End methods.
        /// </summary>
        public bool SetSecuritySettings(SecuritySettings settings)
        {
            if (!IsSetSecuritySettingsValid(settings)) return false;

            return _threadsafe.Run(addPendingEvent =>
            {
                Log.Debug("Setting new security settings: {0}", settings);

                var initialSettings = _settings.Copy();

                // An empty or null password in the input means keep the current one. A non-empty
                // one is encrypted before it is stored.
                UpdatePasswordsIfClientSentNewPasswords(settings);

                _settings.IsRestartOverrideEnabled = settings.IsRestartOverrideEnabled;
                _settings.IsInactiveOverrideEnabled = settings.IsInactiveOverrideEnabled;
                _settings.InactivityMinutes = settings.InactivityMinutes;
                _settings.IsForeverSecure = settings.IsForeverSecure;
                _settings.StartNewSecureSessionOnIdle = settings.StartNewSecureSessionOnIdle;

                // this setting overrules IsForeverSecure
                if (_settings.StartNewSecureSessionOnIdle) _settings.IsForeverSecure = true;

                OnSecuritySettingsChanged(initialSettings, addPendingEvent);

                return true;
            });
        }

        private bool IsSetSecuritySettingsValid(SecuritySettings settings)
        {
            var validationResult = _validator.IsValid(settings);
            if (!validationResult.IsValid)
            {
                Log.Warn("Invalid SetSecuritySettings input: {0}", validationResult.GetErrorsAsSingleString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both passwords arrive in plain text from the caller and are stored only in encrypted
        /// form.
        /// </summary>
        private void UpdatePasswordsIfClientSentNewPasswords(SecuritySettings settings)
        {
            if (IsValidPassword(settings.AdminPassword))
                _settings.AdminPassword = _encryption.Encrypt(settings.AdminPassword, null, null);

            if (IsValidPassword(settings.PersistentPassword))
                _settings.PersistentPassword = _encryption.Encrypt(settings.PersistentPassword, null, null);
        }

        private bool IsValidPassword(string password)
        {
            return !string.IsNullOrEmpty(password);
        }

        public string GenerateMeetingPassword()
        {
            return _passwordGenerator.GeneratePassword();
        }

        /// <summary>
        /// Compares the active strategy's IsSecure with the value last reported. Only a real change
        /// updates _currentlySecure and queues the event.
        /// </summary>
        private void OnSecurityStatusChanged(SecuritySessionState state, Action<Action> addPendingEvent)
        {
            var isSecure = _standardSessionStrategy.IsSecure;
            if (isSecure == _currentlySecure) return;

            _currentlySecure = isSecure;
            addPendingEvent(() =>
            {
                Log.Debug("Raising SecurityStatusChanged: {0}", state);
                SecurityStatusChanged(state);
            });
        }

        /// <summary>
        /// Does nothing when the settings compare equal to the snapshot. The "before" password is
        /// read through the strategy that was active before the change. So when moving from
        /// disabled, which reports an empty string, to persistent, which reports the stored
        /// password, PasswordChanged is raised.
        /// </summary>
        private void OnSecuritySettingsChanged(SecuritySettings initialSettings, Action<Action> addPendingEvent, SecuritySessionState? reason = null)
        {
            if (_settings.Equals(initialSettings)) return;

            var initialEncryptedPassword = _standardSessionStrategy.GetEncryptedPassword(initialSettings);

            // this setting MUST be handled here
            if (_settings.StartNewSecureSessionOnIdle && !initialSettings.StartNewSecureSessionOnIdle)
            {
                EndSecurity(true, false, false);
                SetNewRandomPassword();
            }

            // after handling any settings, set the strategy once
            SetStandardSessionStrategy(addPendingEvent);

            // The "after" password is read only once the new strategy is in place, so a change of
            // strategy alone can count as a password change.
            var raisePasswordChanged = _standardSessionStrategy.GetEncryptedPassword(_settings) != initialEncryptedPassword;

            if (!reason.HasValue)
            {
                // THIS IS A FAILSAFE THAT SHOULD NEVER BE HIT
                // designed to always set some sort of reason if the caller didn't specify
                // and to provide the most likely reason

                reason = _standardSessionStrategy.IsSecure ? SecuritySessionState.Secure : SecuritySessionState.EndedThroughJalvera;
            }

            // Queued order is SecuritySettingsChanged, then PasswordChanged if needed, then the
            // status event. A change from insecure to secure is an exception: its Secure status
            // event was already queued during SetStandardSessionStrategy, so the status call below
            // then finds nothing new.
            addPendingEvent(() =>
            {
                Log.Debug("Raising SecuritySettingsChanged");
                SecuritySettingsChanged();

                if (raisePasswordChanged)
                {
                    Log.Debug("Raising PasswordChanged");
                    PasswordChanged();
                }
            });

            OnSecurityStatusChanged(reason.Value, addPendingEvent);
        }

        private void SetNewRandomPassword()
        {
            _settings.PersistentPassword = _encryption.Encrypt(GenerateMeetingPassword(), null, null);
        }

        /// <summary>
        /// The choice order is persistent first, then timed if SessionEndTime is still in the
        /// future, and otherwise disabled. Any running timer is stopped first, so at most one timer
        /// is ever active.
        /// </summary>
        private void SetStandardSessionStrategy(Action<Action> addPendingEvent)
        {
            var previousStrategy = _standardSessionStrategy;

            StopTimer();

            if (_settings.IsForeverSecure)
            {
                _standardSessionStrategy = new PersistentSecurityStrategy(_encryption);
            }
            else if (IsSessionEndTimeInTheFuture())
            {
                _standardSessionStrategy = new TimedSecurityStrategy(_encryption);

                // start the timer
                var timeUntilSessionEnd = GetSecurityTimeLeft();
                Log.Debug("Starting session timer for: {0}", timeUntilSessionEnd);
                _currentTimer = _timerFactory.StartNewTimer(timeUntilSessionEnd, false, TimerCallback);
            }
            else
            {
                _standardSessionStrategy = new DisabledSecurityStrategy();
            }

            Log.Debug("Set session strategy to: {0}", _standardSessionStrategy);

            // if going from insecure to secure
            if (previousStrategy is DisabledSecurityStrategy && !(_standardSessionStrategy is DisabledSecurityStrategy))
                OnSecurityStatusChanged(SecuritySessionState.Secure, addPendingEvent);
        }

        /// <summary>
        /// When the timer fires, the timed session ends with TimedSessionOver. Unless the session
        /// is persistent, the strategy falls back to disabled.
        /// </summary>
        private void TimerCallback(ITimer timerInstance)
        {
            Log.Debug("Security timer finished");
            EndSecuritySession(SecuritySessionState.TimedSessionOver);
        }

        private void StopTimer()
        {
            if (_currentTimer != null)
            {
                Log.Debug("Stopping timed session timer");
                _currentTimer.Stop();
                _currentTimer = null;
            }
        }

        private bool IsSessionEndTimeInTheFuture()
        {
            return _settings.SessionEndTime > DateTimeNow();
        }

        private static readonly TraceQueue Log = new TraceQueue(typeof(DefaultSecurity));
    }
}
