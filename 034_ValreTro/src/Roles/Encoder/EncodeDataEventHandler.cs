/*
 * Declares encoder callback signatures. Three pass a sender and a dedicated event-args object,
 * while the session-change handler passes only a bare int source ID.
 */
using System;
using ValreTro.Roles.Encoder.EventArguments;

namespace ValreTro.Roles.Encoder
{
    public delegate void EncodeDataEventHandler(Object sender, SourceEncodeEventArgs e);
    public delegate void VideoOffsetInSecondsEventHandler(Object sender, VideoOffsetInSecondsEventArgs e);
    public delegate void EncodeOperationStatusEventHandler(Object sender, EncodeOperationStatusEventArgs e);
    public delegate void EncodeSessionChangedHandler(Object sender, int encodeSourceID);
}
