/*
 * Wraps the client's channel shutdown arguments so Model.ModelShutdown subscribers can log them
 * through ToString.
 */
using RabbitMQMsg = RabbitMQ.Client;

namespace Calrevel.Messaging.Rabbit.ShutdownArgs
{
    public class ShutdownArgs : IShutdownArgs
    {
        private readonly RabbitMQMsg.ShutdownEventArgs _shutdownEventArgs;

        public ShutdownArgs(RabbitMQMsg.ShutdownEventArgs shutdownEventArgs)
        {
            _shutdownEventArgs = shutdownEventArgs;
        }

        public override string ToString()
        {
            return _shutdownEventArgs.ToString();
        }
    }
}
