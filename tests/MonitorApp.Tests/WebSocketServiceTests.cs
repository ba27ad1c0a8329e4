/*
 * Tests for the WebSocket relay, each against a fresh service on a free local port. They cover the
 * upgrade handshake and the client list shown in the settings dialog. They check that a reconnect
 * with the same userId is not undone when the old connection closes, and that a broadcast
 * fingerprint arrives as a JSON text frame. They also check the plain HTTP connect, preflight and
 * 404 answers, that the listener refuses non-loopback IPv4 addresses, and how the frame header
 * grows with payload size.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MonitorApp.Tests
{
    public class WebSocketServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own service and port.
        /// </summary>
        private readonly WebSocketService _service = new WebSocketService(TestEnvironment.FreePort());

        public WebSocketServiceTests() => Assert.True(_service.Start());

        public void Dispose() => _service.Dispose();

        private NetworkStream Send(string request)
        {
            var client = new TcpClient("127.0.0.1", _service.Port);
            var stream = client.GetStream();
            stream.ReadTimeout = 5000;
            byte[] bytes = Encoding.ASCII.GetBytes(request);
            stream.Write(bytes, 0, bytes.Length);
            return stream;
        }

        private static string ReadAll(NetworkStream stream)
        {
            // ReadToEnd returns only once the server closes the connection.
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            var bytes = new byte[count];
            // Read may return fewer bytes than asked for, so the loop repeats until count bytes
            // have arrived.
            for (int read = 0; read < count;) read += stream.Read(bytes, read, count - read);
            return bytes;
        }

        [Fact]
        public void ClientConnectsAndEveryCaptureArrivesAsATextFrame()
        {
            const string key = "dGhlIHNhbXBsZSBub25jZQ==";
            const string upgrade = "GET /?userId=web42 HTTP/1.1\r\nHost: x\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + key + "\r\n\r\n";
            var stream = Send(upgrade);
            var handshake = new StringBuilder();
            while (!handshake.ToString().EndsWith("\r\n\r\n")) handshake.Append((char)stream.ReadByte());
            Assert.StartsWith("HTTP/1.1 101", handshake.ToString());
            // The expected accept value is the one the WebSocket handshake derives from this key.
            Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", handshake.ToString());
            Assert.True(TestReader.WaitUntil(() => _service.ClientCount == 1));

            using (var dialog = new SettingsDialog("T", "http://x", null, _service, null))
            {
                // The userId from the query string must show up among the dialog's listed clients.
                Assert.Contains("web42", TestEnvironment.Field<ListBox>(dialog, "_wsClientsListBox").Items.Cast<object>().Select(i => i.ToString()));
            }

            // The page reconnects with the same userId: the old connection ending keeps the new one.
            var old = stream;
            stream = Send(upgrade);
            // Skips the second handshake response, assuming it has the same length as the first.
            ReadExactly(stream, handshake.Length);
            old.Close();
            // Closing the old stream must not bring the count to zero within 4 seconds.
            Assert.False(TestReader.WaitUntil(() => _service.ClientCount == 0, 4000));

            _service.BroadcastFingerprint(new byte[] { 1, 2, 3 }, "88", 40, 30, "VEVNUA==");
            string message = null;
            while (message == null)
            {
                byte[] head = ReadExactly(stream, 2);
                // Masks off the mask bit. A value of 126 means the real length follows in two
                // big-endian bytes.
                int length = head[1] & 0x7F;
                if (length == 126) { var ext = ReadExactly(stream, 2); length = ext[0] << 8 | ext[1]; }
                byte[] payload = ReadExactly(stream, length);
                // 0x81 is a final text frame, and 0x89 a final ping, which is skipped.
                if (head[0] == 0x81) message = Encoding.UTF8.GetString(payload);
                else Assert.Equal(0x89, head[0]); // pings keep the connection alive
            }
            // The bytes 1, 2, 3 appear base64-encoded as "AQID" inside a PNG data URL.
            Assert.StartsWith("{\"type\":\"fingerprint\",\"quality\":\"88\",\"width\":40,\"height\":30," +
                              "\"image\":\"data:image/png;base64,AQID\",\"template\":\"VEVNUA==\",\"timestamp\":\"", message);
        }

        [Fact]
        public void ConnectPreflightAndUnknownRequests()
        {
            string connect = ReadAll(Send("POST /connect HTTP/1.1\r\nHost: x\r\nContent-Length: 0\r\n\r\n"));
            Assert.StartsWith("HTTP/1.1 200 OK", connect);
            // The connect reply ends with a JSON body holding "user_" and 8 hex digits.
            Assert.Matches("\\{\"userId\":\"user_[0-9a-f]{8}\"\\}$", connect);

            string preflight = ReadAll(Send("OPTIONS /connect HTTP/1.1\r\nHost: x\r\n\r\n"));
            Assert.StartsWith("HTTP/1.1 200 OK", preflight);
            Assert.Contains("Access-Control-Allow-Origin: *", preflight);
            Assert.Contains("Access-Control-Allow-Methods: POST, GET, OPTIONS", preflight);

            Assert.StartsWith("HTTP/1.1 404 Not Found", ReadAll(Send("GET /other HTTP/1.1\r\nHost: x\r\n\r\n")));

            // Other hosts of the network don't reach the relay.
            foreach (var address in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                         .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a)))
                Assert.Throws<SocketException>(() => new TcpClient().Connect(address, _service.Port));
        }

        [Theory]
        [InlineData(125, 2)]
        [InlineData(126, 4)]
        [InlineData(65535, 4)]
        [InlineData(65536, 10)]
        public void FrameHeaderLengthFollowsThePayloadSize(int size, int header)
        {
            // Uses a zero-filled payload of the given size.
            var frame = (byte[])TestEnvironment.Call(_service, "CreateWebSocketFrame", new byte[size]);

            Assert.Equal(header + size, frame.Length);
            Assert.Equal(0x81, frame[0]);
            // With a 2-byte header the length is the second byte itself (no mask bit). Otherwise
            // it is read big-endian from the 2 or 8 extended bytes, e.g. 65536 uses marker 127
            // plus 8 bytes, giving a header of 10.
            long length = header == 2 ? frame[1] : 0;
            for (int i = 2; i < header; i++) length = length << 8 | frame[i];
            Assert.Equal(size, length);
        }
    }
}
