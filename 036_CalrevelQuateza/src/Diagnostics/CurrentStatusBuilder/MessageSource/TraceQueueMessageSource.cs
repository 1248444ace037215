using System;
using System.Collections.Generic;
using System.Linq;
using FENVAVEL.Logging;

namespace Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.MessageSource
{
    /// <summary>
    /// Keeps the last few error, fatal and exception messages written to the log, newest last.
    /// </summary>
    public class TraceQueueMessageSource : IMessageSource
    {
        private readonly int _maxMessages;
        private readonly Queue<string> _messages;

        public TraceQueueMessageSource(int maxMessages)
        {
            _maxMessages = maxMessages;
            _messages = new Queue<string>();

            TraceQueue.ErrorMessageLogged += message => Add("Error: " + message);
            TraceQueue.FatalMessageLogged += message => Add("Fatal: " + message);
            TraceQueue.ExceptionLogged += exception => Add("Exception: " + exception.Message);
        }

        public IEnumerable<string> GetMessages()
        {
            lock (_messages)
            {
                return _messages.ToList();
            }
        }

        private void Add(string message)
        {
            lock (_messages)
            {
                _messages.Enqueue(string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, message));
                while (_messages.Count > _maxMessages)
                    _messages.Dequeue();
            }
        }
    }
}
