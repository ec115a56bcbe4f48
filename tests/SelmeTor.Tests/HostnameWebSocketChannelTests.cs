using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SIPSorcery.SIP;
using Xunit;

namespace SelmeTor.Tests
{
    /// <summary>
    /// Kamailio serving SIP over WSS on loopback, with a self-signed certificate for "localhost"
    /// written where test.runsettings points SSL_CERT_FILE, so that ClientWebSocket trusts it.
    /// </summary>
    public sealed class KamailioServer : IDisposable
    {
        private const string TrustedCertificatePath = "/tmp/selmetor-tests-localhost.pem";
        private readonly string _directory = Directory.CreateTempSubdirectory("selmetor-kamailio-").FullName;
        private readonly Process _process;
        private readonly StringBuilder _log = new();

        public KamailioServer()
        {
            // Binding to port 0 makes the OS pick a free port; the listener is stopped so Kamailio
            // can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            // The validity starts five minutes back, so the certificate is already valid when the
            // server first uses it.
            using var signed = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
            var certificatePem = signed.ExportCertificatePem();
            File.WriteAllText(Path.Combine(_directory, "cert.pem"), certificatePem);
            File.WriteAllText(Path.Combine(_directory, "key.pem"), key.ExportPkcs8PrivateKeyPem());
            // Dispose deletes this copy, so only the current run's certificate stays trusted.
            File.WriteAllText(TrustedCertificatePath, certificatePem);

            // Kamailio finds tls.cfg, and tls.cfg the key and certificate, beside the config file.
            foreach (var name in new[] { "kamailio.cfg", "tls.cfg" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(_directory, name));

            _process = new Process
            {
                StartInfo = new ProcessStartInfo("kamailio",
                    $"-f {_directory}/kamailio.cfg -l tls:127.0.0.1:{Port} -DD -E -Y {_directory}") { RedirectStandardError = true }
            };
            // Output arrives on another thread while the constructor may read _log for its error
            // message, hence the lock.
            _process.ErrorDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
            _process.Start();
            _process.BeginErrorReadLine();

            // Ready once the TLS port accepts connections.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (true)
            {
                try
                {
                    using var probe = new TcpClient();
                    probe.Connect(IPAddress.Loopback, Port);
                    return;
                }
                catch (SocketException) when (DateTime.UtcNow < deadline && !_process.HasExited)
                {
                    Thread.Sleep(200);
                }
                catch (SocketException)
                {
                    // A constructor that throws leaves no fixture to dispose, so the process and
                    // files are cleaned up here before failing.
                    Dispose();
                    throw new InvalidOperationException($"Kamailio did not listen on {Port}:\n{_log}");
                }
            }
        }

        public int Port { get; }

        public void Dispose()
        {
            // Kill is skipped when the process has already exited.
            if (!_process.HasExited) _process.Kill(entireProcessTree: true);
            _process.WaitForExit();
            _process.Dispose();
            File.Delete(TrustedCertificatePath);
            Directory.Delete(_directory, recursive: true);
        }
    }

    /// <summary>
    /// IClassFixture shares one server across both tests and disposes it after the class finishes.
    /// </summary>
    public class HostnameWebSocketChannelTests : IClassFixture<KamailioServer>
    {
        private readonly KamailioServer _server;

        public HostnameWebSocketChannelTests(KamailioServer server) => _server = server;

        /// <summary>
        /// Builds a minimal SIP request with a fresh branch and From tag on each call. The caller
        /// passes the Call-ID so the reply can be matched to it. Each extra header must end in
        /// CRLF.
        /// </summary>
        private static byte[] Request(string method, string callId, string extraHeaders) => Encoding.UTF8.GetBytes(
            $"{method} sip:localhost SIP/2.0\r\n" +
            $"Via: SIP/2.0/WSS selmetor.invalid;rport;branch=z9hG4bK{Guid.NewGuid():N}\r\n" +
            "Max-Forwards: 70\r\n" +
            $"From: <sip:1001@localhost>;tag={Guid.NewGuid():N}\r\n" +
            "To: <sip:1001@localhost>\r\n" +
            $"Call-ID: {callId}\r\n" +
            $"CSeq: 1 {method}\r\n" +
            extraHeaders +
            "Content-Length: 0\r\n\r\n");

        [Fact]
        public async Task CarriesOptionsAndRegisterToTheServerAndBack()
        {
            using var channel = new HostnameWebSocketChannel(new Uri($"wss://localhost:{_server.Port}"));
            var received = new BlockingCollection<string>();
            // Replies go into a BlockingCollection so the test thread can wait for them with a
            // timeout.
            channel.SIPMessageReceived = (_, _, _, buffer) =>
            {
                received.Add(Encoding.UTF8.GetString(buffer));
                return Task.CompletedTask;
            };
            // The channel and connection IDs start empty; the asserts after the loop check that
            // sending filled them in.
            var destination = new SIPEndPoint(SIPProtocolsEnum.ws, new IPEndPoint(IPAddress.Loopback, _server.Port), "", "");

            foreach (var (method, headers) in new[]
            {
                ("OPTIONS", ""),
                ("REGISTER", "Contact: <sip:1001@selmetor.invalid;transport=ws>\r\nExpires: 60\r\n")
            })
            {
                var callId = Guid.NewGuid().ToString("N");
                Assert.Equal(SocketError.Success, await channel.SendAsync(destination, Request(method, callId, headers), canInitiateConnection: true));

                // TryTake waits up to ten seconds and fails the test with the method's name if no
                // reply arrives.
                Assert.True(received.TryTake(out var reply, TimeSpan.FromSeconds(10)), $"no reply to {method}");
                Assert.StartsWith("SIP/2.0 200 OK\r\n", reply);
                Assert.Contains($"Call-ID: {callId}\r\n", reply);
            }

            Assert.Equal(channel.ID, destination.ChannelID);
            Assert.True(channel.HasConnection(destination.ConnectionID));
            Assert.False(channel.HasConnection("another-connection"));
        }

        [Fact]
        public async Task RefusesWhatItCannotCarry()
        {
            // Only the secure wss scheme is accepted, and the check happens in the constructor.
            Assert.Throws<ArgumentException>(() => new HostnameWebSocketChannel(new Uri($"ws://localhost:{_server.Port}")));

            using var channel = new HostnameWebSocketChannel(new Uri($"wss://localhost:{_server.Port}"));
            var destination = new SIPEndPoint(SIPProtocolsEnum.ws, new IPEndPoint(IPAddress.Loopback, _server.Port), "", "");
            var options = Request("OPTIONS", Guid.NewGuid().ToString("N"), "");
            // There is no open connection yet, and with canInitiateConnection false the channel
            // reports NotConnected instead of opening one.
            Assert.Equal(SocketError.NotConnected, await channel.SendAsync(destination, options, canInitiateConnection: false));

            channel.Close();
            // After Close, sending fails with OperationAborted even though a new connection is
            // allowed.
            Assert.Equal(SocketError.OperationAborted, await channel.SendAsync(destination, options, canInitiateConnection: true));
        }
    }
}
