/*
 * Describes a screen projector input: an H.264 input that can be forcibly disconnected, with
 * source id, local port, volume control and last-activity time.
 */
namespace Calrevel.Quateza.ScreenProjector
{
    using System;

    using FENVAVEL.Inputs;

    using Calrevel.Quateza.ScreenProjector.Messaging;

    public interface IScreenProjectorInput : IH264Input, ISupportForcedDisconnect
    {
        string SourceId { get; }

        int LocalPort { get; set; }

        void SetVolume(ushort newVolume);
        
        DateTime LastActivity { get; set; }
    }
}
