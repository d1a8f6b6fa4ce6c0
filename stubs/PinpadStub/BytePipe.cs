// Part of the pinpad stand-in (a device stand-in, not the real pinpad): an in-process byte pipe.
// The device side reads it as a blocking Stream; the host side uses it as the library's
// IInputStream (0 when nothing arrived within 100 ms, -1 once closed) and IOutputStream.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Sybedor.Api.IO;

namespace PinpadStub
{
    public class BytePipe : Stream, IInputStream, IOutputStream
    {
        private readonly Queue<byte> mQueue = new Queue<byte>();
        private bool mClosed;

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (mQueue)
            {
                while (mQueue.Count == 0 && !mClosed)
                {
                    Monitor.Wait(mQueue);
                }
                return Take(buffer, offset, count);
            }
        }

        int IInputStream.Read(byte[] buffer, int offset, int count)
        {
            lock (mQueue)
            {
                if (mQueue.Count == 0 && !mClosed)
                {
                    Monitor.Wait(mQueue, 100);
                }
                if (mQueue.Count == 0 && mClosed)
                {
                    return -1;
                }
                return Take(buffer, offset, count);
            }
        }

        private int Take(byte[] buffer, int offset, int count)
        {
            int n = Math.Min(count, mQueue.Count);
            for (int i = 0; i < n; i++)
            {
                buffer[offset + i] = mQueue.Dequeue();
            }
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (mQueue)
            {
                for (int i = 0; i < count; i++)
                {
                    mQueue.Enqueue(buffer[offset + i]);
                }
                Monitor.PulseAll(mQueue);
            }
        }

        int IOutputStream.Write(byte[] buffer, int offset, int count)
        {
            Write(buffer, offset, count);
            return count;
        }

        public override void Close()
        {
            lock (mQueue)
            {
                mClosed = true;
                Monitor.PulseAll(mQueue);
            }
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
