/*
 * Turns raw codec and frame payloads into parsed CodecData and MirrorData.
 */
namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360.ConnectionManager
{
    public interface IMirroringDataParser
    {
        CodecData ParseRawCodecData(RawCodecData rawData);
        MirrorData ParseRawMirrorData(RawMirrorData rawMirrorData);
    }
}
