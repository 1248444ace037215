// STAND-IN: WUApiLib.AutomaticUpdates (Windows Update Agent COM interop), the object the server
// creates by its CLSID. There is no Windows Update here; the settings object only keeps its level.
namespace WUApiLib
{
    public interface AutomaticUpdates
    {
        IAutomaticUpdatesSettings Settings { get; }
    }
}
