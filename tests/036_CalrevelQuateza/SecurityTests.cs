using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Calrevel.Quateza;
using Calrevel.Quateza.Common;
using Calrevel.Quateza.IxrinixIdleMonitor;
using Calrevel.Quateza.Security;
using Calrevel.Quateza.Security.PasswordGenerator;
using FENVAVEL.Concurrency;
using FENVAVEL.Concurrency.Timer;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Xunit;

namespace Tests.Quateza
{
    public class SecurityTests
    {
        private static DefaultSecurity MakeSecurity(Server server)
        {
            var securitySettings = server.MakeConfigManager().MakeSecuritySettingsFromConfig();
            return new DefaultSecurity(securitySettings, new SecuritySettingsValidator(), server.Encryption, new SystemTimersTimerFactory(),
                new LowercaseEasyToReadPasswordGenerator(6), "brioservice");
        }

        [Fact]
        public void ATimedSessionChecksItsPasswordAndEndsWhenItsTimeIsUp()
        {
            using (var server = new Server())
            {
                var security = MakeSecurity(server);
                var states = new List<SecuritySessionState>();
                var ended = new ManualResetEvent(false);
                security.SecurityStatusChanged += s => { states.Add(s); if (s == SecuritySessionState.TimedSessionOver) ended.Set(); };
                security.Start();

                Assert.True(security.SetIxrinixPassword("4321", 2));
                Assert.True(security.GetSecuritySettings().IsMeetingSecure);
                Assert.True(security.ValidatePassword("4321", SecuritySessionType.SecureSession));
                Assert.False(security.ValidatePassword("1234", SecuritySessionType.SecureSession));
                Assert.True(security.ValidatePassword("admin", SecuritySessionType.AdministratorSession));

                Assert.True(ended.WaitOne(5000));
                Assert.False(security.GetSecuritySettings().IsMeetingSecure);
                Assert.Equal(new[] { SecuritySessionState.Secure, SecuritySessionState.TimedSessionOver }, states.ToArray());
                security.Stop();
            }
        }

        [Fact]
        public void AnIdleUnitGetsANewPasswordWhenSetToDoSo()
        {
            using (var server = new Server())
            {
                var security = MakeSecurity(server);
                security.Start();
                var settings = security.GetSecuritySettings();
                settings.StartNewSecureSessionOnIdle = true;
                Assert.True(security.SetSecuritySettings(settings));
                var before = security.GetIxrinixPassword();
                var changed = 0;
                security.PasswordChanged += () => changed++;

                security.IxrinixIsIdle();

                var after = security.GetIxrinixPassword();
                Assert.NotEqual(before, after);
                Assert.Matches("^[a-z]{6}$", after);
                Assert.Equal(1, changed);
            }
        }

        [Fact]
        public void TheIdleMonitorGoesInUseWaitingAndIdleAsAnInputComesAndGoes()
        {
            using (var server = new Server())
            {
                IWhiteboard whiteboard;
                var meeting = server.MakeMeeting(server.MakeConfigManager(), out whiteboard);
                var inputManager = new InputManager();
                var provider = new Provider();
                inputManager.AddInputProvider(provider);
                var monitor = new ServerWatchingIxrinixIdleMonitorComponent(whiteboard, meeting, inputManager);
                var states = new List<IxrinixIdleState>();
                var idle = new ManualResetEvent(false);
                monitor.IxrinixIdleStateChanged += s => { lock (states) states.Add(s); if (s == IxrinixIdleState.Idle) idle.Set(); };
                monitor.SetInactivitySeconds(2);

                var input = new ConnectedInput("laptop");
                provider.Add(input);
                monitor.Start();
                try
                {
                    Assert.True(SpinWait.SpinUntil(() => { lock (states) return states.Count == 1; }, 5000));
                    provider.Remove(input);
                    Assert.True(idle.WaitOne(6000));
                    Thread.Sleep(2500);
                }
                finally
                {
                    monitor.Stop();
                }
                lock (states)
                    Assert.Equal(new[] { IxrinixIdleState.InUse, IxrinixIdleState.Waiting, IxrinixIdleState.Idle }, states.ToArray());
            }
        }
    }
}
