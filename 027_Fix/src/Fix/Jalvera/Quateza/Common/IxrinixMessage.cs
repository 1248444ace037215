/*
 * Plain settable record of one message: its text, its type, a count and the time of its last
 * event.
 */
using System;

namespace Fix.Jalvera.Quateza.Common
{
    public class IxrinixMessage
    {
        public string MessageString { get; set; }
        public IxrinixMessageType MessageType { get; set; }
        public int Count { get; set; }
        public DateTime LastEventTime { get; set; }
    }
}
