using System;
using Fix.Network.Wcf.Common.Common;
using Calrevel.Messaging.Fanout.FanoutMessage;
using ConejoCore.Args;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
    #region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_CompositedImageThumbnailAvailableIxrinixExchangeMessage.cs
     * CompositedImageThumbnailAvailableIxrinixExchangeMessage
     * @~ 
     */

    #endregion

    /// <summary>
    /// Message received when a composited image thumbnail is available.
    /// </summary>
    /// <since>ARK_REL_3_2_SP_3</since>
    /// <see cref="Calrevel.Messaging.IxrinixExchange.IxrinixExchange.Callbacks.Sending.IIxrinixExchangeCallback.OnCompositedImageThumbnailAvailable"/>
    public class CompositedImageThumbnailAvailableIxrinixExchangeMessage : StringDataFanoutMessage<CompositedImageThumbnailAvailableArgs>, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2_SP_3</since>
        public CompositedImageThumbnailAvailableIxrinixExchangeMessage(Action<CompositedImageThumbnailAvailableArgs> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Constructor, must not be null.
        /// Message constructor.
        /// </summary>
        /// <param name="payloadToSend">The byte data that makes up a .jpeg.</param>
        /// <since>ARK_REL_3_2_SP_3</since>
        public CompositedImageThumbnailAvailableIxrinixExchangeMessage(byte[] payloadToSend) : base(GetArgs(payloadToSend)) { }

        /// <summary>
        /// Constructor for CompositedImageThumbnailAvailableIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_2_SP_3</since>
        public CompositedImageThumbnailAvailableIxrinixExchangeMessage() { }

        /// <summary>
        /// Wraps the raw JPEG bytes in the args type that the base message carries. The bytes are
        /// stored as given; no copy is made here.
        /// </summary>
        private static CompositedImageThumbnailAvailableArgs GetArgs(byte[] payloadToSend)
        {
            // The property is named payloadToSend in lower-case form and is set as it stands, so
            // receivers must read that same member.
            return new CompositedImageThumbnailAvailableArgs { payloadToSend = payloadToSend };
        }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2_SP_3</since>
        public override string GetName()
        {
            // Wire name for the composited thumbnail. It has to differ from the input thumbnail
            // name so that the two are routed to different callbacks.
            return "CompositedImageThumbnailAvailable";
        }

        /// <summary>
        /// Function to convert raw byte data into an object
        /// </summary>
        /// <param name="data">The raw data to convert into an object</param>
        /// <returns>The object from raw data</returns>
        /// <since>ARK_REL_3_2_SP_3</since>
        protected byte[] ConvertFromBytes(byte[] data)
        {
            // Returns the bytes unchanged. These protected helpers are not overrides, because the
            // payload type is the args object and not a byte array.
            return data;
        }

        /// <summary>
        /// Function to convert an object into a raw byte data
        /// </summary>
        /// <param name="item">The object to convert into a raw byte data</param>
        /// <returns>The raw data from an object</returns>
        /// <since>ARK_REL_3_2_SP_3</since>
        protected byte[] ConvertToBytes(byte[] item)
        {
            // Identity conversion. The bytes go out exactly as they came in.
            return item;
        }
    }
}
