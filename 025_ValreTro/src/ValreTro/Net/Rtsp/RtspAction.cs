namespace ValreTro.Net.Rtsp
{
    /// <summary>
    /// The RTSP methods. Callers use three spellings (SETUP, Setup, RTSP_OPTIONS); each extra
    /// spelling has the value of the method it names. The method string on the wire comes from
    /// RtspHelper.GetStringFromRtspAction, never from ToString().
    /// </summary>
    public enum RtspAction
    {
        OPTIONS,
        DESCRIBE,
        SETUP,
        PLAY,
        PAUSE,
        TEARDOWN,
        GET_PARAMETER,
        SET_PARAMETER,

        Options = OPTIONS, RTSP_OPTIONS = OPTIONS,
        Describe = DESCRIBE,
        Setup = SETUP,
        Play = PLAY,
        Pause = PAUSE,
        Teardown = TEARDOWN,
        GetParameter = GET_PARAMETER,
        SetParameter = SET_PARAMETER
    }
}
