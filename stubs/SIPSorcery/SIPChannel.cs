// Stands in for the SIPSorcery package's types, which no registry here serves: only the members
// that HostnameWebSocketChannel uses.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SIPSorcery.SIP
{
    public enum SIPProtocolsEnum
    {
        ws
    }

    /// <summary>
    /// The far or near end of a SIP transport, with the channel and connection that carry it.
    /// </summary>
    public class SIPEndPoint
    {
        private readonly IPEndPoint _endPoint;

        // The protocol is taken for the caller's sake; no caller reads it back, so it is not kept.
        public SIPEndPoint(SIPProtocolsEnum protocol, IPEndPoint endPoint, string channelID, string connectionID)
        {
            _endPoint = endPoint;
            ChannelID = channelID;
            ConnectionID = connectionID;
        }

        public string ChannelID { get; set; }
        public string ConnectionID { get; set; }

        public IPEndPoint GetIPEndPoint() => _endPoint;
    }

    /// <summary>
    /// Hands a received message, as raw bytes, to whoever consumes the channel.
    /// </summary>
    public delegate Task SIPMessageReceivedDelegate(SIPChannel channel, SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, byte[] buffer);

    /// <summary>
    /// A transport that sends and receives SIP messages; derived classes set its description.
    /// </summary>
    public abstract class SIPChannel : IDisposable
    {
        /// <summary>
        /// Unique per channel, so endpoints stamped with it route back to this channel.
        /// </summary>
        public string ID { get; } = Guid.NewGuid().ToString("N");
        public bool IsReliable { get; protected set; }
        public bool IsSecure { get; protected set; }
        public SIPProtocolsEnum SIPProtocol { get; protected set; }
        public IPAddress ListeningIPAddress { get; protected set; } = IPAddress.Any;
        public int Port { get; protected set; }
        public bool Closed { get; protected set; }

        public SIPMessageReceivedDelegate? SIPMessageReceived;

        public abstract Task<SocketError> SendAsync(SIPEndPoint destination, byte[] buffer, bool canInitiateConnection, string? connectionIDHint = null);
        public abstract Task<SocketError> SendSecureAsync(SIPEndPoint destination, byte[] buffer, string? serverCertificateName, bool canInitiateConnection, string? connectionIDHint = null);
        public abstract bool HasConnection(string connectionID);
        public abstract bool HasConnection(SIPEndPoint remoteEndPoint);
        public abstract bool HasConnection(Uri serverUri);
        public abstract bool IsAddressFamilySupported(AddressFamily addresFamily);
        public abstract bool IsProtocolSupported(SIPProtocolsEnum protocol);
        public abstract void Close();
        public abstract void Dispose();
    }
}
