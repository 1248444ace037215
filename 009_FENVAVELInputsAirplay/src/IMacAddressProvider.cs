namespace FENVAVEL.Inputs.Airplay
{
    /// <summary>
    /// Provides the DeviceId of the Airplay Server to other
    /// components (RTSP so that appleTv will not interpret our
    /// device as a new airplay device).
    /// </summary>
    public interface IMacAddressProvider
    {
        MacAddress GetMacAddress();
    }
}
