using System;
using Fix.Network.Wcf.Common.Common;
using Calrevel.Messaging.Fanout.FanoutMessage;
using ConejoCore.Args;

namespace Calrevel.Messaging.IxrinixExchange.Message
{
#region " Documentation "

    /**
     * @~english @page Calrevel.Messaging.IxrinixExchange.Message_InputImageThumbnailAvailableIxrinixExchangeMessage.cs
     * InputImageThumbnailAvailableIxrinixExchangeMessage
     * @~ 
     */

#endregion

    /// <summary>
    /// Message received when a input image thumbnail is available.
    /// </summary>
    /// <since>ARK_REL_3_2</since>
    /// <see cref="Calrevel.Messaging.IxrinixExchange.IxrinixExchange.Callbacks.Sending.IIxrinixExchangeCallback.OnInputImageThumbnailAvailable"/>
    public class InputImageThumbnailAvailableIxrinixExchangeMessage : StringDataFanoutMessage<InputImageThumbnailAvailableArgs>, IIxrinixFanoutExchangeListeningMessage, IIxrinixFanoutExchangeSendingMessage
    {
        /// <summary>
        /// Callback method constructor, must not be null.
        /// </summary>
        /// <param name="onMessageReceived">The callback method, must not be null.</param>
        /// <since>ARK_REL_3_2</since>
        public InputImageThumbnailAvailableIxrinixExchangeMessage(Action<InputImageThumbnailAvailableArgs> onMessageReceived) : base(onMessageReceived) { }

        /// <summary>
        /// Constructor, must not be null.
        /// Message constructor.
        /// </summary>
        /// <param name="inputID">The input id for the image.</param>
        /// <param name="jpegImage">The jpeg image binary data.</param>
        /// <since>ARK_REL_3_2</since>
        public InputImageThumbnailAvailableIxrinixExchangeMessage(Guid inputID, byte[] jpegImage) : base(GetArgs(inputID, jpegImage)) { }

        /// <summary>
        /// Constructor for InputImageThumbnailAvailableIxrinixExchangeMessage
        /// </summary>
        /// <since>ARK_REL_3_2</since>
        public InputImageThumbnailAvailableIxrinixExchangeMessage() { }

        /// <summary>
        /// Pairs the input ID with its JPEG bytes so that receivers can tell which input the
        /// thumbnail belongs to.
        /// </summary>
        private static InputImageThumbnailAvailableArgs GetArgs(Guid inputID, byte[] jpegImage)
        {
            // An empty Guid still goes out as is. Nothing here checks the ID or the image bytes.
            return new InputImageThumbnailAvailableArgs { InputID = inputID, JpegImage = jpegImage };
        }

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <returns>The name to be used for the message.</returns>
        /// <since>ARK_REL_3_2</since>
        public override string GetName()
        {
            // Must stay distinct from "CompositedImageThumbnailAvailable", because the two carry
            // different args types.
            return "InputImageThumbnailAvailable";
        }
    }
}
