/*
 * Carries the sample rate, depth, channel count and duration that IConnection passes with its
 * AudioStart event.
 */
using System;
namespace FENVAVEL.Inputs.Airplay
{
    public class AudioStartData
    {
        public UInt32 SampleRate { get; private set; }
        public UInt32 Depth { get; private set; }
        public UInt32 Channels { get; private set; }
        public UInt32 Duration { get; private set; }
        
        public AudioStartData(UInt32 sampleRate,UInt32 depth,UInt32 channels, UInt32 duration)
        {
            SampleRate = sampleRate;
            Depth = depth;
            Channels = channels;
            Duration = duration;
        }

        public override string ToString()
        {
            // Lists channels first, so the printed order differs from the constructor's argument
            // order.
            return String.Format("Audio Start Data, Channels: {0} Depth: {1} SampleRate: {2} Duration: {3}", Channels, Depth, SampleRate, Duration);
        }
    }
}
