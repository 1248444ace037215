// STAND-IN: ValreTro.Audio.UbiAudioEndpointHelper.AudioDevice (native audio library): one Windows
// audio output endpoint.
namespace ValreTro.Audio.UbiAudioEndpointHelper
{
    public class AudioDevice
    {
        public AudioDevice(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }

        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
