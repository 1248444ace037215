/*
 * Declares framing of outgoing payloads and buffering of incoming bytes until whole payloads can
 * be read.
 */
namespace Calrevel.Net.Framing
{
    public interface IFramer
    {
        byte[] Frame(byte[] payload);
        void AddPayload(byte[] payload);
        void AddPayload(byte[] payload, int length);
        bool IsFrameAvaliable();
        byte[] GetNextPayload();
    }
}
