// STAND-IN: WUApiLib.AutomaticUpdatesNotificationLevel (Windows Update Agent COM interop), with
// the values of the real enumeration.
namespace WUApiLib
{
    public enum AutomaticUpdatesNotificationLevel
    {
        aunlNotConfigured = 0,
        aunlDisabled = 1,
        aunlNotifyBeforeDownload = 2,
        aunlNotifyBeforeInstallation = 3,
        aunlScheduledInstallation = 4
    }
}
