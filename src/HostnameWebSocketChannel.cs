using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.SIP;

namespace SelmeTor
{
    /// <summary>
    /// SIP channel that passes the validated wss:// URI directly to ClientWebSocket.
    /// </summary>
    public sealed class HostnameWebSocketChannel : SIPChannel
    {
        /// <summary>
        /// Upper bound on one reassembled incoming message, 2,097,152 bytes.
        /// </summary>
        private const int MaximumSipMessageBytes = 2 * 1024 * 1024;

        private readonly Uri _serverUri;
        /// <summary>
        /// Every connect, send wait and receive takes this token, so Close ends them with
        /// OperationCanceledException.
        /// </summary>
        private readonly CancellationTokenSource _shutdown = new();
        private readonly SemaphoreSlim _connectGate = new(1, 1);
        private readonly SemaphoreSlim _sendGate = new(1, 1);
        private ClientWebSocket? _client;
        private SIPEndPoint? _remoteEndPoint;
        private string _connectionId = string.Empty;

        public HostnameWebSocketChannel(Uri serverUri)
        {
            if (!serverUri.IsAbsoluteUri || serverUri.Scheme != Uri.UriSchemeWss || string.IsNullOrWhiteSpace(serverUri.Host))
                throw new ArgumentException("A public absolute wss:// URI is required.", nameof(serverUri));

            _serverUri = serverUri;
            IsReliable = true;
            IsSecure = true;
            SIPProtocol = SIPProtocolsEnum.ws;
            ListeningIPAddress = IPAddress.Any;
            Port = serverUri.Port > 0 ? serverUri.Port : 443;
        }

        public Uri ServerUri => _serverUri;

        /// <summary>
        /// Both send overrides ignore the certificate name and connection hint; the socket always
        /// goes to the constructor's URI, whatever the destination.
        /// </summary>
        public override Task<SocketError> SendAsync(SIPEndPoint destination, byte[] buffer, bool canInitiateConnection, string? connectionIDHint = null)
            => SendCoreAsync(destination, buffer, canInitiateConnection);

        public override Task<SocketError> SendSecureAsync(SIPEndPoint destination, byte[] buffer, string? serverCertificateName, bool canInitiateConnection, string? connectionIDHint = null)
            => SendCoreAsync(destination, buffer, canInitiateConnection);

        private async Task<SocketError> SendCoreAsync(SIPEndPoint destination, byte[] buffer, bool canInitiateConnection)
        {
            ArgumentNullException.ThrowIfNull(destination);
            ArgumentNullException.ThrowIfNull(buffer);
            if (buffer.Length == 0) throw new ArgumentException("The SIP message is empty.", nameof(buffer));
            if (Closed) return SocketError.OperationAborted;

            try
            {
                var client = await EnsureConnectedAsync(destination, canInitiateConnection).ConfigureAwait(false);
                if (client is null) return SocketError.NotConnected;

                // Stamps the destination with this channel and the current connection ID, which
                // HasConnection(string) then recognizes.
                destination.ChannelID = ID;
                destination.ConnectionID = _connectionId;
                // ClientWebSocket allows only one outstanding send, so sends are serialized.
                await _sendGate.WaitAsync(_shutdown.Token).ConfigureAwait(false);
                try
                {
                    await client.SendAsync(buffer, WebSocketMessageType.Text, endOfMessage: true, _shutdown.Token).ConfigureAwait(false);
                }
                finally
                {
                    _sendGate.Release();
                }

                return SocketError.Success;
            }
            catch (OperationCanceledException)
            {
                // Any cancellation reports OperationAborted; socket and HTTP failures are logged
                // and reported as NotConnected, and other exceptions reach the caller.
                return SocketError.OperationAborted;
            }
            catch (Exception ex) when (ex is WebSocketException or HttpRequestException)
            {
                AppLog.Error("Native WSS send failed", ex);
                return SocketError.NotConnected;
            }
        }

        private async Task<ClientWebSocket?> EnsureConnectedAsync(SIPEndPoint destination, bool canInitiateConnection)
        {
            // Fast path without the gate; if no socket is open and the caller may not connect,
            // null makes the send report NotConnected.
            if (_client?.State == WebSocketState.Open) return _client;
            if (!canInitiateConnection) return null;

            await _connectGate.WaitAsync(_shutdown.Token).ConfigureAwait(false);
            try
            {
                // Checked again because another sender may have connected while this one waited.
                if (_client?.State == WebSocketState.Open) return _client;

                _client?.Abort();
                _client?.Dispose();
                var client = new ClientWebSocket();
                client.Options.AddSubProtocol("sip");
                client.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                try
                {
                    await client.ConnectAsync(_serverUri, _shutdown.Token).ConfigureAwait(false);
                }
                catch
                {
                    // A socket that failed to connect is never stored, so it is released here.
                    client.Dispose();
                    throw;
                }

                _client = client;
                _connectionId = $"landaro-wss-{ID}-{Guid.NewGuid():N}";
                _remoteEndPoint = new SIPEndPoint(SIPProtocolsEnum.ws, destination.GetIPEndPoint(), ID, _connectionId);
                // The loop gets the local socket, so it only ever disposes that one, even after a
                // reconnect replaces _client.
                _ = Task.Run(() => ReceiveLoopAsync(client, _remoteEndPoint));
                return client;
            }
            finally
            {
                _connectGate.Release();
            }
        }

        private async Task ReceiveLoopAsync(ClientWebSocket client, SIPEndPoint remoteEndPoint)
        {
            var receiveBuffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            try
            {
                while (!Closed && client.State == WebSocketState.Open)
                {
                    var result = await client.ReceiveAsync(receiveBuffer, _shutdown.Token).ConfigureAwait(false);
                    // A close frame ends the loop; binary frames are skipped without being
                    // buffered.
                    if (result.MessageType == WebSocketMessageType.Close) break;

                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // Checked before writing: with 2,097,000 bytes buffered, a 1,000-byte read
                        // gives 2,098,000 > 2,097,152, so the loop ends through the general catch.
                        if (message.Length + result.Count > MaximumSipMessageBytes)
                            throw new InvalidDataException("The received SIP WebSocket message is too large.");

                        message.Write(receiveBuffer, 0, result.Count);
                        if (result.EndOfMessage)
                        {
                            var handler = SIPMessageReceived;
                            if (handler is not null)
                            {
                                var localEndPoint = new SIPEndPoint(SIPProtocolsEnum.ws, new IPEndPoint(IPAddress.Any, 0), ID, _connectionId);
                                // Awaited before the next read, so messages are delivered one at a
                                // time in arrival order.
                                await handler(this, localEndPoint, remoteEndPoint, message.ToArray()).ConfigureAwait(false);
                            }
                            message.SetLength(0);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Any other failure, such as a cancellation not caused by Close, an oversize
                // message or a handler exception, is logged and ends the loop.
                AppLog.Error("Native WSS receive loop stopped", ex);
            }
            finally
            {
                // Cleared only if no reconnect installed a newer socket, so an old loop ending
                // cannot drop the current connection.
                if (ReferenceEquals(_client, client)) _client = null;
                client.Abort();
                client.Dispose();
            }
        }

        /// <summary>
        /// Each overload needs an open socket; this one matches the current connection ID, the next
        /// the IP endpoint recorded at connect, the last the constructor's URI.
        /// </summary>
        public override bool HasConnection(string connectionID)
            => _client?.State == WebSocketState.Open && connectionID == _connectionId;

        public override bool HasConnection(SIPEndPoint remoteEndPoint)
            => _client?.State == WebSocketState.Open && _remoteEndPoint?.GetIPEndPoint().Equals(remoteEndPoint.GetIPEndPoint()) == true;

        public override bool HasConnection(Uri serverUri)
            => _client?.State == WebSocketState.Open && _serverUri == serverUri;

        public override bool IsAddressFamilySupported(AddressFamily addresFamily)
            => addresFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6;

        public override bool IsProtocolSupported(SIPProtocolsEnum protocol)
            => protocol == SIPProtocolsEnum.ws;

        /// <summary>
        /// Repeated calls return at once; cancelling stops pending connects, send waits and
        /// receives, and Abort drops the socket immediately.
        /// </summary>
        public override void Close()
        {
            if (Closed) return;
            Closed = true;
            _shutdown.Cancel();
            _client?.Abort();
        }

        public override void Dispose()
        {
            Close();
            _client?.Dispose();
            _shutdown.Dispose();
            _connectGate.Dispose();
            _sendGate.Dispose();
        }
    }
}
