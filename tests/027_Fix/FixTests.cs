using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using Calrevel.Messaging;
using Calrevel.Quateza.Common.Meetings.ConejoMeetings;
using Fix.Jalvera.Quateza.Resources;
using Fix.RemoteSite;
using Newtonsoft.Json;
using Xunit;
using MeetingRole = Fix.Jalvera.Quateza.Common.Meetings.MeetingRole;
using SessionRole = FENVAVEL.Meeting.MeetingRole;

namespace Tests.Fix
{
    public class FixTests
    {
        [Fact]
        public void StringTablesAnswerEveryAccessorAndTheWholeSetLookup()
        {
            foreach (var table in new[] { typeof(HomeResources), typeof(ConnectResources) })
            {
                var keys = table.GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.PropertyType == typeof(string)).ToList();
                Assert.All(keys, p => Assert.NotNull(p.GetValue(null)));
                // The GetHomeResource/GetConnectResource RPCs read the set for a client's language.
                var rm = (System.Resources.ResourceManager)table.GetProperty("ResourceManager").GetValue(null);
                Assert.Equal(keys.Count, rm.GetResourceSet(new CultureInfo("fr"), true, true).Cast<object>().Count());
            }
        }

        [Fact]
        public void MeetingRoleKeepsItsMeaningOnTheWireBetweenSessionAndServerEnums()
        {
            foreach (SessionRole role in Enum.GetValues(typeof(SessionRole)))
            {
                var same = (MeetingRole)Enum.Parse(typeof(MeetingRole), role.ToString());
                Assert.Equal(same, JsonConvert.DeserializeObject<MeetingRole>(JsonConvert.SerializeObject(role)));
                Assert.Equal(role, JsonConvert.DeserializeObject<SessionRole>(JsonConvert.SerializeObject(same)));
            }
        }

        [Fact]
        public void MeetingMemberConnectsToTheSiteAddressOnTheSideItIsOn()
        {
            var site = new RemoteSite { IPAddressString = IPAddress.Loopback.ToString(), ExternalPort = 5671 };
            Assert.Equal(new ConnectionInfo(IPAddress.Loopback.ToString(), 5671, true), MeetingMember.FromRemoteSite(site).ConnectionInfo);
            site.IsExternal = true;
            site.IPAddressString = IPAddress.IPv6Loopback.ToString();
            Assert.Equal(new ConnectionInfo(IPAddress.IPv6Loopback.ToString(), 5671, true), MeetingMember.FromRemoteSite(site).ConnectionInfo);
        }
    }
}
