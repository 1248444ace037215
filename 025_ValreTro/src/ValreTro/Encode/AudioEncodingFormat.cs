namespace ValreTro.Encode
{
    /// <summary>
    /// Audio codec of an encoded stream. Mpeg2Layer3 and G711MuLaw are the names the packetizer
    /// side uses for MP3 and PCMU8000 (G.711 mu-law at 8 kHz); they are the same values, so the
    /// capture and the packetizer agree on the format.
    /// </summary>
    public enum AudioEncodingFormat
    {
        None,
        AAC,
        AAC_MP4,
        MP3,
        PCMU8000,
        Mpeg2Layer3 = MP3,
        G711MuLaw = PCMU8000,
    }
}
