namespace ValreTro.Encode
{
    /// <summary>
    /// Audio input an encoder captures from. MIC, LINEIN and STEREO_MIX take the values of the
    /// device names EncodedAudioSource lists in that order after "None".
    /// </summary>
    public enum AudioInputDeviceName
    {
        UnknownAudioDevice,
        MIC,
        LINEIN,
        STEREO_MIX,
        USB,
    }
}
