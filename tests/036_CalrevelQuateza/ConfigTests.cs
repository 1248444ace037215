using System.IO;
using Calrevel.Quateza;
using Calrevel.Quateza.Inputs.Video;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Fix.Jalvera.Quateza.Wifi;
using Xunit;

namespace Tests.Quateza
{
    public class ConfigTests
    {
        [Fact]
        public void AnEditIsSavedAndADamagedFileIsReadFromItsBackup()
        {
            using (var server = new Server())
            {
                var changes = 0;
                var configManager = server.MakeConfigManager();
                configManager.ConfigChanged += c => changes++;
                configManager.EditConfig(c => { c.NodeName = "Room 1"; return true; });
                configManager.EditConfig(c => { c.NodeName = "Room 2"; return false; });
                Assert.Equal(1, changes);

                File.WriteAllText(server.ConfigFile, "<Config><NodeName>");
                Assert.Equal("Room 1", server.MakeConfigManager().Config.NodeName);
            }
        }

        [Fact]
        public void ANewConfigHasTheDefaultPasswordsEncrypted()
        {
            using (var server = new Server())
            {
                var security = server.MakeConfigManager().MakeSecuritySettingsFromConfig();

                Assert.Equal("admin", server.Encryption.Decrypt(security.AdminPassword));
                Assert.Equal("share", server.Encryption.Decrypt(security.PersistentPassword));
            }
        }

        [Fact]
        public void SettingsAreStoredUnderTheConfigNames()
        {
            using (var server = new Server())
            {
                var nodeSettings = new NodeSettings
                {
                    Name = "Room 7", Location = "Floor 3", WifiSSID = "ap", WifiPassword = "apsecret", WifiChannel = 11,
                    PrimaryDisplayOutput = PrimaryDisplay.B, JPEGQuality = 80, DisplayNetwork = NetworkDisplay.WiredNic2,
                    DisplayWirelessSSID = "guestnet", DisplayWirelessPassword = "guestkey", UseDomainName2 = true, DomainName2 = "room7.local",
                    MeetingEncodingBitRate = 4096, MeetingFrameRate = 15, MeetingResolutionMaxWidth = 1280, MeetingMTUSize = 1300,
                    MeetingQoS = 2, MeetingPresetSelected = 1, NetworkUsageType = 2, MeetingProtocol = "tcp", ProjectorProtocol = "none",
                    OutputResolutionString = "1920x1080 60Hz", OutputCount = 2, BackgroundType = BackgroundOption.Color, BackgroundColor = "#102030",
                    Wifi = WifiType.WifiClient, WifiInfo = new CalrevelWifiInfo { SSID = "office", SecurityType = WifiSecurityType.WPAPersonal },
                    AudioOutputDevice = "displayb", AudioOutputVolume = 40, AutoAcceptMeetingRequests = true, UserLogoName = "logo.png"
                };
                nodeSettings.NAT.ExternalIP = "203.0.113.9";
                var configManager = server.MakeConfigManager();
                configManager.CopyInSettings(nodeSettings);
                configManager.CopyInSettings(new SecuritySettings { SecurePassword = "meet", InactivityMinutes = 5, IsForeverSecure = true });

                var c = server.MakeConfigManager().Config;
                Assert.Equal(new object[] { "Room 7", "Floor 3", "ap", "apsecret", 11, PrimaryDisplay.B, 80, "guestnet", "guestkey", true, "room7.local" },
                             new object[] { c.NodeName, c.NodeLocation, c.WAPSSID, c.WAPPassword, c.WAPChannel, c.PrimaryDisplayOuput, c.JPEGQuality, c.DisplayWirelessSSID, c.DisplayWirelessPassword, c.UseDomainName2, c.DomainName2 });
                // Without a Wi-Fi licence a loaded config always shows the wired network.
                Assert.Equal(NetworkDisplay.WiredNic2, configManager.Config.DisplayNetwork);
                Assert.Equal(NetworkDisplay.Wired, c.DisplayNetwork);
                Assert.Equal(new object[] { 4096, 15, 1280, 1300, 2, NetworkUsage.Basic, NetworkUsage.Advanced, Protocol.TCP, Protocol.UDP },
                             new object[] { c.MeetingEncodingBitRate, c.MeetingFrameRate, c.MeetingResolutionMaxWidth, c.MeetingMTUSize, c.MeetingQoS, c.MeetingPresetSelected, c.NetworkUsageType, c.MeetingProtocol, c.ProjectorProtocol });
                Assert.Equal(new object[] { "1920x1080 60Hz", 2, BackgroundOption.Color, "#102030", WifiType.WifiClient, "office", AudioOutputDeviceType.DisplayB, 40, true, "logo.png", "203.0.113.9" },
                             new object[] { c.OutputResolutionString, c.OutputCount, c.BackgroundType, c.BackgroundColor, c.Wifi, c.WifiInfo.SSID, c.AudioOutputDevice, c.AudioOutputVolume, c.AutoAcceptMeetingRequests, c.UserLogoName, c.NAT.ExternalIP });
                Assert.Equal(new object[] { "meet", 5, true }, new object[] { c.MeetingPassword, c.InactivityMinutes, c.IsForeverSecure });
            }
        }
    }
}
