/*
 * Declares the undo commands message, whose payload is a List of WhiteBoardDraw rather than the
 * single WhiteBoardDraw carried by the draw message.
 */
using System;
using System.Collections.Generic;
using Fix.Jalvera.Quateza.Common;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Messaging.WhiteBoardExchange.WhiteBoardMessage
{
    public class UndoCommandsWhiteBoardMessage : StringDataFanoutMessage<List<WhiteBoardDraw>>, IWhiteBoardListeningMessage, IWhiteBoardSendingMessage
    {
        /// <summary>
        /// The callback's type gives it the whole list in one call, not one draw at a time.
        /// </summary>
        public UndoCommandsWhiteBoardMessage(Action<List<WhiteBoardDraw>> onMessageReceived) : base(onMessageReceived)
        {
        }

        public UndoCommandsWhiteBoardMessage(List<WhiteBoardDraw> payloadToSend) : base(payloadToSend)
        {
        }


        public UndoCommandsWhiteBoardMessage()
        {
        }

        /// <summary>
        /// This name is distinct from "Undo", which belongs to the Guid-payload undo message.
        /// </summary>
        public override string GetName()
        {
            return "UndoCommands";
        }
    }
}
