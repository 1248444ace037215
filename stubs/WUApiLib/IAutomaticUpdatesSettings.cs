// STAND-IN: WUApiLib.IAutomaticUpdatesSettings (Windows Update Agent COM interop), the members the
// server calls.
namespace WUApiLib
{
    public interface IAutomaticUpdatesSettings
    {
        AutomaticUpdatesNotificationLevel NotificationLevel { get; set; }

        void Save();
    }
}
