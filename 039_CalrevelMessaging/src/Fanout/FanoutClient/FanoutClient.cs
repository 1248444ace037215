/*
 * Routes each delivery from a fanout listener to registered handlers by message name. Start hands
 * MessageReceived to the listener, which calls it for every message; catch-all callbacks get the
 * name and raw bytes first, then each message object registered under that name decodes the bytes
 * itself. Both registries are guarded by locks and copied before dispatch, so registration can
 * happen from other threads while messages arrive.
 */
using System;
using System.Collections.Generic;
using FENVAVEL;
using FENVAVEL.Concurrency.ActiveObject;
using FENVAVEL.Logging;

namespace Calrevel.Messaging.Fanout.FanoutClient
{
    /// <summary>
    /// Carries one message's name, taken from the broker message id, and its raw body to the
    /// client.
    /// </summary>
    public class DeliveredData
    {
        public string Name { get; private set; }
        public byte[] Data { get; private set; }

        public DeliveredData(string name, byte[] data)
        {
            Name = name;
            Data = data;
        }
    }

    /// <summary>
    /// Passes the bytes delivered by the fanout listener to the listening messages.
    /// </summary>
    public class StandardFanoutClient : IFanoutClient, IConnectionChangedSource
    {
        private static TraceQueue Log = new TraceQueue(typeof(StandardFanoutClient));

        #region Properties

        private void OnConnectionChanged(ConnectionStatus status, string message, params object[] args)
        {
            if (ConnectionChanged != null)
                ConnectionChanged(status, string.Format(message, args));
        }

        /// <summary>
        /// Keyed by the name each message object returns from GetName; several objects may share
        /// one name, and all of them receive it.
        /// </summary>
        private Dictionary<string, List<IListeningFanoutMessage>> Listeners { get; set; }
        private List<Action<string, byte[]>> AllListeners { get; set; }

        private IFanoutListener FanoutListener { get; set; }

        #endregion

        public StandardFanoutClient(IFanoutListener fanoutListener)
        {
            FanoutListener = fanoutListener;
            FanoutListener.ConnectionChanged += FanoutListener_ConnectionChanged;

            Listeners = new Dictionary<string, List<IListeningFanoutMessage>>();
            AllListeners = new List<Action<string, byte[]>>();
        }

        #region IConnectionChangedSource

        public event Action<ConnectionStatus, string> ConnectionChanged;

        private void FanoutListener_ConnectionChanged(ConnectionStatus status, string message)
        {
            // Passing the text as an argument keeps braces inside it from being read as format
            // placeholders by string.Format.
            OnConnectionChanged(status, "{0}", message);
        }

        #endregion

        public override string ToString()
        {
            return string.Format("StandardFanoutClient using {0}", FanoutListener);
        }

        /// <summary>
        /// Listens to message
        /// </summary>
        /// <param name="message">The message to listen for</param>
        public void Listen(IListeningFanoutMessage message)
        {
            var messageName = message.GetName();

            lock (Listeners)
            {
                Log.Trace("Added listener for: '{0}'", messageName);

                if (!Listeners.ContainsKey(messageName))
                {
                    Listeners.Add(messageName, new List<IListeningFanoutMessage>());
                }

                // Nothing prevents duplicates: adding the same object twice makes it receive each
                // message twice.
                Listeners[messageName].Add(message);
            }
        }

        /// <summary>
        /// Listens to all messages
        /// </summary>
        /// <param name="onMessageReceived">Called with the name and data of each message</param>
        public void ListenAll(Action<string, byte[]> onMessageReceived)
        {
            lock (AllListeners)
            {
                AllListeners.Add(onMessageReceived);
            }
        }

        public void Start()
        {
            Log.Debug("Starting '{0}'", this);
            FanoutListener.Listen(MessageReceived);
        }

        public void Stop()
        {
            Log.Trace("Stopping '{0}'", this);
            // Clearing both registries means a later Start delivers nothing until Listen or
            // ListenAll is called again.
            FanoutListener.Stop();

            lock (Listeners)
            {
                Listeners.Clear();
            }

            lock (AllListeners)
            {
                AllListeners.Clear();
            }
        }

        private void MessageReceived(DeliveredData deliveredData)
        {
            var name = deliveredData.Name;
            var data = deliveredData.Data;

            List<Action<string, byte[]>> allListeners;
            lock (AllListeners)
            {
                // Handlers run on a copy taken under the lock, so they run without holding it, and
                // a handler may register others without changing the list being walked.
                allListeners = new List<Action<string, byte[]>>(AllListeners);
            }

            foreach (var allListener in allListeners)
            {
                allListener(name, data);
            }

            List<IListeningFanoutMessage> list;
            lock (Listeners)
            {
                // A name with no listeners is dropped. A null MessageId is dropped too, because
                // dictionary keys can't be null.
                if (name == null || !Listeners.TryGetValue(name, out list))
                    return;

                list = new List<IListeningFanoutMessage>(list);
            }

            foreach (var listener in list)
            {
                // Runs on the listener's background thread; an exception from decoding or from a
                // handler skips the remaining handlers and reaches RabbitFanoutListener.Run, which
                // treats it as a lost connection.
                listener.MessageReceived(data);
            }
        }
    }
}
