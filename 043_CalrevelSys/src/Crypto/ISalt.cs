/*
 * Supplies a salt as a string on each request.
 */
namespace Calrevel.Sys.Crypto
{
    public interface ISalt
    {
        string GetSalt();
    }
}
