/*
 * Contract for reading bytes into a caller's buffer at an offset.
 */
namespace Sybedor.Api.IO
{
    public interface IInputStream
    {
        int Read(byte[] buffer, int offset, int count);
    }
}
