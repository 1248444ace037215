using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Calrevel.Updater.AppStart.ServerWatchdog.ServerRunner.EnvironmentConfigurator;
using FENVAVEL.Logging;
using Xunit;

namespace Tests.Quateza
{
    public partial class QuatezaServerTests
    {
        /// <summary>
        /// No adapter here is named like the unit's (NicName1 and NicName2), so the server shows
        /// the registry's values and writes each adapter as not up. The updater's configurator
        /// sets an address through WMI, which Mono lacks; the line SetIPAddress logs first says
        /// what it was given.
        /// </summary>
        [Fact]
        public void ANetworkChangeGoesToTheUpdatersRegistryAndRestartsTheServerAfterTheReplyAndAnUnchangedOneWritesNothing()
        {
            using (var unit = new Unit())
            {
                var settings = unit.Client.GetNodeSettings().Response;
                Assert.True(unit.Client.SetNodeSettings(settings).Response);
                Assert.False(unit.Env.MakeRegistry().IsDhcp.Exists());
                Assert.False(unit.Exits.Calls.TryTake(out _, TimeSpan.FromMilliseconds(500)));

                settings.IsDHCP = false;
                settings.IPv4AddressString = "10.1.2.3";
                settings.SubnetMaskString = "255.255.255.0";
                settings.DefaultGatewayString = "10.1.2.1";
                settings.IsDHCPNetwork2 = true;
                var replied = new ManualResetEventSlim();
                var repliedBeforeExit = new BlockingCollection<bool>();
                unit.Exits.Exiting = () => repliedBeforeExit.Add(replied.Wait(Wait));
                Assert.True(unit.Client.SetNodeSettings(settings).Response);
                replied.Set();
                Assert.True(unit.Next(repliedBeforeExit));
                Assert.Equal("RestartThisApplication", unit.Next(unit.Exits.Calls));
                var shown = unit.Client.GetNodeSettings().Response;
                Assert.Equal(new object[] { "10.1.2.3", "255.255.255.0", false, true }, new object[] { shown.IPv4AddressString, shown.SubnetMaskString, shown.IsDHCP, shown.IsDHCPNetwork2 });

                // Network 1 is static and not up, so it is left; network 2 goes to DHCP.
                var applied = new List<string>();
                Action<string> onLog = m => { if (m != null && m.StartsWith("SetIPAddress")) applied.Add(m); };
                TraceQueue.UnknownMessageLogged += onLog;
                try
                {
                    new NicIpAddressEnvironmentConfigurator(unit.Env.MakeRegistry()).SetupEnvironment();
                }
                finally
                {
                    TraceQueue.UnknownMessageLogged -= onLog;
                }
                Assert.Equal(new[] { "SetIPAddress called with useDhcp:True addresses:  subnetMasks:  gateways:  dnsAddresses: " }, applied);
            }
        }
    }
}
