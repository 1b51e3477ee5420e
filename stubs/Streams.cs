// Stand-in for the phone's Windows Runtime, not the real one: the Windows.Storage.Streams members
// (and System.IO's AsStreamForRead/AsStreamForWrite) that HttpServer.cs calls, done over .NET streams.
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public enum UnicodeEncoding
    {
        Utf8
    }

    public interface IBuffer
    {
    }

    public interface IInputStream : IDisposable
    {
    }

    public interface IOutputStream : IDisposable
    {
        Task<uint> WriteAsync(IBuffer buffer);
        Task<bool> FlushAsync();
    }

    public interface IRandomAccessStream : IInputStream, IOutputStream
    {
        ulong Size { get; }
    }

    public interface IRandomAccessStreamWithContentType : IRandomAccessStream
    {
    }

    internal class ByteBuffer : IBuffer
    {
        internal byte[] Bytes;
    }

    // A .NET stream seen as a Windows Runtime one: a file's, and here also a socket's, both ways.
    public class FileRandomAccessStream : IRandomAccessStreamWithContentType
    {
        internal readonly Stream Stream;

        internal FileRandomAccessStream(Stream stream)
        {
            Stream = stream;
        }

        public ulong Size
        {
            get
            {
                return (ulong)Stream.Length;
            }
        }

        public async Task<uint> WriteAsync(IBuffer buffer)
        {
            byte[] bytes = ((ByteBuffer)buffer).Bytes;
            await Stream.WriteAsync(bytes, 0, bytes.Length);
            return (uint)bytes.Length;
        }

        public async Task<bool> FlushAsync()
        {
            await Stream.FlushAsync();
            return true;
        }

        public void Dispose()
        {
            Stream.Dispose();
        }
    }

    public class DataReader : IDisposable
    {
        private readonly IInputStream input;
        private byte[] buffer = new byte[0];
        private int position;

        public DataReader(IInputStream inputStream)
        {
            input = inputStream;
        }

        public UnicodeEncoding UnicodeEncoding { get; set; }

        public uint UnconsumedBufferLength
        {
            get
            {
                return (uint)(buffer.Length - position);
            }
        }

        // Returns once some bytes have come, or none at the end of the stream.
        public async Task<uint> LoadAsync(uint count)
        {
            int kept = (int)UnconsumedBufferLength;
            byte[] loaded = new byte[kept + count];
            Array.Copy(buffer, position, loaded, 0, kept);
            // This makes a single ReadAsync call, which may return fewer than count bytes. The
            // Windows DataReader acts this way only with InputStreamOptions.Partial; by default it
            // waits until count bytes have come or the stream ends.
            int read = await input.AsStreamForRead().ReadAsync(loaded, kept, (int)count);
            Array.Resize(ref loaded, kept + read);
            buffer = loaded;
            position = 0;
            return (uint)read;
        }

        public byte ReadByte()
        {
            return buffer[position++];
        }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(buffer, position, value, 0, value.Length);
            position += value.Length;
        }

        public IBuffer ReadBuffer(uint length)
        {
            byte[] bytes = new byte[length];
            ReadBytes(bytes);
            return new ByteBuffer { Bytes = bytes };
        }

        public void Dispose()
        {
            input.Dispose();
        }
    }

    public class DataWriter : IDisposable
    {
        private readonly IOutputStream output;
        private readonly MemoryStream pending = new MemoryStream();
        private readonly SemaphoreSlim storing = new SemaphoreSlim(1);

        public DataWriter(IOutputStream outputStream)
        {
            output = outputStream;
        }

        public UnicodeEncoding UnicodeEncoding { get; set; }

        public uint WriteString(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            WriteBytes(bytes);
            return (uint)bytes.Length;
        }

        public void WriteBytes(byte[] value)
        {
            lock (pending)
            {
                pending.Write(value, 0, value.Length);
            }
        }

        // Sends what was written; stores from several places go out whole and in the order written.
        public async Task<uint> StoreAsync()
        {
            await storing.WaitAsync();
            try
            {
                byte[] bytes;
                lock (pending)
                {
                    bytes = pending.ToArray();
                    pending.SetLength(0);
                }
                await output.AsStreamForWrite().WriteAsync(bytes, 0, bytes.Length);
                return (uint)bytes.Length;
            }
            finally
            {
                storing.Release();
            }
        }

        public Task<bool> FlushAsync()
        {
            return output.FlushAsync();
        }

        public void Dispose()
        {
            output.Dispose();
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>
        /// Only a FileRandomAccessStream is accepted and its own stream handed back, so any other
        /// IInputStream throws InvalidCastException. The Windows extension wraps any Windows
        /// Runtime stream.
        /// </summary>
        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream)
        {
            return ((FileRandomAccessStream)windowsRuntimeStream).Stream;
        }

        public static Stream AsStreamForWrite(this IOutputStream windowsRuntimeStream)
        {
            return ((FileRandomAccessStream)windowsRuntimeStream).Stream;
        }
    }
}
