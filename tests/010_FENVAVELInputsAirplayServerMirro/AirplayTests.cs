using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FENVAVEL.Concurrency;
using FENVAVEL.Concurrency.ActiveObject;
using FENVAVEL.Inputs;
using FENVAVEL.Inputs.Airplay;
using FENVAVEL.Inputs.Airplay.AirplayInput;
using FENVAVEL.Inputs.Airplay.AirplayInput.Device.State;
using FENVAVEL.Inputs.Airplay.MacAddressProvider;
using FENVAVEL.Inputs.Airplay.Server.Mirroring360;
using FENVAVEL.Inputs.Airplay.Server.Mirroring360.ConnectionManager;
using FENVAVEL.Inputs.Airplay.Server.Mirroring360.ConnectionManager.ExternallyControlledConnectionFactory;
using FENVAVEL.Inputs.Airplay.Server.Mirroring360.ConnectionManager.MirroringDataParser;
using FENVAVEL.Inputs.Airplay.Server.Mirroring360.M360Observer;
using FENVAVEL.Inputs.MediaFilePlayer;
using Mirroring360.Sdk;
using Xunit;

namespace Tests.Airplay
{
    public class AirplayTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        /// <summary>
        /// The receiver as a host joins it: the SDK's callbacks on one active object, the inputs'
        /// commands and events on two more, one sender allowed at a time.
        /// </summary>
        private sealed class Receiver : IDisposable
        {
            private readonly StandardActiveObjectFactory _aoFactory = new StandardActiveObjectFactory();
            private readonly IActiveObject[] _activeObjects;
            public readonly M360Sdk Sdk = new M360Sdk();
            public readonly AirplayInputProvider Provider;
            public readonly BlockingCollection<IInput> Added = new BlockingCollection<IInput>();
            public readonly BlockingCollection<IInput> Removed = new BlockingCollection<IInput>();

            public Receiver(Func<IMediaFilePlayer> makePlayer)
            {
                _activeObjects = new[] { "m360", "airplay commands", "airplay events" }
                    .Select(n => _aoFactory.Make(ActiveObjectScheduler.Default, name: n)).ToArray();
                var manager = new ObserverConnectionManager(new DirectExternallyControlledConnectionFactory(), 1, new StandardMirroringDataParser());
                var server = new M360Server(Sdk, manager, new SingleThreadedM360Observer(_activeObjects[0], manager));
                var inputFactory = new ActiveObjectAirplayInputFactory(_activeObjects[1], _activeObjects[2],
                    new DeviceAirplayInputFactory(new StateFactory(makePlayer, new JpegUncompressedVideoFrameFactory())));
                Provider = new AirplayInputProvider(server, inputFactory, new FirstUpMacAddressProvider());
                Provider.InputAdded += (p, i) => Added.Add(i);
                Provider.InputRemoved += (p, i) => Removed.Add(i);
                Assert.True(Provider.Startup());
            }

            public IAirplayInput Connect(DeviceId id, string name = "Phone")
            {
                Assert.Equal(ConnectionResult.DCR_Allow, Sdk.Observer.OnDeviceConnected(id, new DeviceName(name), "iPhone", "17.0"));
                IInput input;
                Assert.True(Added.TryTake(out input, Wait));
                return (IAirplayInput)input;
            }

            public void Dispose()
            {
                Provider.Shutdown();
                foreach (var ao in _activeObjects)
                {
                    _aoFactory.Release(ao, true);
                }
            }
        }

        private static BlockingCollection<MediaEventArgs> MediaOf(IAirplayInput input)
        {
            var media = new BlockingCollection<MediaEventArgs>();
            input.MediaEvent += m => media.Add(m);
            return media;
        }

        private static MediaEventArgs Next(BlockingCollection<MediaEventArgs> media)
        {
            MediaEventArgs args;
            Assert.True(media.TryTake(out args, Wait));
            return args;
        }

        private static void AssertCommand(BlockingCollection<MediaEventArgs> media, VideoControlCommand command, long parameter = 0)
        {
            var args = Next(media);
            Assert.Equal(MediaEventArgs.EventType.VideoPlaybackControl, args.type);
            Assert.Equal(command, args.command);
            Assert.Equal(parameter, args.parameter);
        }

        [Fact]
        public void MirroringSenderBecomesAnInputWithH264AndAacUntilItDisconnects()
        {
            using (var receiver = new Receiver(() => new MediaFilePlayer()))
            {
                // The receiver is started under its default name and port with the MAC in the form
                // MacAddress asks for.
                Assert.True(receiver.Sdk.IsStarted);
                Assert.Equal("Ixrinix", receiver.Sdk.Name.Value);
                Assert.Equal(47000, receiver.Sdk.Port.Value);
                Assert.DoesNotContain(":", receiver.Sdk.MacAddress.Value);

                var id = new DeviceId("AA:BB");
                var input = receiver.Connect(id);
                Assert.Equal("Phone", input.Name);
                var media = MediaOf(input);
                IM360Observer sdk = receiver.Sdk.Observer;

                // Codec record: version 1, five more header bytes, SPS (2-byte length), one PPS.
                var mirror = sdk.OnMirrorStart(new DeviceId("AA:BB"));
                sdk.OnMirrorRawCodec(mirror, new RawCodecData(new byte[] { 1, 0x64, 0, 0x1F, 0xFF, 0xE1, 0, 2, 0x67, 0x64, 1, 0, 2, 0x68, 0xEE }));
                var codec = Next(media);
                Assert.True(codec.resetRequested);
                Assert.Equal(-1, codec.mediaData.FrameNumber);
                Assert.Equal(new byte[] { 0, 0, 0, 1, 0x67, 0x64, 0, 0, 0, 1, 0x68, 0xEE }, codec.mediaData.Media);
                AssertCommand(media, VideoControlCommand.SetAudioMute, 0);

                // Frames: 4-byte big-endian lengths become start codes; ms become us.
                var frameBytes = new byte[] { 0, 0, 0, 2, 0x65, 0x88, 0, 0, 0, 1, 0x06 };
                sdk.OnMirrorRawData(mirror, new RawMirrorData(frameBytes, 40));
                var frame = Next(media);
                Assert.IsType<H264Frame>(frame.mediaData);
                Assert.False(frame.resetRequested);
                Assert.Equal(40000, frame.mediaData.TimeStamp);
                Assert.Equal(new byte[] { 0, 0, 0, 1, 0x65, 0x88, 0, 0, 0, 1, 0x06 }, frame.mediaData.Media);
                Assert.Equal(NalUnit.IFrame, ((H264Frame)frame.mediaData).NalType);

                // AAC: a settings packet first, then data; the volume goes out scaled by 1000.
                var audio = sdk.OnAudioStart(id, new AudioStartData(44100, 16, 2, 0));
                var settings = (AudioPacket)Next(media).mediaData;
                Assert.True(settings.ContainsNewSettings);
                Assert.Equal(AudioPacket.AudioFormat.Aac, settings.Format);
                Assert.Equal(new[] { 44100, 16, 2 }, new[] { settings.SampleRate, settings.BitsPerSample, settings.NumChannels });
                sdk.OnAudioData(audio, new AudioData(new byte[] { 0x21, 0x10 }, 1500));
                var packet = (AudioPacket)Next(media).mediaData;
                Assert.Equal(new byte[] { 0x21, 0x10 }, packet.Media);
                Assert.Equal(1500000, packet.TimeStamp);
                sdk.OnAudioVolumeChanged(audio, new Volume(0.5f));
                AssertCommand(media, VideoControlCommand.SetAudioVolume, 500);

                // After a black frame the next mirrored frame brings mirroring back and still comes out.
                sdk.OnMirrorBlackFrame(mirror);
                sdk.OnMirrorRawData(mirror, new RawMirrorData(frameBytes, 80));
                Assert.Equal(80000, Next(media).mediaData.TimeStamp);

                sdk.OnDeviceDisconnected(new DeviceId("AA:BB"));
                IInput removed;
                Assert.True(receiver.Removed.TryTake(out removed, Wait));
                Assert.Same(input, removed);
                Assert.Empty(receiver.Provider.GetCurrentInputs());
                Assert.False(receiver.Removed.TryTake(out removed, TimeSpan.FromMilliseconds(300)));
            }
        }

        [Fact]
        public void ASenderWhoseAudioIsOffIsMutedAgainWhenItsStreamStarts()
        {
            using (var receiver = new Receiver(() => new MediaFilePlayer()))
            {
                var id = new DeviceId("AA:BB");
                var input = receiver.Connect(id);
                var media = MediaOf(input);
                input.EnableAudio(false);
                AssertCommand(media, VideoControlCommand.SetAudioMute, 1);

                var mirror = receiver.Sdk.Observer.OnMirrorStart(id);
                receiver.Sdk.Observer.OnMirrorRawCodec(mirror, new RawCodecData(new byte[] { 1, 0x64, 0, 0x1F, 0xFF, 0xE1, 0, 2, 0x67, 0x64, 1, 0, 2, 0x68, 0xEE }));
                Assert.True(Next(media).resetRequested);
                AssertCommand(media, VideoControlCommand.SetAudioMute, 1);
            }
        }

        [Fact]
        public void SharedPhotoBecomesAFrameOfItsSizeAndASecondSenderIsRefusedUntilTheFirstIsDropped()
        {
            using (var receiver = new Receiver(() => new MediaFilePlayer()))
            {
                var first = new DeviceId("first");
                var input = receiver.Connect(first);
                Assert.Equal(ConnectionResult.DCR_DENY,
                    receiver.Sdk.Observer.OnDeviceConnected(new DeviceId("second"), new DeviceName("Pad"), "iPad", "17.0"));

                var frames = new BlockingCollection<UncompressedVideoFrame>();
                input.VideoFrameAvailable += (i, reset, f) => frames.Add(f);
                byte[] jpeg;
                using (var bitmap = new Bitmap(64, 48))
                using (var stream = new MemoryStream())
                {
                    using (var g = Graphics.FromImage(bitmap))
                    {
                        g.Clear(Color.Red);
                    }
                    bitmap.Save(stream, ImageFormat.Jpeg);
                    jpeg = stream.ToArray();
                }
                receiver.Sdk.Observer.OnPhotoStart(first);
                receiver.Sdk.Observer.OnPhotoShow(first, new PhotoData(jpeg));
                UncompressedVideoFrame frame;
                Assert.True(frames.TryTake(out frame, Wait));
                Assert.Equal(new[] { 64, 48, 64 * 4 }, new[] { frame.Width, frame.Height, frame.Stride });
                Assert.Equal(UbiPixelFormat.BGRA, frame.ImageFormat);
                // Red in B, G, R, A order.
                var pixel = new byte[4];
                System.Runtime.InteropServices.Marshal.Copy(frame.ImagePtr, pixel, 0, 4);
                Assert.True(pixel[2] > 200 && pixel[1] < 50 && pixel[0] < 50 && pixel[3] == 255);
                Assert.Equal(new Size(64, 48), input.InputResolution);

                // Names are cut to the SDK's limit; a null password is sent as an empty one.
                receiver.Provider.SetName(new string('n', 80));
                receiver.Provider.SetPassword(null);
                Assert.Equal(receiver.Sdk.MaxHostNameLength, receiver.Sdk.Name.Value.Length);
                Assert.Equal("", receiver.Sdk.Password.Value);

                // Forcing the input off drops the sender in the SDK, which frees the one place.
                Assert.True(input.ForceDisconnect());
                IInput removed;
                Assert.True(receiver.Removed.TryTake(out removed, Wait));
                Assert.Same(input, removed);
                receiver.Connect(new DeviceId("second"), "Pad");
            }
        }

        /// <summary>
        /// Stands in for the demuxer's player: records the calls and raises VideoStarted as a
        /// demuxer would for a rotated video.
        /// </summary>
        private sealed class RecordingPlayer : IMediaFilePlayer
        {
            public readonly BlockingCollection<string> Calls = new BlockingCollection<string>();
            public event Action<VideoData> VideoStarted = d => { };
            public event Action<H264Frame> VideoFrameAvaliable = f => { };
            public event Action<AudioPacket> AudioFrameAvaliable = p => { };
            public event Action FileFinished = () => { };
            public void Init() { Calls.Add("Init"); }
            public void Deinit() { Calls.Add("Deinit"); }
            public void Play(string url, double startPosition)
            {
                Calls.Add("Play " + url + " " + startPosition);
                VideoStarted(new VideoData(90, 120));
                VideoFrameAvaliable(new H264Frame { Media = new byte[] { 0, 0, 0, 1, 0x67 }, ContainsNewSettings = true });
            }
            public void Seek(double position) { Calls.Add("Seek " + position); }
            public void Stop() { Calls.Add("Stop"); }
            public void PauseDemuxing() { Calls.Add("PauseDemuxing"); }
            public void ResumeDemuxing() { Calls.Add("ResumeDemuxing"); }
        }

        private static void AssertCalls(RecordingPlayer player, params string[] calls)
        {
            foreach (var call in calls)
            {
                string made;
                Assert.True(player.Calls.TryTake(out made, Wait), "no call " + call);
                Assert.Equal(call, made);
            }
        }

        [Fact]
        public void PushedVideoRotatesTheInputAndSeeksAreHeldUntilPlayResumes()
        {
            var player = new RecordingPlayer();
            using (var receiver = new Receiver(() => player))
            {
                var id = new DeviceId("tv");
                var input = receiver.Connect(id);
                var media = MediaOf(input);
                IM360Observer sdk = receiver.Sdk.Observer;

                var video = sdk.OnVideoPushStart(id, new VideoStartData("http://sender/movie.mp4", 5, 1));
                AssertCalls(player, "Init", "Play http://sender/movie.mp4 5");
                var first = Next(media);
                Assert.True(first.resetRequested);
                AssertCommand(media, VideoControlCommand.Play);
                Assert.Equal(90, input.Rotation);

                // A burst of seeks pauses and clears once; the last target is sought on play.
                sdk.OnVideoSeek(video, new VideoSeekData(30));
                sdk.OnVideoSeek(video, new VideoSeekData(42));
                AssertCommand(media, VideoControlCommand.Pause);
                AssertCommand(media, VideoControlCommand.ClearBuffer);
                var query = sdk.OnVideoQueryPlayInfo(video);
                Assert.Equal(new[] { 42d, 120d }, new[] { query.PositionInSeconds, query.DurationInSeconds });
                Assert.True(query.IsPaused);
                sdk.OnVideoSetRate(video, new VideoRateData(1));
                AssertCalls(player, "Seek 42");
                AssertCommand(media, VideoControlCommand.Play);

                // The decoder's full buffer holds the demuxing; the position it reports is answered.
                input.setVideoPlayPosition(50, 0, 0);
                input.updateVideoStatus(true, true, false, true, false);
                input.updateVideoStatus(true, true, false, false, false);
                AssertCalls(player, "PauseDemuxing", "ResumeDemuxing");
                Assert.Equal(50, sdk.OnVideoPushScrub(video).PositionInSeconds);

                // Stopping the video stops the player; the input is upright again and the sender's
                // queries get no video.
                sdk.OnVideoPushStop(id);
                AssertCalls(player, "Stop", "Deinit");
                Assert.Equal(0, sdk.OnVideoPushScrub(video).DurationInSeconds);
                Assert.Equal(0, input.Rotation);
            }
        }

        [Fact]
        public void PushedVideoTheDemuxerCannotReadIsDownloadedAndFinishes()
        {
            int port;
            using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                port = ((IPEndPoint)s.LocalEndPoint).Port;
            }
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            var served = new ManualResetEvent(false);
            listener.BeginGetContext(ar =>
            {
                var context = listener.EndGetContext(ar);
                var body = Encoding.ASCII.GetBytes("not a video file");
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                served.Set();
            }, null);

            try
            {
                using (var receiver = new Receiver(() => new MediaFilePlayer()))
                {
                    var id = new DeviceId("tv");
                    var input = receiver.Connect(id);
                    var media = MediaOf(input);
                    receiver.Sdk.Observer.OnVideoPushStart(id, new VideoStartData(string.Format("http://127.0.0.1:{0}/movie.mp4", port), 0, 1));

                    Assert.True(served.WaitOne(Wait));
                    AssertCommand(media, VideoControlCommand.Play);
                    AssertCommand(media, VideoControlCommand.Finished);
                }
            }
            finally
            {
                listener.Close();
            }
        }
    }
}
