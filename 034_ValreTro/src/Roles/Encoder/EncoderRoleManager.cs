using System;
using System.Collections.Generic;
using System.Diagnostics;

using Calrevel.IO.PCIe;
using FENVAVEL.Logging;
using ValreTro.Common;
using ValreTro.Encode;
using ValreTro.Net;
using ValreTro.Threading;
using CppTraceQueue = ValreTro.CppDiagnostics.LanviRia.TraceQueue;

namespace ValreTro.Roles.Encoder
{
    /// <summary>
    /// Entry point of the encoder role. It owns the RTSP encode server, the FPS budget, the board's
    /// RGBX to NV12 converters (only when a board is connected), the 33 ms reachback timer and the
    /// native trace queue. Each transcode operation builds a resource for its input source, starts
    /// it with those shared parts and registers it with the RTSP server under the input source's
    /// ID, the source index of the RTSP URL. The server listens on the port of the operation's RTSP
    /// output (its encode settings' RtspPort when the output is no RTSP stream), from the first
    /// operation on. Operations are run as commands of the manager's active object.
    /// </summary>
    public class EncoderRoleManager : ActiveObjectUsingTasks
    {
        /// <summary>
        /// One converter per board input.
        /// </summary>
        const int numberOfConverters = 2;

        const string performanceCounterCategory = "Ubi Encoder Role";

        readonly RtpOptions rtpOptions;
        readonly Dictionary<int, IAVResource> operations = new Dictionary<int, IAVResource>();
        readonly object operationsLock = new object();

        UbiPCIInterface ubiPCIInterface;
        CppTraceQueue traceQueueCpp;
        EncoderFPSManager encoderFPSManager;
        UbiCppTimerNET reachback33msTimer;
        RGBXToNV12ConverterPool rgbxToNV12ConverterPool;
        readonly RtspEncodeServer rtspEncodeServer;
        int rtspPort = -1;
        IntPtr compositorPointer = IntPtr.Zero;

        public event ResetPerformanceCountersEventHandler ResetPerformanceCountersEvent;

        /// <summary>
        /// rtpOptions (may be null) is handed to every resource the manager creates.
        /// </summary>
        public EncoderRoleManager(RtpOptions rtpOptions)
        {
            this.rtpOptions = rtpOptions;
            rtspEncodeServer = new RtspEncodeServer();
        }

        /// <summary>
        /// Starts the shared parts. ubiPCIInterface may be null, or not connected (no board): the
        /// resources then get none, encode straight from the compositor, and no converters are
        /// made.
        /// </summary>
        public bool Startup(UbiPCIInterface ubiPCIInterface)
        {
            Shutdown();

            if (ubiPCIInterface != null && ubiPCIInterface.IsConnected)
            {
                this.ubiPCIInterface = ubiPCIInterface;
                rgbxToNV12ConverterPool = new RGBXToNV12ConverterPool(ubiPCIInterface, numberOfConverters);
            }
            traceQueueCpp = new CppTraceQueue();

            encoderFPSManager = new EncoderFPSManager();
            encoderFPSManager.Startup();

            reachback33msTimer = new UbiCppTimerNET(traceQueueCpp);
            reachback33msTimer.Startup();

            StartupActiveObject("EncoderRoleManager");
            TraceQueue.TraceOld(this, TracingLevel.Information, "Encoder role started {0} board.", rgbxToNV12ConverterPool != null ? "with" : "without");
            return true;
        }

        public void Shutdown()
        {
            ShutdownActiveObject();
            EndTranscodeOperations();

            if (rtspPort >= 0)
            {
                rtspEncodeServer.Shutdown();
                rtspPort = -1;
            }
            if (reachback33msTimer != null)
            {
                reachback33msTimer.Shutdown();
                reachback33msTimer = null;
            }
            if (encoderFPSManager != null)
            {
                encoderFPSManager.Shutdown();
                encoderFPSManager = null;
            }
            rgbxToNV12ConverterPool = null;
            if (traceQueueCpp != null)
            {
                traceQueueCpp.Dispose();
                traceQueueCpp = null;
            }
            ubiPCIInterface = null;
        }

        /// <summary>
        /// From now on RTSP clients must log in with this user and password (digest).
        /// </summary>
        public bool SetRtspUserPass(string userName, string password)
        {
            return rtspEncodeServer.SetRtspUserPass(userName, password);
        }

        public bool ClearRtspAuth()
        {
            return rtspEncodeServer.ClearRtspAuth();
        }

        /// <summary>
        /// The compositor handed to the resources started after this call.
        /// </summary>
        public void setCompositor(IntPtr compositorPointer)
        {
            this.compositorPointer = compositorPointer;
        }

        /// <summary>
        /// Starts a transcode operation and waits for it: the started resource, or null when it
        /// could not be started (or the manager is not running).
        /// </summary>
        public IAVResource BeginTranscodeOperationSync(BeginTranscodeOperationEventArgs args)
        {
            AVResourceCommandResult result = RunTask(() => BeginTranscodeOperation(args),
                new AVResourceCommandResult { Success = false }).Result as AVResourceCommandResult;
            return result == null ? null : result.avResource;
        }

        /// <summary>
        /// Ends every running transcode operation and waits for it.
        /// </summary>
        public void EndTranscodeOperationsSync()
        {
            RunTask(() =>
            {
                EndTranscodeOperations();
                return new CommandResult { Success = true };
            }, new CommandResult { Success = false }).Wait();
        }

        AVResourceCommandResult BeginTranscodeOperation(BeginTranscodeOperationEventArgs args)
        {
            AVResourceCommandResult result = new AVResourceCommandResult { Success = false };
            if (args == null || args.InputSource == null || args.Settings == null)
            {
                TraceQueue.TraceOld(this, TracingLevel.Error, "Cannot begin a transcode operation without input source and settings.");
                return result;
            }

            try
            {
                int sourceIndex = args.InputSource.ID;
                RtspStreamSource output = args.OutputSource as RtspStreamSource;
                if (!StartupRtspServer(output != null ? output.Port : args.Settings.RtspPort))
                {
                    return result;
                }

                // a new operation for a source index replaces the one running for it
                EndTranscodeOperation(sourceIndex);

                IAVResource avResource = AVResourceCreator.Create(args.InputSource, rtpOptions);
                if (!avResource.Startup(args, ubiPCIInterface, encoderFPSManager, reachback33msTimer, rgbxToNV12ConverterPool,
                    compositorPointer, null, traceQueueCpp, CreateEncodingPerformanceCounter(sourceIndex)))
                {
                    TraceQueue.TraceOld(this, TracingLevel.Error, "Unable to start the transcode operation for source {0}.", sourceIndex);
                    return result;
                }

                lock (operationsLock)
                {
                    rtspEncodeServer.AddSource(sourceIndex, avResource, args.Settings, AudioInputDeviceName.UnknownAudioDevice, traceQueueCpp);
                    operations.Add(sourceIndex, avResource);
                }

                result.Success = true;
                result.avResource = avResource;
            }
            catch (Exception ex)
            {
                TraceQueue.TraceOld(ex, TracingLevel.Error, "Transcode operation failed to begin.");
            }
            return result;
        }

        /// <summary>
        /// The server is started by the first operation; later operations share it.
        /// </summary>
        bool StartupRtspServer(int port)
        {
            if (rtspPort >= 0)
            {
                if (rtspPort != port)
                {
                    TraceQueue.TraceOld(this, TracingLevel.Warning, "RTSP server already listens on port {0}, not on {1}.", rtspPort, port);
                }
                return true;
            }

            if (!rtspEncodeServer.Startup(port))
            {
                TraceQueue.TraceOld(this, TracingLevel.Error, "Unable to start the RTSP server on port {0}.", port);
                return false;
            }
            rtspPort = port;
            return true;
        }

        void EndTranscodeOperations()
        {
            List<int> sourceIndexes;
            lock (operationsLock)
            {
                sourceIndexes = new List<int>(operations.Keys);
            }
            foreach (int sourceIndex in sourceIndexes)
            {
                EndTranscodeOperation(sourceIndex);
            }
        }

        /// <summary>
        /// The RTSP server shuts the resource down as it removes it.
        /// </summary>
        void EndTranscodeOperation(int sourceIndex)
        {
            lock (operationsLock)
            {
                if (operations.Remove(sourceIndex))
                {
                    rtspEncodeServer.RemoveSource(sourceIndex);
                }
            }
        }

        /// <summary>
        /// The counter of the source's encoded frames; null, and a reset of the counters asked for,
        /// when it cannot be opened.
        /// </summary>
        PerformanceCounter CreateEncodingPerformanceCounter(int sourceIndex)
        {
            try
            {
                return new PerformanceCounter(performanceCounterCategory, PerfMonCreator.GetPerfMonNamesForEncode(sourceIndex)[0], false);
            }
            catch (Exception ex)
            {
                TraceQueue.TraceOld(this, TracingLevel.Warning, "Encoding performance counter for source {0} unavailable: {1}", sourceIndex, ex.Message);
                ResetPerformanceCountersEventHandler handler = ResetPerformanceCountersEvent;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
                return null;
            }
        }
    }
}
