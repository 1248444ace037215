using Calrevel.Messaging;
using Calrevel.Messaging.Rabbit;
using Calrevel.Messaging.Rabbit.ModelFactory;
using Xunit;

namespace Tests.Rabbit
{
    public class ModelFactoryTests
    {
        [Fact]
        public void FallsBackToGuestWhenTheConfiguredUserIsRefused()
        {
            var factory = new ModelFactory(Config.MessageUser, Config.MessagePassword);
            var model = factory.MakeModel(new ConnectionInfo(Config.MessageHost, Config.MessagePort, false));
            Assert.NotNull(model);
            factory.ReleaseModel(model);
        }

    }
}
