// Stand-in for Windows.Storage.Streams, part of the stand-in for Windows' Bluetooth API
// (stubs/Windows): readers and writers over a StreamSocket's TCP connection.
using System;
using System.Collections.Generic;
using System.IO;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    public interface IInputStream
    {
    }

    public interface IOutputStream
    {
    }

    /// <summary>
    /// Only None and Partial exist here; Windows also defines ReadAhead.
    /// </summary>
    public enum InputStreamOptions
    {
        None,
        Partial
    }

    internal class ByteBuffer : IBuffer
    {
        public byte[] Bytes;
    }

    internal class SocketStream : IInputStream, IOutputStream
    {
        public readonly Stream Stream;

        public SocketStream(Stream stream)
        {
            Stream = stream;
        }
    }

    public class DataReader : IDisposable
    {
        private readonly Stream stream;
        private readonly List<byte> loaded = new List<byte>();
        private volatile bool disposed;

        public DataReader(IInputStream inputStream)
        {
            stream = ((SocketStream)inputStream).Stream;
        }

        public InputStreamOptions InputStreamOptions { get; set; }

        /// <summary>
        /// Waits for bytes: with Partial it returns as soon as some arrive, else once count have;
        /// 0 when the peer has closed, an error when this reader is disposed while it waits.
        /// </summary>
        public IAsyncOperation<uint> LoadAsync(uint count)
        {
            return AsyncOperation<uint>.Waiting(() =>
            {
                var buffer = new byte[count];
                int total = 0;
                int read;
                do
                {
                    read = stream.Read(buffer, total, buffer.Length - total);
                    total += read;
                } while (read > 0 && total < buffer.Length && InputStreamOptions != InputStreamOptions.Partial);
                if (disposed)
                {
                    throw new OperationCanceledException("The reader was disposed while it waited.");
                }
                lock (loaded)
                {
                    loaded.AddRange(new ArraySegment<byte>(buffer, 0, total));
                }
                return (uint)total;
            });
        }

        public void ReadBytes(byte[] value)
        {
            lock (loaded)
            {
                loaded.CopyTo(0, value, 0, value.Length);
                loaded.RemoveRange(0, value.Length);
            }
        }

        public void Dispose()
        {
            disposed = true;
            stream.Dispose();
        }
    }

    public class DataWriter : IDisposable
    {
        private readonly Stream stream;
        private readonly List<byte> pending = new List<byte>();

        public DataWriter(IOutputStream outputStream)
        {
            stream = ((SocketStream)outputStream).Stream;
        }

        public void WriteBytes(byte[] value)
        {
            lock (pending)
            {
                pending.AddRange(value);
            }
        }

        /// <summary>
        /// Sends what WriteBytes gathered; awaiting it throws when the link is gone.
        /// </summary>
        public IAsyncOperation<uint> StoreAsync()
        {
            byte[] data;
            lock (pending)
            {
                data = pending.ToArray();
                pending.Clear();
            }
            return AsyncOperation<uint>.OnRadio(() =>
            {
                stream.Write(data, 0, data.Length);
                return (uint)data.Length;
            });
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}
