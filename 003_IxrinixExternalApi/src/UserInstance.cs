/*
 * Bundles one client's socket, command processor, JALVERA client, whiteboard sender and receive
 * buffer; the host builds one per accepted connection and passes it as the state object through
 * its receive and send callbacks.
 */
using System.Net.Sockets;
using ConejoCore;
using Calrevel.Messaging.WhiteBoardExchange;

namespace IxrinixExternalApi
{
    /// <summary>
    /// Contains things important to a processing instance.
    /// </summary>
    public class UserInstance
    {
        public Socket Socket { get; private set; }
        public ICommandProcessor CommandProcessor { get; private set; }
        public JALVERAClient SystemClient { get; private set; }
        public WhiteBoardExchangeSender WhiteBoardExchangeSender { get; private set; }
        public byte[] ReceiveBuffer { get; private set; }
        public bool UseVerboseMode { get; set; }

        public UserInstance(Socket socket, ICommandProcessor commandProcessor, JALVERAClient systemClient, WhiteBoardExchangeSender whiteBoardExchangeSender)
        {
            SystemClient = systemClient;
            WhiteBoardExchangeSender = whiteBoardExchangeSender;
            Socket = socket;
            CommandProcessor = commandProcessor;
            // Reused for every receive on this socket, so one read takes at most 2048 bytes and
            // longer input arrives over several reads.
            ReceiveBuffer = new byte[2048];
        }
    }
}
