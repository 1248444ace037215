/*
 * Builds a zip in steps: create it, chain Add calls, then call Finish to get the bytes.
 */
namespace Calrevel.Quateza
{
    public interface IZipBuilder
    {
        IZipStep CreateZip();
    }

    public interface IZipStep
    {
        IZipStep Add(string name, byte[] data);
        byte[] Finish();
    }
}
