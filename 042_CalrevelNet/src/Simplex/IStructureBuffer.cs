/*
 * Buffer contract that stores raw bytes and reads them back as counted structures, one or several
 * at a time.
 */
namespace Calrevel.Net.Simplex
{
    public interface IStructureBuffer
    {
        void Store(byte[] data);

        void Store(byte[] data, int length);

        int GetCountOfStructuresAvaliable();

        byte[] ReadStructure();

        byte[] ReadStructure(int structureCount);
    }
}
