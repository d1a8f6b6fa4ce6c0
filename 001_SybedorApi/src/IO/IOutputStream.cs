/*
 * Contract for writing count bytes from a buffer at an offset.
 */
namespace Sybedor.Api.IO
{
    public interface IOutputStream
    {
        int Write(byte[] buffer, int offset, int count);
    }
}
