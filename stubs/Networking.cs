// Stand-in for the phone's Windows Runtime, not the real one: the Windows.Networking members (sockets, host
// names, the machine's addresses) that HttpServer.cs calls, done over .NET sockets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Networking.Connectivity;
using Windows.Storage.Streams;

namespace Windows.ApplicationModel.Core
{
    // Only here for the server's using.
    public static class CoreApplication
    {
    }
}

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Networking
{
    public enum HostNameType
    {
        DomainName,
        Ipv4,
        Ipv6
    }

    public sealed class HostName
    {
        public HostName(string hostName)
        {
            IPAddress address;
            DisplayName = hostName;
            if (IPAddress.TryParse(hostName, out address))
            {
                Type = address.AddressFamily == AddressFamily.InterNetwork ? HostNameType.Ipv4 : HostNameType.Ipv6;
            }
        }

        public string DisplayName { get; }
        public HostNameType Type { get; }
        public IPInformation IPInformation { get; internal set; }
    }
}

namespace Windows.Networking.Connectivity
{
    public sealed class NetworkAdapter
    {
        public uint IanaInterfaceType { get; internal set; }
    }

    public sealed class IPInformation
    {
        public NetworkAdapter NetworkAdapter { get; internal set; }
    }

    public static class NetworkInformation
    {
        // The machine's real addresses; .NET numbers interface types as IANA does (6 Ethernet, 71 Wi-Fi).
        public static IReadOnlyList<HostName> GetHostNames()
        {
            return NetworkInterface.GetAllNetworkInterfaces().SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses
                .Select(unicast => new HostName(unicast.Address.ToString())
                {
                    IPInformation = new IPInformation { NetworkAdapter = new NetworkAdapter { IanaInterfaceType = (uint)adapter.NetworkInterfaceType } }
                })).ToList();
        }
    }
}

namespace Windows.Networking.Sockets
{
    public enum SocketQualityOfService
    {
        Normal
    }

    public sealed class StreamSocketListenerControl
    {
        public SocketQualityOfService QualityOfService { get; set; }
    }

    public sealed class StreamSocketListenerConnectionReceivedEventArgs
    {
        public StreamSocket Socket { get; internal set; }
    }

    public sealed class StreamSocketListener : IDisposable
    {
        private TcpListener listener;

        public StreamSocketListenerControl Control { get; } = new StreamSocketListenerControl();

        public event TypedEventHandler<StreamSocketListener, StreamSocketListenerConnectionReceivedEventArgs> ConnectionReceived;

        // Listens on all IPv4 addresses.
        public async Task BindServiceNameAsync(string localServiceName)
        {
            // The service name must be a port number here, or int.Parse throws; Windows' own
            // listener also accepts a named service.
            listener = new TcpListener(IPAddress.Any, int.Parse(localServiceName));
            listener.Start();
            Accept();
        }

        // Hands each connection on off the accepting thread, so a slow handler does not hold up the next one.
        private async void Accept()
        {
            try
            {
                while (true)
                {
                    StreamSocketListenerConnectionReceivedEventArgs args = new StreamSocketListenerConnectionReceivedEventArgs();
                    args.Socket = new StreamSocket(await listener.AcceptSocketAsync());
                    _ = Task.Run(() => ConnectionReceived?.Invoke(this, args));
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
        }

        public void Dispose()
        {
            listener?.Stop();
        }
    }

    public sealed class StreamSocketInformation
    {
        public HostName LocalAddress { get; internal set; }
    }

    public sealed class StreamSocket : IDisposable
    {
        private Socket socket;

        public StreamSocket()
        {
        }

        internal StreamSocket(Socket connected)
        {
            Attach(connected);
        }

        public IInputStream InputStream { get; private set; }
        public IOutputStream OutputStream { get; private set; }
        public StreamSocketInformation Information { get; } = new StreamSocketInformation();

        public async Task ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            // This stub connects only over IPv4, unlike Windows' StreamSocket, which can also
            // reach IPv6 hosts. The service name must be a port number here.
            Socket connecting = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            await connecting.ConnectAsync(remoteHostName.DisplayName, int.Parse(remoteServiceName));
            Attach(connecting);
        }

        private void Attach(Socket connected)
        {
            socket = connected;
            FileRandomAccessStream stream = new FileRandomAccessStream(new NetworkStream(connected, true));
            InputStream = stream;
            OutputStream = stream;
            Information.LocalAddress = new HostName(((IPEndPoint)connected.LocalEndPoint).Address.ToString());
        }

        // Closes the connection, so the other side sees the end of the data.
        public void Dispose()
        {
            socket?.Dispose();
        }
    }
}
