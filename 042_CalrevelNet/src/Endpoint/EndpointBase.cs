/*
 * Holds one endpoint value of type T for IEndpoint implementations and takes its string form and
 * hash code from that value.
 */
namespace Calrevel.Net.Endpoint
{
    public class EndpointBase<T> : IEndpoint
    {
        public T Endpoint { get; private set; }

        public EndpointBase(T endpoint)
        {
            Endpoint = endpoint;
        }

        public override string ToString()
        {
            return Endpoint.ToString();
        }

        public override int GetHashCode()
        {
            return Endpoint.GetHashCode();
        }
    }
}
