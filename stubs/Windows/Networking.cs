// Stand-in for Windows.Networking and Windows.Networking.Sockets, part of the stand-in for
// Windows' Bluetooth API (stubs/Windows): a StreamSocket is a TCP connection to a reader's
// endpoint, which plays its serial port.
using System;
using System.Net.Sockets;
using System.Threading;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public class HostName
    {
        public HostName(string hostName)
        {
            Name = hostName;
        }

        internal string Name { get; private set; }
    }

    /// <summary>
    /// The TCP connection that plays a reader's radio link.
    /// </summary>
    internal static class Link
    {
        /// <summary>
        /// A link takes some tens of milliseconds to come up, as a radio's does.
        /// </summary>
        private const int UpMilliseconds = 50;

        public static TcpClient Open(string host, string port)
        {
            Thread.Sleep(UpMilliseconds);
            var client = new TcpClient(host, int.Parse(port));
            client.NoDelay = true;
            return client;
        }

        /// <summary>
        /// Shuts the connection down first, so that a read waiting on it returns.
        /// </summary>
        public static void Close(TcpClient client)
        {
            try
            {
                client.Client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            client.Close();
        }
    }
}

namespace Windows.Networking.Sockets
{
    public class StreamSocketInformation
    {
        internal StreamSocketInformation()
        {
            RemoteServiceName = "";
        }

        public HostName RemoteAddress { get; internal set; }
        public string RemoteServiceName { get; internal set; }
    }

    public class StreamSocket : IDisposable
    {
        private TcpClient link;
        private SocketStream stream;

        public StreamSocket()
        {
            Information = new StreamSocketInformation();
        }

        public StreamSocketInformation Information { get; private set; }

        public IInputStream InputStream
        {
            get { return stream; }
        }

        public IOutputStream OutputStream
        {
            get { return stream; }
        }

        /// <summary>
        /// Connects to the endpoint; awaiting it throws when the reader refuses.
        /// </summary>
        public IAsyncAction ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            return AsyncOperation<bool>.OnRadio(() =>
            {
                link = Link.Open(remoteHostName.Name, remoteServiceName);
                stream = new SocketStream(link.GetStream());
                Information.RemoteAddress = remoteHostName;
                Information.RemoteServiceName = remoteServiceName;
                return true;
            });
        }

        public void Dispose()
        {
            if (link != null)
            {
                Link.Close(link);
            }
        }
    }
}
