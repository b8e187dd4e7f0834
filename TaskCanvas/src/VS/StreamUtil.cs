/*
 * Moves byte arrays into and out of COM IStream objects backed by global memory. Create makes an
 * empty stream that grows as it is written, and Create(byte[]) fills one and then rewinds it.
 * ReadAll rewinds before it copies, so a stream can be read back whatever its current seek
 * position is.
 */
using Microsoft.VisualStudio.OLE.Interop;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TaskCanvas.VS
{
    /// <summary>
    /// Stream Utilities
    /// </summary>
    public class StreamUtil
    {
        /// <summary>
        /// Create Stream
        /// </summary>
        public static IStream Create()
        {
            IStream iStream;
            // A zero handle makes the call allocate its own memory, and true frees that memory
            // when the stream is released.
            NativeMethods.CreateStreamOnHGlobal(IntPtr.Zero, true, out iStream);
            return iStream;
        }

        /// <summary>
        /// Create Stream
        /// </summary>
        public static IStream Create(byte[] data)
        {
            IStream stream = Create();
            Write(stream, data);
            return stream;
        }

        /// <summary>
        /// Read All Data
        /// </summary>
        public static byte[] ReadAll(IStream stream)
        {
            List<byte> bytes = new List<byte>();
            byte[] buffer = new byte[1024];
            UInt32 n;

            SeekToStart(stream);

            do
            {
                // Reading stops at the first chunk shorter than the 1024-byte buffer; for example,
                // 2500 bytes arrive as 1024, 1024 and 452.
                stream.Read(buffer, (UInt32)buffer.Length, out n);
                if (n > 0)
                {
                    bytes.AddRange(buffer.Take((int)n));
                }

            } while (n == buffer.Length);

            return bytes.ToArray();
        }

        /// <summary>
        /// Write Stream
        /// </summary>
        private static void Write(IStream stream, byte[] data)
        {
            UInt32 n; // variable to hold the number of bytes written

            stream.Write(data, (UInt32)data.Length, out n);

            // Rewinding after the write lets the caller read the new stream from its first byte.
            SeekToStart(stream);
        }

        /// <summary>
        /// Seek To Start of Stream
        /// </summary>
        private static void SeekToStart(IStream stream)
        {
            LARGE_INTEGER li = new LARGE_INTEGER();
            ULARGE_INTEGER[] uLargeInteger = new ULARGE_INTEGER[1];
            uLargeInteger[0] = new ULARGE_INTEGER();

            li.QuadPart = 0;

            stream.Seek(li, (uint)STREAM_SEEK.STREAM_SEEK_SET, uLargeInteger);
        }
    }
}
