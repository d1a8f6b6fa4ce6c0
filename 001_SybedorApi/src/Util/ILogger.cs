/*
 * Contract for a sink that receives one line of log text per call.
 */
namespace Sybedor.Api.Util
{
    public interface ILogger
    {
        void WriteLine(string s);
    }
}
