/*
 * Moves the work of a synchronous sender onto an active object, so Open and Send return after
 * queueing and the wrapped sender runs the work later. Open creates the active object and queues
 * the real open, Send queues each send, and Close hands the active object back to its factory
 * together with the wrapped sender's Close. Open must come first: every other use goes through
 * ActiveObject, which throws until then.
 */
using System;
using System.Net;
using FENVAVEL.Concurrency;
using Calrevel.Net.Simplex.NetworkSender.SyncNetworkSender;

namespace Calrevel.Net.Simplex.NetworkSender
{

    public class ActiveObjectNetworkSender : INetworkSender
    {
        // fields
        private readonly IActiveObjectFactory _activeObjectFactory;
        /// <summary>
        /// Set once by Open and never cleared, so one instance can be opened only once; a second
        /// Open throws even after Close.
        /// </summary>
        private IActiveObject _activeObject;
        private INetworkSender NetworkSender { get; set; }

        // construction
        public ActiveObjectNetworkSender(IActiveObjectFactory activeObjectFactory,
                                         ISyncNetworkSender syncNetworkSender)
        {
            _activeObjectFactory = activeObjectFactory;
            NetworkSender = syncNetworkSender;
        }

        // internal
        private IActiveObject ActiveObject
        {
            get
            {
                EnsureOpen();
                return _activeObject;
            }
            set
            {
                _activeObject = value;
            }
        }

        private void EnsureOpen()
        {
            if (_activeObject == null)
            {
                throw new InvalidOperationException("Open has not been called!");
            }
        }

        // INetworkSender implementation

        public bool IsOpen
        {
            get
            {
                // Reports the wrapped sender's state, which can still be false just after Open
                // returns because the real open is only queued.
                return NetworkSender.IsOpen;
            }
        }

        public bool Open(IPEndPoint destinationEP)
        {
            string activeObjectName = String.Format("ActiveObject NetworkSender: '{0}' to '{1}'",
                                                    NetworkSender, destinationEP);
            if (_activeObject != null)
            {
                throw new InvalidOperationException(String.Format("Open has already been called: {0}", activeObjectName));
            }

            _activeObject = _activeObjectFactory.Make(ActiveObjectScheduler.Default, false, activeObjectName);
            // Open returns true at once, whatever the queued open later returns. A failed connect
            // shows only through IsOpen.
            ActiveObject.Enqueue(() => NetworkSender.Open(destinationEP), true, WorkPriority.Medium);

            // this really doesn't make sense, but whatever...
            return true;
        }

        public void Close()
        {
            // The wrapped sender's Close is passed to Release rather than called here.
            _activeObjectFactory.Release(ActiveObject, false, () => NetworkSender.Close());
        }

        public void Send(byte[] payload, Action<int> callback)
        {
            // The payload array is captured, not copied, so changes made to it before the queued
            // send runs are what gets sent.
            ActiveObject.Enqueue(() => NetworkSender.Send(payload, callback), true, WorkPriority.Medium);
        }

    }
}
