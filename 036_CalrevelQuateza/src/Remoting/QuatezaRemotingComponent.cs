/*
 * Exposes a small set of whiteboard commands to remote callers. Each MessageType name is
 * registered on the direct server and paired with an action on the whiteboard. The registered
 * names are recorded so that Stop can unregister the same ones.
 */
using System.Collections.Generic;
using ConejoCore;
using Fix.Jalvera.Quateza.Common;

namespace Calrevel.Quateza.Remoting
{
    public class QuatezaRemotingComponent : IComponent
    {
        // constructor injection
        private readonly IDirectServer _directServer;
        private readonly IWhiteboard _whiteboard;

        // not injected
        private readonly List<string> _registeredDirectServerMessages;

        public string Name
        {
            get { return "Remoting"; }
        }

        public QuatezaRemotingComponent(IDirectServer directServer, IWhiteboard whiteboard)
        {
            _directServer = directServer;
            _whiteboard = whiteboard;
            _registeredDirectServerMessages = new List<string>();
        }

        public void Start()
        {
            // The first two messages carry no payload. SetAnnotationState uses the generic
            // overload, so its handler receives an AnnotationState and assigns it straight to the
            // whiteboard.
            Register(MessageType.StartWhiteboard, () => _whiteboard.EnableWhiteboard(false));
            Register(MessageType.StopWhiteboard, () => _whiteboard.DisableWhiteboard(false));
            Register<AnnotationState>(MessageType.SetAnnotationState, a => _whiteboard.AnnotationState = a);
        }

        /// <summary>
        /// The enum value's ToString() is both the key given to the direct server and the name
        /// remembered for Stop, so the two always match.
        /// </summary>
        private void Register(MessageType message, System.Action work)
        {
            _directServer.Register(message.ToString(), work);
            _registeredDirectServerMessages.Add(message.ToString());
        }

        /// <summary>
        /// Same as the non-generic overload, but for handlers that take a typed payload of T.
        /// </summary>
        private void Register<T>(MessageType message, System.Action<T> work)
        {
            _directServer.Register(message.ToString(), work);
            _registeredDirectServerMessages.Add(message.ToString());
        }

        /// <summary>
        /// Unregisters every name recorded by Register, in registration order. The list itself is
        /// left as it is.
        /// </summary>
        public void Stop()
        {
            foreach (var messageName in _registeredDirectServerMessages)
                _directServer.Unregister(messageName);
        }
    }
}
