/*
 * Media data paired with a reset flag, both fixed at construction; DeviceAirplayInput passes them
 * to OnMediaEvent.
 */
namespace FENVAVEL.Inputs.Airplay.AirplayInput
{
    public class MultimediaData
    {
        public MediaData Data { get; private set; }
        public bool ResetRequested { get; private set; }

        public MultimediaData(MediaData data, bool resetRequested)
        {
            Data = data;
            ResetRequested = resetRequested;
        }
    }
}
