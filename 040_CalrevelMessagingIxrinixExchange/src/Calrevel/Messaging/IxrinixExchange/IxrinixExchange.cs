/*
 * Supplies the exchange name shared by IxrinixExchangeClient and IxrinixExchangeSender.
 */
namespace Calrevel.Messaging.IxrinixExchange
{
    static class IxrinixExchange
    {
        public static string Name
        {
            get { return "ixrinixFanoutExchange"; }
        }
    }
}
