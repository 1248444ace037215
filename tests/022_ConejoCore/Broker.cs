using System.Collections.Generic;
using Calrevel.Messaging;
using Calrevel.Messaging.Rabbit;

namespace Tests.Conejo
{
    /// <summary>
    /// Declares one of ConejoCore's fixed server queues with the arguments the servers use here.
    /// </summary>
    static class Broker
    {
        public const int MaxQueued = 50;

        public static void DeclareQueue(IModelFactory modelFactory, ConnectionInfo connection, string name)
        {
            var model = modelFactory.MakeModel(connection);
            model.QueueDeclare(name, false, false, false, new Dictionary<string, object> { { "x-max-length", MaxQueued } });
            modelFactory.ReleaseModel(model);
        }
    }
}
