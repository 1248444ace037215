/*
 * Defines the message objects that sit at both ends of a fanout exchange. An instance built with a
 * callback is a listener: MessageReceived turns the delivered bytes into a value and calls the
 * callback. An instance built with a payload is a sender: GetPayload turns the value into bytes.
 * GetName supplies the identifier that travels as the message id and selects receivers, and
 * subclasses choose the byte format: none, delegates, JSON or plain UTF-8 text.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace Calrevel.Messaging.Fanout.FanoutMessage
{
    /// <summary>
    /// Message sent in a Fanout exchange
    /// </summary>
    public abstract class DatalessFanoutMessage : IListeningFanoutMessage, IFanoutMessage, ISendingFanoutMessage, IFanoutMessageParser
    {
        #region Properties

        private Action OnMessageReceived { get; set; }

        #endregion

        public DatalessFanoutMessage(Action onMessageReceived)
        {
            if (onMessageReceived == null)
                throw new ArgumentNullException("onMessageReceived");

            OnMessageReceived = onMessageReceived;
        }

        /// <summary>
        /// Leaves the callback unset, so the instance can send or parse, but MessageReceived
        /// throws.
        /// </summary>
        public DatalessFanoutMessage()
        {
        }

        public void MessageReceived(byte[] data)
        {
            if (OnMessageReceived == null)
                throw new InvalidOperationException("OnMessageReceived not set");

            OnMessageReceived();
        }

        public byte[] GetPayload()
        {
            // Always empty, because receivers ignore the body and only the name matters.
            return new byte[0];
        }

        public abstract string GetName();

        public object GetObjectFromBytes(byte[] data)
        {
            // Returns the same placeholder string whatever the bytes are, since there is no data
            // to decode.
            return "<none>";
        }
    }

    /// <summary>
    /// Message sent in a Fanout exchange
    /// </summary>
    public abstract class FanoutMessageBase<T> : IListeningFanoutMessage, IFanoutMessage, ISendingFanoutMessage, IFanoutMessageParser
    {
        #region Properties

        private Action<T> OnMessageReceived { get; set; }

        public T Payload { get; private set; }

        #endregion

        public FanoutMessageBase(Action<T> onMessageReceived)
        {
            if (onMessageReceived == null)
                throw new ArgumentNullException("onMessageReceived");

            OnMessageReceived = onMessageReceived;
        }

        public FanoutMessageBase(T payloadToSend)
        {
            // For a value type T this check never fails, because a value is never null.
            if (payloadToSend == null)
                throw new ArgumentNullException("payloadToSend");

            Payload = payloadToSend;
        }

        /// <summary>
        /// Sets neither callback nor payload, so MessageReceived throws; GetObjectFromBytes still
        /// decodes because it needs neither.
        /// </summary>
        public FanoutMessageBase()
        {
        }

        public void MessageReceived(byte[] data)
        {
            if (OnMessageReceived == null)
                throw new InvalidOperationException("OnMessageReceived not set");

            // Decoding runs before the callback, so malformed bytes throw out of here without the
            // callback being called.
            OnMessageReceived(ConvertFromBytes(data));
        }

        public byte[] GetPayload()
        {
            if (Payload == null)
                throw new InvalidOperationException("No Payload set");

            return ConvertToBytes(Payload);
        }

        public abstract string GetName();
        protected abstract T ConvertFromBytes(byte[] data);
        protected abstract byte[] ConvertToBytes(T item);

        /// <summary>
        /// Decodes without needing a callback, so any instance, listening or not, can turn a body
        /// into an object.
        /// </summary>
        public object GetObjectFromBytes(byte[] data)
        {
            return ConvertFromBytes(data);
        }
    }

    public abstract class GenericFanoutMessage<T> : FanoutMessageBase<T>
    {
        #region Properties

        private Func<byte[], T> FromBytes { get; set; }

        private Func<T, byte[]> ToBytes { get; set; }

        #endregion

        public GenericFanoutMessage(Func<byte[], T> convertFromBytes, Action<T> onMessageReceived)
            : base(onMessageReceived)
        {
            // Each constructor stores only the converter its direction needs, and the other
            // converter stays null.
            FromBytes = convertFromBytes;
        }

        public GenericFanoutMessage(Func<T, byte[]> convertToBytes, T payloadToSend)
            : base(payloadToSend)
        {
            ToBytes = convertToBytes;
        }

        /// <summary>
        /// Inbound only message (constructed from only a convert method)
        /// </summary>
        /// <param name="convertFromBytes">Method use to convert bytes to type T</param>
        public GenericFanoutMessage(Func<byte[], T> convertFromBytes)
        {
            // No callback is set, so this instance decodes through GetObjectFromBytes but throws
            // if it is handed a delivery through MessageReceived.
            FromBytes = convertFromBytes;
        }

        protected override T ConvertFromBytes(byte[] data)
        {
            return FromBytes(data);
        }

        protected override byte[] ConvertToBytes(T item)
        {
            return ToBytes(item);
        }

        
    }

    /// <summary>
    /// Message that sends <see cref="T"/> as a JSON string 
    /// </summary>
    public abstract class StringDataFanoutMessage<T> : FanoutMessageBase<T>
    {
        public StringDataFanoutMessage(Action<T> onMessageReceived) : base(onMessageReceived)
        {
        }

        public StringDataFanoutMessage(T payloadToSend) : base(payloadToSend)
        {
        }

        public StringDataFanoutMessage()
        {
        }

        protected override T ConvertFromBytes(byte[] data)
        {
            // Reverses ConvertToBytes. For example, a T whose only property Count is 3 is sent as
            // the 11 UTF-8 bytes of {"Count":3} and decodes back to Count 3.
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
        }

        protected override byte[] ConvertToBytes(T item)
        {
            var message = JsonConvert.SerializeObject(item);
            return Encoding.UTF8.GetBytes(message);
        }
    }

    /// <summary>
    /// Just a string-a-ling message
    /// </summary>
    public abstract class StringFanoutMessage : FanoutMessageBase<string>
    {
        public StringFanoutMessage(Action<string> onMessageReceived) : base(onMessageReceived)
        {
        }

        public StringFanoutMessage(string payloadToSend) : base(payloadToSend)
        {
        }

        public StringFanoutMessage()
        {
        }

        protected override string ConvertFromBytes(byte[] data)
        {
            // An empty body decodes to an empty string, not null.
            return Encoding.UTF8.GetString(data);
        }

        protected override byte[] ConvertToBytes(string item)
        {
            return Encoding.UTF8.GetBytes(item);
        }
    }
}
