/*
 * A service entry with a name, and an ID that IServices.RunService takes.
 */
namespace Calrevel.Quateza.ServiceMode
{
    public interface IServiceItem
    {
        string Name { get; }
        string ID { get; }
    }
}
