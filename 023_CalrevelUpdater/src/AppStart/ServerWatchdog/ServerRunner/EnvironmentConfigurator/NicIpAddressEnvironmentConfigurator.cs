/*
 * Applies network adapter settings stored in the registry to two adapters before the server
 * starts. Nothing changes when the IsDhcp value is absent. Otherwise each network is either
 * switched to DHCP or given its stored static address, subnet, gateway and DNS, with the adapter
 * selected by its MAC bytes. Static settings are applied only when the registry marks that network
 * as up. Any exception is logged and swallowed, so a failure on Network 1 also skips Network 2.
 * Teardown does nothing.
 */
using System;
using System.Diagnostics;
using Calrevel.Net;
using Calrevel.Registry;

namespace Calrevel.Updater.AppStart.ServerWatchdog.ServerRunner.EnvironmentConfigurator
{
   public class NicIpAddressEnvironmentConfigurator : IEnvironmentConfigurator
   {
      private readonly IZallaVexRegistry _registry;

      private void Log(string message, params object[] args)
      {
         DefaultAppStart.Log(EventLogEntryType.Information, message, args);
      }

      public NicIpAddressEnvironmentConfigurator(IZallaVexRegistry registry)
      {
         _registry = registry;
      }

      public void SetupEnvironment()
      {
         try
         {
            if (AreNetworkSettingsMissing())
            {
               Log("No network settings in registry, not making any network changes.");
               return;
            }

            SetNetwork1();
            SetNetwork2();
         }
         catch (Exception e)
         {
            DefaultAppStart.Log(e, "Error trying to set IP addresses");
         }
      }

      private bool AreNetworkSettingsMissing()
      {
         // Only the Network 1 DHCP value is tested for existence; the Network 2 values are read
         // without a check.
         return _registry.IsDhcp.Exists() == false;
      }

      private void SetNetwork1()
      {
         const string Name = "Network 1";

         if (_registry.IsDhcp.Read())
         {
            SetToDhcp(Name, _registry.NodeMac.Read());
         }
         else
         {
            SetNetwork1ToStaticIpAddressIfUp(Name);
         }
      }

      private void SetNetwork2()
      {
         const string Name = "Network 2";

         if (_registry.IsDhcpNetwork2.Read())
         {
            SetToDhcp(Name, _registry.NodeMacNetwork2.Read());
         }
         else
         {
            SetNetwork2ToStaticIpAddressIfUp(Name);
         }
      }

      private void SetToDhcp(string name, byte[] mac)
      {
         Log("Setting {0} to DHCP", name);
         Utilities.SetDynamicIPAddress(mac);
      }

      private void SetNetwork1ToStaticIpAddressIfUp(string name)
      {
         SetStaticIP(name, _registry.IsUp.Read(), _registry.NodeMac.Read(),
                     _registry.IPv4AddressString.Read(), _registry.SubnetMaskString.Read(),
                     _registry.DefaultGatewayString.Read(), _registry.DnsServerString.Read());
      }

      private void SetNetwork2ToStaticIpAddressIfUp(string name)
      {
         SetStaticIP(name, _registry.IsUpNetwork2.Read(), _registry.NodeMacNetwork2.Read(),
                     _registry.IPv4AddressStringNetwork2.Read(), _registry.SubnetMaskStringNetwork2.Read(),
                     _registry.DefaultGatewayStringNetwork2.Read(), _registry.DnsServerStringNetwork2.Read());
      }

      private void SetStaticIP(string name, bool isUp, byte[] mac, string ip, string subnet, string gateway, string dns)
      {
         // The up flag gates static addresses only; the DHCP path in SetNetwork1 and SetNetwork2
         // ignores it.
         if (isUp == false)
         {
            Log("{0} is not up, not setting static IP address", name);
            return;
         }

         Log("Setting {0} to IP:{1} Subnet:{2} Gateway:{3} DNS:{4}",
             name,
             ip, subnet, gateway, dns);

         Utilities.SetStaticIPAddress(mac, ip, subnet, gateway, dns);
      }

      public void TearDownEnvironment()
      {
      }
   }
}
