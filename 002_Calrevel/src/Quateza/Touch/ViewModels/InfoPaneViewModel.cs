/*
 * Holds the text and flags that an info pane binds to: a name, network address, wireless SSID and
 * password, a secure password, signal strength, and where and on which display the pane shows. One
 * shared instance is created on first access to Instance and reused after that. Each setter stores
 * a new value and raises a change notification only when the value actually differs.
 * UpdateIxrinixInfo copies the name, address and wireless details from a NodeSettings object into
 * these properties, so each change flows through the same notifying setters.
 */
using System;
using FENVAVEL.Logging;
using Fix.Jalvera.Quateza.Common;
using Calrevel.Common;

namespace Calrevel.Quateza.Touch.ViewModels 
{
  public class InfoPaneViewModel : ViewModelBase
  {
    /// <summary>
    /// Backing field for Instance; it stays null until the getter first runs.
    /// </summary>
    private static InfoPaneViewModel _instance;

    public static InfoPaneViewModel Instance 
    {
      get
      {
        // Creates the instance on first read; every later read returns that same object.
        if (null == _instance)
        {
          _instance = new InfoPaneViewModel();
        }
        return _instance;
      }
    }



    private string _ixrinixName;
    public string IxrinixName
    {
      get { return _ixrinixName; }
      set
      {
        // Skipping equal values means setting the same string again raises no notification.
        if (_ixrinixName != value)
        {
          _ixrinixName = value;
          OnPropertyChanged("IxrinixName");
        }
      }
    }

    private string _ssid;
    public string SSID
    {
      get { return _ssid; }
      set
      {
        if (_ssid != value)
        {
          _ssid = value;
          OnPropertyChanged("SSID");
        }
      }
    }

    private string _ssidPassword;
    public string SSIDPassword
    {
      get { return _ssidPassword; }
      set
      {
        if (_ssidPassword != value)
        {
          _ssidPassword = value;
          OnPropertyChanged("SSIDPassword");
        }
      }
    }

    private string _ipAddress;
    public string IpAddress
    {
      get { return _ipAddress; }
      set
      {
        if (_ipAddress != value)
        {
          _ipAddress = value;
          OnPropertyChanged("IpAddress");
        }
      }
    }

    private string _securePassword;
    public string SecurePassword
    {
      get { return _securePassword; }
      set
      {
        if (_securePassword != value)
        {
          _securePassword = value;
          OnPropertyChanged("SecurePassword");
        }
      }
    }

    private bool _isIxrinixInfoVisibleOnPrimary;
    public bool IsIxrinixInfoVisibleOnPrimary
    {
      get { return _isIxrinixInfoVisibleOnPrimary; }
      set
      {
        if (_isIxrinixInfoVisibleOnPrimary != value)
        {
          _isIxrinixInfoVisibleOnPrimary = value;
          OnPropertyChanged("IsIxrinixInfoVisibleOnPrimary");
        }
      }
    }

    private bool _isIxrinixInfoVisibleOnSecondary;
    public bool IsIxrinixInfoVisibleOnSecondary
    {
      get { return _isIxrinixInfoVisibleOnSecondary; }
      set
      {
        if (_isIxrinixInfoVisibleOnSecondary != value)
        {
          _isIxrinixInfoVisibleOnSecondary = value;
          OnPropertyChanged("IsIxrinixInfoVisibleOnSecondary");
        }
      }
    }

    /// <summary>
    /// Starts as true, so the pane reports the left side until something sets it false.
    /// </summary>
    private bool _isDisplayedOnLeft = true;
    public bool IsDisplayedOnLeft
    {
      get { return _isDisplayedOnLeft; }
      set
      {
        if (_isDisplayedOnLeft != value)
        {
          _isDisplayedOnLeft = value;
          OnPropertyChanged("IsDisplayedOnLeft");
        }
      }
    }

    private string _wifiSignalStrength;
    public string WifiSignalStrength
    {
      get { return _wifiSignalStrength; }
      set
      {
        if (_wifiSignalStrength != value)
        {
          _wifiSignalStrength = value;
          OnPropertyChanged("WifiSignalStrength");
        }
      }
    }

    /// <summary>
    /// Private, so the instance from Instance is the only way to get this view model.
    /// </summary>
    private InfoPaneViewModel()
    {
    }

    /// <summary>
    /// A null settings argument throws on its first member access.
    /// </summary>
    public void UpdateIxrinixInfo(NodeSettings settings)
    {
      IxrinixName = settings.Name;
      IpAddress = settings.DisplayNetworkAddress;

      // When DisplayWireless is false, the SSID and password are blanked rather than left over
      // from an earlier call.
      if (settings.DisplayWireless)
      {
        SSID = settings.DisplayWirelessSSID;
        SSIDPassword = settings.DisplayWirelessPassword;
      }
      else
      {
        // String.Empty rather than null, so bound text shows blank.
        SSID = String.Empty;
        SSIDPassword = String.Empty;
      }
    }

    private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.Touch.ViewModels.InfoPaneViewModel");
  }
}
