/*
 * Static, process-wide logging front end. Messages get a timestamp and a one-letter level prefix
 * and go to a single ILogger installed through SetLogger. The byte-array overloads first append a
 * hex dump to the text. With no logger set, every call is silently dropped.
 */
using System;
using Sybedor.Api.Pinpad;

namespace Sybedor.Api.Util {
    public class Log {

        /// <summary>
        /// Shared by all callers and null until SetLogger runs. Replacing it redirects all later
        /// messages.
        /// </summary>
        static private ILogger sLogger = null;

        static private string ByteArrayToHexString(byte[] data, int offset, int length) {
            char[] lookup = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };
            // Three chars per byte, a digit pair plus a space: {0x0A, 0xFF} gives "0A FF " with a
            // trailing space.
            char[] buffer = new char[length * 3];
            int nPos = 0;
            for (int i = 0; i < length; i++) {
                buffer[nPos++] = lookup[(data[offset + i] >> 4) & 0xf];
                buffer[nPos++] = lookup[data[offset + i] & 0xf];
                buffer[nPos++] = ' ';
            }
            return new string(buffer,0,nPos);
        }

        static private void WriteLog(char level, string text) {
            if (sLogger != null) {
                // The millisecond part comes from Environment.TickCount, cast to uint so a
                // negative tick count still yields 000–999.
                String logMessage = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.") + ((uint)Environment.TickCount % 1000).ToString("D3") + " <" + level + "> ";
                sLogger.WriteLine(logMessage + text);
            }
        }

        static public void SetLogger(ILogger logger) {
            sLogger = logger;
        }

        static public void LogV(string text) {
            WriteLog('V', text);
        }

        /// <summary>
        /// The hex string is built before WriteLog checks for a logger, so dumps cost work even
        /// when the output is discarded.
        /// </summary>
        static public void LogV(string text, byte[] buffer, int offset, int length) {
            LogV(text + ByteArrayToHexString(buffer, offset, length));
        }

        static public void LogV(string text, byte[] buffer) {
            LogV(text, buffer, 0, buffer.Length);
        }


        static public void LogD(string text) {
            WriteLog('D', text);
        }

        static public void LogD(string text, byte[] buffer, int offset, int length) {
            LogD(text + ByteArrayToHexString(buffer, offset, length));
        }

        static public void LogD(string text, byte[] buffer) {
            LogD(text, buffer, 0, buffer.Length);
        }

        static public void LogE(string text) {
            WriteLog('E', text);
        }

        static public void LogI(string text) {
            WriteLog('I', text);
        }
    }
}
