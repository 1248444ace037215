/*
 * Wraps another observer so that each callback runs as queued work on one active object instead of
 * on the calling thread. Callbacks without a result are queued and return at once; callbacks that
 * return a value block the caller until the worker has run the wrapped call and handed back its
 * result. Each queued call writes a debug line naming the callback, except per-frame mirror data
 * and audio data, which pass false to keep the log quiet.
 */
using System; 
using System.Runtime.CompilerServices; 
using System.Threading;
using FENVAVEL.Concurrency;
using FENVAVEL.Logging;

namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360.M360Observer
{ 
    public class SingleThreadedM360Observer : IM360Observer
    { 
        /// <summary>
        /// Receives every forwarded call, only ever from the active object's work.
        /// </summary>
        private readonly IM360Observer _wrappedM360Observer; 
        private readonly IActiveObject _activeObject; 

        /// <summary>
        /// Static, so all instances write through the same TraceQueue.
        /// </summary>
        private static readonly TraceQueue Log = new TraceQueue(typeof(SingleThreadedM360Observer));

        public SingleThreadedM360Observer(IActiveObject activeObject, IM360Observer wrappedM360Observer) {
            _activeObject = activeObject; 
            _wrappedM360Observer = wrappedM360Observer; 
        } 

        /// <summary>
        /// Arguments are captured by the lambda and reach the wrapped observer when the worker
        /// runs, not when this method returns.
        /// </summary>
        public void OnDevicePkGenerated(KeyPair keyPair) { Enqueue(w => w.OnDevicePkGenerated(keyPair)); } 

        public ConnectionResult OnDeviceConnected(DeviceId deviceId, DeviceName deviceName, string deviceModel,
            string deviceOSBuildVersion) { 
        
            // Blocks until the wrapped observer has decided whether to allow or deny the device.
            return Enqueue(o => o.OnDeviceConnected(deviceId, deviceName, deviceModel, deviceOSBuildVersion)); 
        } 

        public void OnDeviceDeviceNameUpdated(DeviceId deviceId, DeviceName deviceName) { Enqueue(o => o.OnDeviceDeviceNameUpdated(deviceId, deviceName)); } 

        // ReSharper disable once InconsistentNaming 
        public void OnDeviceDisconnected(DeviceId deviceId) { Enqueue(o => o.OnDeviceDisconnected(deviceId)); } 

        public void OnDeviceKeepAliveHeartBeat(DeviceId deviceId) { Enqueue(o => o.OnDeviceKeepAliveHeartBeat(deviceId)); } 

        public MirroringObject OnMirrorStart(DeviceId deviceId) { return Enqueue(o => o.OnMirrorStart(deviceId)); } 

        public void OnMirrorRawCodec(MirroringObject mirroringObject, RawCodecData rawCodecData) { Enqueue(o => o.OnMirrorRawCodec(mirroringObject, rawCodecData)); } 

        /// <summary>
        /// logCall is false here because this callback fires for every frame; callerName is still
        /// filled in by the compiler.
        /// </summary>
        public void OnMirrorRawData(MirroringObject mirroringObject, RawMirrorData rawMirrorData) { Enqueue(o => o.OnMirrorRawData(mirroringObject, rawMirrorData), false); } 

        public void OnMirrorBlackFrame(MirroringObject mirroringObject) { Enqueue(o => o.OnMirrorBlackFrame(mirroringObject)); } 

        public void OnMirrorStop(DeviceId deviceId) { Enqueue(o => o.OnMirrorStop(deviceId)); } 

        public AudioObject OnAudioStart(DeviceId deviceId, AudioStartData audioStartData) { return Enqueue(o => o.OnAudioStart(deviceId, audioStartData)); } 

        /// <summary>
        /// Like raw mirror data, audio data arrives per packet and skips the debug line.
        /// </summary>
        public void OnAudioData(AudioObject audioObject, AudioData audioData) { Enqueue(o => o.OnAudioData(audioObject, audioData), false); } 

        public void OnAudioVolumeChanged(AudioObject audioObject, Volume volume) { Enqueue(o => o.OnAudioVolumeChanged(audioObject, volume)); } 

        public void OnAudioStop(DeviceId deviceId) { Enqueue(o => o.OnAudioStop(deviceId)); } 

        public void OnPhotoStart(DeviceId deviceId) { Enqueue(o => o.OnPhotoStart(deviceId)); } 

        public void OnPhotoShow(DeviceId deviceId, PhotoData photoData) { Enqueue(o => o.OnPhotoShow(deviceId, photoData)); } 

        public void OnPhotoStop(DeviceId deviceId) { Enqueue(o => o.OnPhotoStop(deviceId)); } 

        public void OnSlideshowStart(DeviceId deviceId) { Enqueue(o => o.OnSlideshowStart(deviceId)); } 

        public void OnSlideshowShow(DeviceId deviceId, PhotoData photoData) { Enqueue(o => o.OnSlideshowShow(deviceId, photoData)); } 

        public void OnSlideshowStop(DeviceId deviceId) { Enqueue(o => o.OnSlideshowStop(deviceId)); } 

        /// <summary>
        /// Blocks until the wrapped observer returns the VideoObject handle.
        /// </summary>
        public VideoObject OnVideoPushStart(DeviceId deviceId, VideoStartData videoStartData) { return Enqueue(o => o.OnVideoPushStart(deviceId, videoStartData)); }

        public VideoScrubData OnVideoPushScrub(VideoObject videoObject) { return Enqueue(o => o.OnVideoPushScrub(videoObject)); } 

        public VideoQueryData OnVideoQueryPlayInfo(VideoObject videoObject) { return Enqueue(o => o.OnVideoQueryPlayInfo(videoObject)); } 

        public void OnVideoSeek(VideoObject videoObject, VideoSeekData videoSeekData) { Enqueue(o => o.OnVideoSeek(videoObject, videoSeekData)); } 

        public void OnVideoSetRate(VideoObject videoObject, VideoRateData videoRateData) { Enqueue(o => o.OnVideoSetRate(videoObject, videoRateData)); } 

        public void OnVideoPushStop(DeviceId deviceId) { Enqueue(o => o.OnVideoPushStop(deviceId)); } 

        public void OnLog(LogLevel nLevel, string log) { Enqueue(o => o.OnLog(nLevel, log)); }

        /// <summary>
        /// CallerMemberName makes the compiler pass the calling method's name, so OnMirrorStop logs
        /// "Working OnMirrorStop". The method returns as soon as the work is queued, so an
        /// exception thrown by work surfaces on the worker, not in the caller.
        /// </summary>
        private void Enqueue(Action<IM360Observer> work, bool logCall = true, [CallerMemberName] string callerName = null) {
            _activeObject.Enqueue(() => {
                if (logCall) {
                    Log.Debug("Working " + callerName);
                }
                work(_wrappedM360Observer);
            });
        }

        /// <summary>
        /// result is written on the worker and read only after WaitOne, and the event's Set and
        /// WaitOne order the two. If work throws, Set still runs and the caller gets the default. The
        /// ManualResetEvent is never disposed.
        /// </summary>
        private T Enqueue<T>(Func<IM360Observer, T> work, bool logCall = true, [CallerMemberName] string callerName = null) {
            T result = default(T);
            // A fresh unsignaled event per call means each caller waits only for its own work.
            ManualResetEvent waitHandle = new ManualResetEvent(false);
            _activeObject.Enqueue(() => {
                if (logCall) {
                    // The different text marks calls whose caller is blocked waiting for the
                    // result.
                    Log.Debug("Working and blocking " + callerName);
                }
                try {
                    result = work(_wrappedM360Observer);
                } finally {
                    waitHandle.Set();
                }
            });
            // WaitOne has no timeout: the caller waits as long as the worker takes to reach and
            // finish this work.
            waitHandle.WaitOne();
            return result;
        }
    } 
}
