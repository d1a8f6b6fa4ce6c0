namespace PinpadDemo
{
    using System;
    using System.IO;
    using Sybedor.Api.IO;

    /// <summary>
    /// The library's input and output streams over a serial port's stream. A read that times out
    /// (the port's ReadTimeout) gives 0 bytes, so that the pinpad's reader thread can end once the
    /// pinpad is disposed.
    /// </summary>
    internal class SerialStreams : IInputStream, IOutputStream
    {
        private readonly Stream input;
        private readonly Stream output;

        public SerialStreams(Stream input, Stream output)
        {
            this.input = input;
            this.output = output;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                return input.Read(buffer, offset, count);
            }
            catch (TimeoutException)
            {
                return 0;
            }
        }

        public int Write(byte[] buffer, int offset, int count)
        {
            output.Write(buffer, offset, count);
            return count;
        }
    }
}
