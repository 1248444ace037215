using System;
using System.Diagnostics;
using System.Reflection;

namespace Calrevel.Diagnostics
{
	/// <summary>
	/// Represents a trace event sent into the Calrevel trace architecture through one of the <see cref="TraceQueue">trace queues</see>.
	/// </summary>
    [Serializable]
    internal class TracingEvent : EventArgs
    {
        #region Properties

        protected string _message;
        /// <summary>
        /// Gets or sets the message of this trace event.
        /// </summary>
        public string Message
        {
            get { return this._message; }
            set { this._message = value; }
        }

        protected int _eventId;
        /// <summary>
        /// Gets or sets the eventid of this trace event.
        /// </summary>
        public int EventId
        {
            get { return this._eventId; }
            set { this._eventId = value; }
        }

        protected short _category;
        /// <summary>
        /// Gets or sets the category of this trace event.
        /// </summary>
        public short Category
        {
            get { return this._category; }
            set { this._category = value; }
        }

        protected byte[] _data;
        /// <summary>
        /// Gets or sets arbitrary data.
        /// </summary>
        public byte[] Data
        {
            get { return this._data; }
            set { this._data = value; }
        }

        protected StackTrace _stack;
        /// <summary>
        /// Gets or sets the stack trace leading to this trace event. Will be
        /// null if not specified.
        /// </summary>
        public StackTrace Stack
        {
            get { return this._stack; }
            set { this._stack = value; }
        }

        protected TracingLevel _level;
        /// <summary>
        /// Gets or sets the level of this trace event.
        /// </summary>
        public TracingLevel Level
        {
            get { return this._level; }
            set { this._level = value; }
        }

        /// <summary>
        /// Stamped in local time when the event is built, which is when it is enqueued, not when it
        /// is written out.
        /// </summary>
        protected DateTime _time = DateTime.Now;
        /// <summary>
        /// Gets or sets the time this event occurred.
        /// </summary>
        public DateTime Time
        {
            get { return _time; }
            set { this._time = value; }
        }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// The shorter overloads fill in empty data, category 0 and event id 0, and take no stack
        /// or sender.
        /// </summary>
        public TracingEvent(string Message) :
            this(Message, TracingLevel.Information, 0, 0, new byte[0], null)
        { }
        public TracingEvent(string Message, TracingLevel Level) :
            this(Message, Level, 0, 0, new byte[0], null)
        { }
        public TracingEvent(string Message, TracingLevel Level, short Category) :
            this(Message, Level, Category, 0, new byte[0], null)
        { }
        public TracingEvent(string Message, TracingLevel Level, short Category, int EventId) :
            this(Message, Level, Category, EventId, new byte[0], null)
        { }
        public TracingEvent(string Message, TracingLevel Level, short Category, int EventId, byte[] Data) :
            this(Message, Level, Category, EventId, Data, null)
        { }
        public TracingEvent(string Message, TracingLevel Level, short Category, int EventId, byte[] Data, StackTrace Stack) :
            this(Message, Level, Category, EventId, Data, Stack, null)
        { }
        public TracingEvent(string Message, TracingLevel Level, short Category, int EventId, byte[] Data, StackTrace Stack, object Sender)
        {
            _message = Message;
            this._stack = Stack;
            this._level = Level;
            this._category = Category;
            this._eventId = EventId;
            this._data = Data;
            _sender = Sender;
        }

        protected object _sender;

        #endregion Constructors

        #region Utility

        #region Formatting

        /// <summary>
        /// Gets or sets the source of this trace event.
        /// </summary>
        public string Source
        {
            // Resolution order: an explicit source, then the sender's type name when there is no
            // stack, then the first stack frame outside TraceQueue.
            get
            {
                if (_stack == null && _sender == null && _source == null)
                    return "<unknown>";
                else if (_source != null)
                    return _source;
                else if (_stack == null)
                    return _sender.GetType().FullName;

                // Skips TraceQueue frames so the reported source is the outside caller, e.g.
                // "SolviVio.LicenseRequest.Save". Returns null if every frame is inside
                // TraceQueue.
                for (int nFrame = 0; nFrame < _stack.FrameCount; nFrame++)
                {
                    StackFrame frame = _stack.GetFrame(nFrame);
                    MethodBase method = frame.GetMethod();
                    if (!method.ReflectedType.Equals(typeof(TraceQueue)))
                        return method.ReflectedType.FullName + "." + method.Name;
                }

                return null;
            }
            set
            {
                this._source = value;
            }
        }
        protected string _source;
        /// <summary>
        /// Text after the last dot, e.g. "SolviVio.LicenseRequest.Save" gives "Save"; null, empty
        /// or dot-free sources come back unchanged.
        /// </summary>
        public string SourceShortName
        {
            get
            {
                string source = Source;
                if (string.IsNullOrEmpty(source))
                    return source;

                int iLastDot = source.LastIndexOf('.');
                if (iLastDot < 0)
                    return source;

                return source.Substring(iLastDot + 1);
            }
        }

        /// <summary>
        /// Formats the event as a string.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return this._level.ToString() + ":" + this._category + ":" + this._eventId + ":" + Source + ":" + this._message;
        }

        #endregion Formatting

        #endregion Utility
    }
}
