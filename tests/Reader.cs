/*
 * Plays a reader on a loopback TCP port. The listener starts in the constructor. The SDK's
 * connection is accepted lazily on the first read, write or drop. Frames are handled as Latin-1
 * text, so every byte value is one character. Drop forgets the connection so a reconnect can be
 * accepted, and Dispose stops listening.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace AlnoVia.Tests
{
    /// <summary>
    /// Plays the reader on 127.0.0.1: takes the SDK's connection, reads its request frames and
    /// sends replies.
    /// </summary>
    public sealed class Reader : IDisposable
    {
        /// <summary>
        /// Name of the environment variable the tests fill with reader entries before a search.
        /// </summary>
        public const string Setting = "BLUETOOTH_STANDIN_DEVICES";
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Port 0 lets the system pick a free port, which the constructor reads back into Port.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private TcpClient client;

        public Reader()
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public int Port { get; private set; }

        public string Entry(string kind, string name)
        {
            return kind + ":" + name + "@127.0.0.1:" + Port;
        }

        private NetworkStream Stream
        {
            get { return Accept().GetStream(); }
        }

        private TcpClient Accept()
        {
            if (client == null)
            {
                var accept = listener.AcceptTcpClientAsync();
                Assert.True(accept.Wait(Wait), "the SDK did not connect");
                client = accept.Result;
                // The read timeout makes a missing frame fail after Wait instead of hanging the
                // test.
                client.GetStream().ReadTimeout = (int)Wait.TotalMilliseconds;
            }
            return client;
        }

        /// <summary>
        /// The next request frame, CR LF included, as text.
        /// </summary>
        public string ReadFrame()
        {
            var frame = new List<byte>();
            // Bytes are read one at a time until the last two are CR then LF, so a lone CR or LF
            // stays inside the frame.
            while (frame.Count < 2 || frame[frame.Count - 2] != 0x0D || frame[frame.Count - 1] != 0x0A)
            {
                int b = Stream.ReadByte();
                Assert.True(b >= 0, "the SDK closed the link");
                frame.Add((byte)b);
            }
            // Code page 28591 is ISO-8859-1, which maps each byte 0 to 255 to the character of the
            // same value and back.
            return Encoding.GetEncoding(28591).GetString(frame.ToArray());
        }

        public void Send(params byte[] bytes)
        {
            Stream.Write(bytes, 0, bytes.Length);
        }

        public void Send(string text)
        {
            Send(Encoding.GetEncoding(28591).GetBytes(text));
        }

        public void AssertNothingSent()
        {
            // Gives the SDK 300 ms to send something before checking. Reaching Stream also accepts
            // the link if it was not yet taken.
            Thread.Sleep(300);
            Assert.False(Stream.DataAvailable, "the SDK sent a frame");
        }

        /// <summary>
        /// Closes the connection as a reader that goes away does; the next read takes a new one.
        /// </summary>
        public void Drop()
        {
            Accept().Close();
            client = null;
        }

        public void Dispose()
        {
            if (client != null)
            {
                client.Close();
            }
            listener.Stop();
        }
    }
}
