using System;
using System.IO;
using System.Threading;
using Sybedor.Api.IO;

namespace Sybedor.Api.RFID {
    /// <summary>
    /// Base of an RFID reader over a pair of streams: a reader thread hands every chunk read to
    /// OnDataReceived, and packets are written with WriteBlock. When reading fails or the stream
    /// ends, LastError holds the reason and reading stops.
    /// </summary>
    public abstract class RFID {
        private IInputStream mInputStream;
        private IOutputStream mOutputStream;
        private string mLastError;

        protected RFID(IInputStream inputStream, IOutputStream outputStream) {
            mInputStream = inputStream;
            mOutputStream = outputStream;
            Thread thread = new Thread(ReadProc);
            thread.IsBackground = true;
            thread.Start();
        }

        public string LastError {
            get { return mLastError; }
        }

        internal abstract void OnDataReceived(byte[] buffer, int size);

        public void WriteBlock(byte[] data, int offset, int length) {
            if (mOutputStream.Write(data, offset, length) < 0) {
                throw new IOException("Write failed");
            }
        }

        private void ReadProc() {
            byte[] buffer = new byte[1024];
            try {
                while (true) {
                    int size = mInputStream.Read(buffer, 0, buffer.Length);
                    if (size < 0) {
                        mLastError = "The end of stream has been reached.";
                        return;
                    }
                    if (size == 0) {
                        Thread.Sleep(10);
                    } else {
                        OnDataReceived(buffer, size);
                    }
                }
            } catch (Exception e) {
                mLastError = e.Message;
            }
        }
    }
}
