/*
 * The two exchange kinds that IModel.ExchangeDeclare accepts: topic and fanout.
 */
namespace Calrevel.Messaging.Rabbit
{
    public enum ExchangeType
    {
        Topic,
        Fanout
    }
}
