/*
 * Settable message identifiers and reply address, obtained from CreateBasicProperties and passed
 * to BasicPublish.
 */
namespace Calrevel.Messaging.Rabbit
{
    public interface IMessageProperties
    {
        string MessageId { get; set; }
        string CorrelationId { get; set; }
        string ReplyTo { get; set; }
    }
}
