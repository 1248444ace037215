/*
 * Keeps whiteboard annotation history per input and keeps it in step with other whiteboard clients
 * over a fanout exchange. Draw, clear, undo and redo messages arrive through handlers registered
 * in the constructor. They update a list of commands and a redo stack, keyed by the id that
 * GetCurrentInputId returns. Undo and redo changes are rebroadcast. Meeting calls
 * (PresentingStarting, ViewingStarting, MeetingEnded) record meeting state and send a connect
 * request over the ixrinix exchange. SendOutAnnotationCommands replays the current input's history
 * after a clear. One lock guards the dictionaries and meeting fields. It is re-entrant on the same
 * thread, so locked methods can call each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fix.Jalvera.Quateza.Common;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.WhiteBoardExchange;
using FENVAVEL.Logging;
using System.Drawing;
using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.IxrinixExchange.Message;
using Calrevel.Messaging;
using System.Windows.Ink;
using System.Windows;
using Calrevel.Quateza.Outputs;
using WhiteBoardMessage = Calrevel.Messaging.WhiteBoardExchange.WhiteBoardMessage;

namespace Calrevel.Quateza.Common
{
    /// <summary>
    /// Whiteboard
    /// </summary>
    class Whiteboard : IWhiteboard
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(Whiteboard));
        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check even
        /// when nothing is subscribed.
        /// </summary>
        public event Action<bool> VisibilityChanged = (a) => { };
        public event Action<AnnotationState> AnnotationStateChanged = (a) => { };
        /// <summary>
        /// This must be assigned before any method that calls it runs, or those calls throw. Its
        /// result picks which input's history every read and write uses.
        /// </summary>
        public Func<System.Guid> GetCurrentInputId { get; set; }

        private readonly IOutputManager _outputManager;
        private readonly IExchangeSender<IWhiteBoardSendingMessage> _whiteBoardFanoutSender;
        private readonly IExchangeSender<IIxrinixFanoutExchangeSendingMessage> _ixrinixExchangeFanoutSender;
        /// <summary>
        /// This is this machine's own connection. It is sent when reconnecting to the local
        /// whiteboard, and the status reports it when no remote connection is recorded.
        /// </summary>
        private readonly ConnectionInfo _connectionInfo;

        private bool _isVisible;
        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                // The guard means VisibilityChanged fires only on a real change, and the same
                // holds for AnnotationStateChanged below. Setting the current value again is
                // silent.
                if (_isVisible == value)
                    return;

                Log.Debug("IsVisible set to {0}", value);
                _isVisible = value;

                VisibilityChanged(_isVisible);
            }
        }

        private AnnotationState _annotationState = AnnotationState.None;
        public AnnotationState AnnotationState
        {
            get { return _annotationState; }
            set
            {
                if (_annotationState == value)
                    return;

                Log.Debug("AnnotationState set to {0}", value);
                _annotationState = value;

                AnnotationStateChanged(_annotationState);
            }
        }

        private bool _inMeeting;
        private ConnectionInfo _remoteConnectionInfo;

        /// <summary>
        /// These are the last undo and redo flags broadcast. They are shared across all inputs and
        /// compared so that a status message goes out only when a flag flips.
        /// </summary>
        private bool _undoAvailable;
        private bool _redoAvailable;

        /// <summary>
        /// Commands are kept per input id in the order received, image commands included. Undo
        /// always takes the last element.
        /// </summary>
        readonly Dictionary<Guid, List<WhiteBoardDraw>> _inputAnnotationCommands;
        /// <summary>
        /// Each input's stack holds commands removed by undo, with the most recently undone command
        /// on top for redo.
        /// </summary>
        readonly Dictionary<Guid, Stack<WhiteBoardDraw>> _inputRedoAnnotationCommands;

        /// <summary>
        // last input set to capture annotations 
        /// used when ixrinix switches inputs to determine if that input has been set to capture annotations
        /// </summary>
        private Guid? _lastAnnotationId;

        /// <summary>
        /// Guards both dictionaries, the meeting fields and _lastAnnotationId against fanout
        /// handlers and public calls running at the same time.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// This instance's id on the fanout. Outgoing messages are stamped with it, and each
        /// receive handler drops messages carrying it.
        /// </summary>
        private readonly Guid _guid = Guid.NewGuid();
        public Whiteboard(
            IOutputManager outputManager,
            IExchangeSender<IWhiteBoardSendingMessage> whiteBoardFanoutSender,
            IExchangeClient<IWhiteBoardListeningMessage> whiteBoardFanoutClient,
            IExchangeSender<IIxrinixFanoutExchangeSendingMessage> ixrinixExchangeFanoutSender,
            ConnectionInfo connectionInfo)
        {
            _outputManager = outputManager;
            _whiteBoardFanoutSender = whiteBoardFanoutSender;
            _ixrinixExchangeFanoutSender = ixrinixExchangeFanoutSender;
            _connectionInfo = connectionInfo;

            _inputAnnotationCommands = new Dictionary<Guid, List<WhiteBoardDraw>>();
            _inputRedoAnnotationCommands = new Dictionary<Guid, Stack<WhiteBoardDraw>>();

            // Listening starts in the constructor, so remote draw, clear, undo and redo messages
            // are handled from construction on.
            whiteBoardFanoutClient.Listen(new WhiteBoardMessage.DrawWhiteBoardMessage(whiteBoardFanoutClient_DrawReceived));
            whiteBoardFanoutClient.Listen(new WhiteBoardMessage.ClearWhiteBoardMessage(whiteBoardFanoutClient_ClearReceived));
            whiteBoardFanoutClient.Listen(new WhiteBoardMessage.UndoWhiteBoardMessage(whiteBoardFanoutClient_UndoReceived));
            whiteBoardFanoutClient.Listen(new WhiteBoardMessage.RedoWhiteBoardMessage(whiteBoardFanoutClient_RedoReceived));
        }
        private void UpdateMeetingInfo(bool inMeeting, ConnectionInfo remoteConnectionInfo)
        {
            _inMeeting = inMeeting;
            _remoteConnectionInfo = remoteConnectionInfo;
        }

        /// <summary>
        /// Every input's history is wiped, not just the current one, before one clear is broadcast
        /// under this instance's id.
        /// </summary>
        public void ClearAllAnnotationsAndWhiteboard()
        {
            lock (_lock)
            {
                Log.Debug("Clearing all annotations and whiteboard");
                ClearAll_CallFromLock();
                SendClearWhiteboardCommand();
            }
        }

        public Bitmap GetWhiteboardImage()
        {
            // The input id is read before the lock is taken.
            Guid currentId = this.GetCurrentInputId();
            lock (_lock)
            {
                Log.Debug("Getting Whiteboard Image");
                // Returns null when the current input has no history. Otherwise the image is
                // rendered at output A's resolution.
                if (_inputAnnotationCommands == null || !_inputAnnotationCommands.ContainsKey(currentId))
                    return null;
                return WhiteboardRenderer.RenderToBitmap(_inputAnnotationCommands[currentId], _outputManager.OutputAResolutionWidth, _outputManager.OutputAResolutionHeight);
            }
        }

        public void DisableWhiteboard(bool sendToConnectedClients = true)
        {
            try
            {
                lock (_lock)
                {
                    Log.Debug("Disabling Whiteboard");
                    // The setter raises VisibilityChanged while the lock is held, so subscribers
                    // run under the lock. Any exception they throw is logged here rather than
                    // propagated.
                    IsVisible = false;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception in DisableWhiteboard");
            }
        }

        public void EnableWhiteboard(bool sendToConnectedClients = true)
        {
            try
            {
                lock (_lock)
                {
                    Log.Debug("Enabing whiteboard");
                    IsVisible = true;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception in EnableWhiteboard");
            }
        }
        /// <summary>
        /// Remove Input Id Annotations
        /// </summary>
        /// <param name="id"></param>
        public void RemoveInputAnnotation(Guid id)
        {
            lock (_lock)
            {
                Log.Debug("Removing Input Annotation {0}", id);
                // Both structures are dropped, so the input starts over with nothing to undo or
                // redo.
                if (_inputAnnotationCommands.ContainsKey(id))
                    _inputAnnotationCommands.Remove(id);
                if (_inputRedoAnnotationCommands.ContainsKey(id))
                    _inputRedoAnnotationCommands.Remove(id);
            }
        }

        public WhiteBoardStatus GetWhiteBoardStatus()
        {
            try
            {
                var status = new WhiteBoardStatus();
                var currentId = this.GetCurrentInputId();
                lock (_lock)
                {
                    // All fields are read under one lock, so the status is a consistent snapshot.
                    status.IsWhiteBoardEnabled = this.IsVisible;
                    status.CurrentAnnotationState = this.AnnotationState;
                    status.Height = _outputManager.OutputAResolutionHeight;
                    status.Width = _outputManager.OutputAResolutionWidth;

                    status.InMeeting = _inMeeting;
                    // With no remote connection recorded (presenting, or no meeting), the status
                    // reports this machine's own connection.
                    status.RemoteConnectionInfo = _remoteConnectionInfo ?? _connectionInfo;

                    status.Height = _outputManager.OutputAResolutionHeight;
                    status.Width = _outputManager.OutputAResolutionWidth;
                    if (_inputAnnotationCommands.ContainsKey(currentId))
                    {
                        // Non-image commands keep their order. At most one image follows: the
                        // latest one, and only when it has bytes and the whiteboard is visible.
                        // For example, for [stroke1, img1, stroke2, img2] the commands are
                        // stroke1, stroke2, img2.
                        status.Commands.AddRange(_inputAnnotationCommands[currentId].Where(x => !x.ImageCommand));
                        var imageBackground = _inputAnnotationCommands[currentId].FindLast(x => x.ImageCommand);
                        if (imageBackground != null && imageBackground.BackgroundImage != null && IsVisible)
                        {
                            status.Commands.Add(imageBackground);
                        }
                    }
                    if (_inputAnnotationCommands.ContainsKey(currentId))
                        status.UndoAvailable = _inputAnnotationCommands[currentId].Count > 0;
                    if (_inputRedoAnnotationCommands.ContainsKey(currentId))
                        status.RedoAvailable = _inputRedoAnnotationCommands[currentId].Count > 0;
                }

                return status;
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception in GetWhiteBoardStatus");
                // Any failure yields an empty status instead of an exception.
                return new WhiteBoardStatus();
            }
        }
        public void SendOutAnnotationCommands()
        {
            Guid currentId = this.GetCurrentInputId();
            lock (_lock)
            {
                Log.Debug("SendOutAnnotationCommands");
                // The Guid is lifted to Guid? for this comparison, so a null _lastAnnotationId
                // never matches and the replay always runs.
                if (currentId == _lastAnnotationId)
                    return;
                _lastAnnotationId = currentId;

                //All peoples whiteboards should be brought back to live mode
                SendClearWhiteboardCommand();

                //Then send out commands to people who have just joined the meeting
                if (_inputAnnotationCommands.ContainsKey(currentId))
                {
                    //Draw all the actually input commands
                    foreach (var command in _inputAnnotationCommands[currentId].Where(x => !x.ImageCommand))
                    {
                        // Restamping with this instance's id makes its own receive handler ignore
                        // the message if the fanout delivers it back.
                        command.ClientConnectionID = _guid;
                        _whiteBoardFanoutSender.SendMessage(new WhiteBoardMessage.DrawWhiteBoardMessage(command));
                    }

                    //If the whiteboard is visibile in this meeting then send a command to turn it on 
                    //Then draw the image background to it - if it exists.
                    if (IsVisible)
                    {
                        var imageBackground = _inputAnnotationCommands[currentId].FindLast(x => x.ImageCommand);
                        if (imageBackground != null && imageBackground.BackgroundImage != null)
                        {
                            imageBackground.ClientConnectionID = _guid;
                            _whiteBoardFanoutSender.SendMessage(new WhiteBoardMessage.DrawWhiteBoardMessage(imageBackground));
                        }
                    }
                }
                UpdateUndoRedoAvailableStatus(currentId);
            }
        }

        public void MeetingEnded()
        {
            lock (_lock)
            {
                Log.Debug("MeetingEnded");
                // The order matters. _lastAnnotationId is reset so that the
                // SendOutAnnotationCommands call below cannot return early. Because the history
                // was just cleared, that call sends only the clear message and the undo/redo
                // status. DisableWhiteboard takes the same lock again, which works because the
                // lock is re-entrant.
                UpdateMeetingInfo(false, null);
                ClearAll_CallFromLock();
                _lastAnnotationId = null;
                ConnectToLocalWhiteboard();
                DisableWhiteboard(true);
                SendOutAnnotationCommands();
            }
        }

        public void PresentingStarting()
        {
            lock (_lock)
            {
                Log.Debug("PresentingStarting");
                // Presenting records a meeting with no remote connection, so the status reports
                // the local connection info.
                UpdateMeetingInfo(true, null);
                ConnectToLocalWhiteboard();
            }
        }
        public void ViewingStarting(ConnectionInfo connectionInfo)
        {
            lock (_lock)
            {
                Log.Debug("ViewingStarting {0}", connectionInfo);
                UpdateMeetingInfo(true, connectionInfo);
                // Viewing asks the ixrinix exchange to connect to the remote presenter's
                // whiteboard instead of the local one.
                _ixrinixExchangeFanoutSender.SendMessage(new ConnectToWhiteBoardIxrinixExchangeMessage(connectionInfo));
            }
        }

        private void ConnectToLocalWhiteboard()
        {
            _ixrinixExchangeFanoutSender.SendMessage(new ConnectToWhiteBoardIxrinixExchangeMessage(_connectionInfo));
        }

        /// <summary>
        /// Only called with _lock held. It computes each flag for the given input and broadcasts
        /// only those that differ from the cached value.
        /// </summary>
        void UpdateUndoRedoAvailableStatus(Guid currentInputId)
        {

            var undoAvailable = false;
            var redoAvailable = false;
            if (_inputAnnotationCommands.ContainsKey(currentInputId))
            {
                undoAvailable = _inputAnnotationCommands[currentInputId].Count > 0;
            }
            if (_undoAvailable != undoAvailable)
            {
                _undoAvailable = undoAvailable;
                _whiteBoardFanoutSender.SendMessage(new WhiteBoardMessage.UndoStatusChangeWhiteBoardMessage(_undoAvailable));
            }
            if (_inputRedoAnnotationCommands.ContainsKey(currentInputId))
            {
                redoAvailable = _inputRedoAnnotationCommands[currentInputId].Count > 0;
            }
            if (_redoAvailable != redoAvailable)
            {
                _redoAvailable = redoAvailable;
                _whiteBoardFanoutSender.SendMessage(new WhiteBoardMessage.RedoStatusChangeWhiteBoardMessage(_redoAvailable));
            }
        }

        private void SendClearWhiteboardCommand()
        {
            // The clear carries this instance's id, so this instance's own clear handler ignores
            // it.
            _whiteBoardFanoutSender.SendMessage(new WhiteBoardMessage.ClearWhiteBoardMessage(_guid));
        }

        private void ClearAll_CallFromLock()
        {
            // Both dictionaries are cleared outright, so every input loses its history, not just
            // the current one.
            _inputAnnotationCommands.Clear();
            _inputRedoAnnotationCommands.Clear();
        }

        private void whiteBoardFanoutClient_DrawReceived(WhiteBoardDraw drawCommand)
        {
            //No need to update if it came from the same machine
            if (drawCommand.ClientConnectionID == _guid)
                return;
            // Remote draws are always filed under whichever input is current when they arrive.
            Guid currentId = this.GetCurrentInputId();
            lock (_lock)
            {
                if (!_inputAnnotationCommands.ContainsKey(currentId))
                    _inputAnnotationCommands.Add(currentId, new List<WhiteBoardDraw>());

                // The command is restamped before storing, so any later replay or rebroadcast goes
                // out under this instance's id.
                drawCommand.ClientConnectionID = _guid;
                _inputAnnotationCommands[currentId].Add(drawCommand);

                //Forward it on to any clients connected locally if this is the presenting machine
                if (null != _whiteBoardFanoutSender && drawCommand.ImageCommand)
                {
                    drawCommand.ClientConnectionID = _guid;
                    _whiteBoardFanoutSender.SendMessage(new WhiteBoardMessage.DrawWhiteBoardMessage(drawCommand));
                }

                UpdateUndoRedoAvailableStatus(currentId);
            }
        }

        private void whiteBoardFanoutClient_ClearReceived(Guid clientId)
        {
            //No need to update if it came from the same machine
            if (clientId == _guid)
                return;

            Guid currentId = this.GetCurrentInputId();
            lock (_lock)
            {
                // RemoveInputAnnotation takes _lock again on the same thread, which the re-entrant
                // lock allows.
                RemoveInputAnnotation(currentId);
                UpdateUndoRedoAvailableStatus(currentId);
            }
        }

        private void whiteBoardFanoutClient_RedoReceived(Guid clientId)
        {
            //No need to update if it came from the same machine
            if (clientId == _guid)
                return;

            Guid currentId = this.GetCurrentInputId();
            lock (_lock)
            {
                if (!_inputRedoAnnotationCommands.ContainsKey(currentId))
                    _inputRedoAnnotationCommands.Add(currentId, new Stack<WhiteBoardDraw>());
                if (_inputRedoAnnotationCommands.ContainsKey(currentId) && _inputRedoAnnotationCommands[currentId].Count > 0)
                {
                    // The popped command is broadcast as a new draw and appended to the history,
                    // so it can be undone again.
                    var draw = _inputRedoAnnotationCommands[currentId].Pop();
                    _whiteBoardFanoutSender.SendMessage(new WhiteBoardMessage.DrawWhiteBoardMessage(draw));
                    _inputAnnotationCommands[currentId].Add(draw);
                }

                UpdateUndoRedoAvailableStatus(currentId);
            }
        }

        private void whiteBoardFanoutClient_UndoReceived(Guid clientId)
        {
            //No need to update if it came from the same machine
            if (clientId == _guid)
                return;

            Guid currentId = this.GetCurrentInputId();
            lock (_lock)
            {
                // The redo stack is created before the check, so the push below always has a
                // target.
                if (!_inputRedoAnnotationCommands.ContainsKey(currentId))
                    _inputRedoAnnotationCommands.Add(currentId, new Stack<WhiteBoardDraw>());
                if (_inputAnnotationCommands.ContainsKey(currentId) && _inputAnnotationCommands[currentId].Count > 0)
                {
                    if (_inputAnnotationCommands[currentId].Count > 0)
                    {
                        // The newest command moves from the end of the list to the top of the redo
                        // stack.
                        _inputRedoAnnotationCommands[currentId].Push(_inputAnnotationCommands[currentId][_inputAnnotationCommands[currentId].Count - 1]);
                        _inputAnnotationCommands[currentId].RemoveAt(_inputAnnotationCommands[currentId].Count - 1);
                    }

                    // After removing the newest command, the full remaining state is rebroadcast.
                    // Strokes come first, then the latest image even if it has no bytes. For
                    // example, undoing [s1, img, s2] pushes s2 and sends s1, img.
                    var drawCommands = new List<WhiteBoardDraw>();
                    drawCommands.AddRange(_inputAnnotationCommands[currentId].Where(x => !x.ImageCommand));
                    var imageBackground = _inputAnnotationCommands[currentId].FindLast(x => x.ImageCommand);
                    if (imageBackground != null)
                        drawCommands.Add(imageBackground);
                    _whiteBoardFanoutSender.SendMessage(new WhiteBoardMessage.UndoCommandsWhiteBoardMessage(drawCommands));
                }
                // Runs even when there was nothing to undo, so the cached flags still match the
                // current input.
                UpdateUndoRedoAvailableStatus(currentId);
            }
        }
    }
}
