/*
 * Runs a loopback-only TCP server that handles just enough HTTP and WebSocket for local pages to
 * obtain a user id and receive fingerprint images pushed as JSON text frames. A background
 * listener thread polls for connections and starts one thread per connection. That thread reads a
 * single request and answers a CORS preflight, a POST /connect, or a WebSocket upgrade. For an
 * upgrade, it registers the client under its userId and stays in a ping loop until the socket
 * drops. BroadcastFingerprint walks the registry under _clientsLock, and locking each client
 * object keeps its frames and pings apart. Stop closes every client first and then the listener.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace MonitorApp
{
    public class WebSocketService : IDisposable
    {
        private TcpListener _listener;
        /// <summary>
        /// Keyed by userId. A new upgrade with an existing id replaces that entry, and HandleClient
        /// removes an entry only while it still holds that handler's own TcpClient.
        /// </summary>
        private readonly Dictionary<string, WebSocketClient> _clients = new Dictionary<string, WebSocketClient>();
        private readonly object _clientsLock = new object();
        /// <summary>
        /// Set by Start and cleared by Stop. The listener loop and each keep-alive loop end at
        /// their next check after it turns false.
        /// </summary>
        private bool _isRunning;
        private Thread _listenerThread;
        private int _port;

        public event EventHandler<WebSocketClientEventArgs> OnClientConnected;
        public event EventHandler<WebSocketClientEventArgs> OnClientDisconnected;

        public bool IsRunning => _isRunning;
        public int Port => _port;

        public int ClientCount
        {
            get
            {
                lock (_clientsLock)
                {
                    return _clients.Count;
                }
            }
        }

        /// <summary>
        /// Returns a copy, so callers can iterate over it while connections come and go.
        /// </summary>
        public List<string> GetConnectedClients()
        {
            lock (_clientsLock)
            {
                return new List<string>(_clients.Keys);
            }
        }

        public WebSocketService(int port = 8082)
        {
            _port = port;
        }

        public bool Start()
        {
            try
            {
                // Binding to loopback accepts connections only from the same machine. A port that
                // is already in use makes Start throw inside the try and return false.
                _listener = new TcpListener(IPAddress.Loopback, _port);
                _listener.Start();
                _isRunning = true;

                _listenerThread = new Thread(ListenForClients)
                {
                    IsBackground = true,
                    Name = "WebSocketListener"
                };
                _listenerThread.Start();

                Logger.Info($"WebSocket Service started on port {_port}");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to start WebSocket service: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Clients are closed first, so their pending writes fail and their threads unwind through
        /// HandleClient's finally. The listener is stopped afterwards, and its thread gets up to
        /// one second to finish.
        /// </summary>
        public void Stop()
        {
            _isRunning = false;

            lock (_clientsLock)
            {
                foreach (var client in _clients.Values)
                {
                    client.Disconnect();
                }
                _clients.Clear();
            }

            _listener?.Stop();
            _listenerThread?.Join(1000);

            Logger.Info("WebSocket Service stopped");
        }

        /// <summary>
        /// Polling Pending with a 10 ms sleep means the loop never blocks inside AcceptTcpClient,
        /// so it notices when _isRunning turns false. Errors are logged and retried after a second
        /// only while the service runs. Once Stop has cleared the flag, the while condition ends
        /// the loop.
        /// </summary>
        private void ListenForClients()
        {
            while (_isRunning)
            {
                try
                {
                    if (_listener.Pending())
                    {
                        // Each pass declares a new tcpClient, so each lambda captures its own
                        // connection.
                        TcpClient tcpClient = _listener.AcceptTcpClient();
                        Thread clientThread = new Thread(() => HandleClient(tcpClient))
                        {
                            IsBackground = true,
                            Name = "WebSocketClient"
                        };
                        clientThread.Start();
                    }

                    Thread.Sleep(10);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    if (_isRunning)
                    {
                        Logger.Error($"WebSocket listener error: {ex.Message}");
                        Thread.Sleep(1000); // Wait before retry
                    }
                }
            }
        }

        /// <summary>
        /// Owns the connection for its whole life: every path ends in the finally block, which
        /// closes the stream and the socket.
        /// </summary>
        private void HandleClient(TcpClient tcpClient)
        {
            NetworkStream stream = null;
            string userId = null;

            try
            {
                stream = tcpClient.GetStream();
                byte[] buffer = new byte[4096];
                // Only one Read is made, so routing depends on what arrived in the first 4096
                // bytes. Zero bytes gives an empty string, which falls through to the 404 branch.
                int bytesRead = stream.Read(buffer, 0, buffer.Length);
                string request = Encoding.UTF8.GetString(buffer, 0, bytesRead);

                // Check if this is an OPTIONS request (CORS preflight)
                if (request.StartsWith("OPTIONS"))
                {
                    // Allows any origin, and lets browsers cache the preflight for 86400 seconds,
                    // one day.
                    string corsResponse = "HTTP/1.1 200 OK\r\n" +
                                         "Access-Control-Allow-Origin: *\r\n" +
                                         "Access-Control-Allow-Methods: POST, GET, OPTIONS\r\n" +
                                         "Access-Control-Allow-Headers: Content-Type\r\n" +
                                         "Access-Control-Max-Age: 86400\r\n" +
                                         "Content-Length: 0\r\n\r\n";
                    byte[] corsBytes = Encoding.UTF8.GetBytes(corsResponse);
                    stream.Write(corsBytes, 0, corsBytes.Length);
                }
                // Check if this is an HTTP POST to /connect
                else if (request.StartsWith("POST /connect"))
                {
                    // Generate userId and send back (no WebSocket upgrade needed)
                    userId = GenerateUserId();

                    // The body is ASCII, so body.Length in characters equals the UTF-8 byte count
                    // that Content-Length needs. This userId is never registered, so the finally
                    // block finds no entry of its own to remove.
                    string body = $"{{\"userId\":\"{userId}\"}}";
                    string httpResponse = "HTTP/1.1 200 OK\r\n" +
                                         "Content-Type: application/json\r\n" +
                                         "Access-Control-Allow-Origin: *\r\n" +
                                         $"Content-Length: {body.Length}\r\n" +
                                         "\r\n" +
                                         body;
                    
                    byte[] responseBytes = Encoding.UTF8.GetBytes(httpResponse);
                    stream.Write(responseBytes, 0, responseBytes.Length);
                    Logger.Info($"Generated userId: {userId}");
                }
                // Check if this is a WebSocket upgrade on root path
                else if (request.Contains("Upgrade: websocket"))
                {
                    // Perform WebSocket handshake
                    string webSocketKey = ExtractWebSocketKey(request);
                    // A missing Sec-WebSocket-Key sends no response, and the finally block simply
                    // closes the connection.
                    if (webSocketKey != null)
                    {
                        PerformWebSocketHandshake(stream, webSocketKey);
                        
                        // Extract userId from query string if present
                        userId = ExtractUserIdFromRequest(request);
                        // An id found in the request is used as given, so a page can reuse the id
                        // it got from POST /connect. Otherwise a new id is generated.
                        if (userId == null)
                        {
                            userId = GenerateUserId();
                        }

                        // Create and register client
                        var client = new WebSocketClient(userId, tcpClient, stream);
                        lock (_clientsLock)
                        {
                            // Indexer assignment overwrites an existing entry with the same id
                            // instead of throwing.
                            _clients[userId] = client;
                        }

                        Logger.Info($"WebSocket client connected: {userId} (Total: {_clients.Count})");
                        OnClientConnected?.Invoke(this, new WebSocketClientEventArgs { UserId = userId });

                        // Keep connection alive
                        HandleWebSocketClient(client);
                    }
                }
                else
                {
                    // Not a valid request
                    string notFoundResponse = "HTTP/1.1 404 Not Found\r\nContent-Length: 9\r\n\r\nNot Found";
                    byte[] notFoundBytes = Encoding.UTF8.GetBytes(notFoundResponse);
                    stream.Write(notFoundBytes, 0, notFoundBytes.Length);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error handling client: {ex.Message}");
            }
            finally
            {
                // Comparing TcpClient leaves in place any entry that now belongs to another
                // connection, including one that replaced this id.
                if (userId != null)
                {
                    lock (_clientsLock)
                    {
                        // A reconnect with the same userId already holds the entry: only our own is removed
                        if (_clients.TryGetValue(userId, out var registered) && registered.TcpClient == tcpClient)
                        {
                            _clients.Remove(userId);
                            Logger.Info($"Client disconnected: {userId} (Remaining: {_clients.Count})");
                            OnClientDisconnected?.Invoke(this, new WebSocketClientEventArgs { UserId = userId });
                        }
                    }
                }

                stream?.Close();
                tcpClient?.Close();
            }
        }

        /// <summary>
        /// Only writes pings and never reads. It ends when TcpClient.Connected reports false after
        /// a failed write, or when the service stops.
        /// </summary>
        private void HandleWebSocketClient(WebSocketClient client)
        {
            // Keep-alive loop
            try
            {
                while (client.IsConnected && _isRunning)
                {
                    Thread.Sleep(1000);
                    // Send ping to keep connection alive
                    SendPing(client);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"WebSocket client error: {ex.Message}");
            }
        }

        /// <summary>
        /// Holds _clientsLock while writing to every client, so one slow socket delays other
        /// broadcasts and the connect and disconnect bookkeeping. quality and templateData are
        /// inserted into the JSON without escaping, so they must not contain quotes or backslashes.
        /// </summary>
        public void BroadcastFingerprint(byte[] pngData, string quality, int width, int height, string templateData = null)
        {
            if (pngData == null || pngData.Length == 0)
            {
                return;
            }

            lock (_clientsLock)
            {
                if (_clients.Count == 0)
                {
                    return;
                }

                Logger.Info($"Broadcasting to {_clients.Count} client(s)");

                List<string> disconnectedClients = new List<string>();

                foreach (var client in _clients.Values)
                {
                    try
                    {
                        if (client.IsConnected)
                        {
                            string base64Image = Convert.ToBase64String(pngData);
                            string jsonMessage = $"{{\"type\":\"fingerprint\",\"quality\":\"{quality}\"," +
                                                $"\"width\":{width}," +
                                                $"\"height\":{height}," +
                                                $"\"image\":\"data:image/png;base64,{base64Image}\"";

                            // Include template if available
                            if (!string.IsNullOrEmpty(templateData))
                            {
                                jsonMessage += $",\"template\":\"{templateData}\"";
                            }

                            // The timestamp is local time in yyyy-MM-dd HH:mm:ss format. The
                            // doubled brace in the interpolated string emits the closing } of the
                            // object.
                            jsonMessage += $",\"timestamp\":\"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\"}}";

                            SendWebSocketMessage(client, jsonMessage);
                        }
                        else
                        {
                            disconnectedClients.Add(client.UserId);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error sending to client {client.UserId}: {ex.Message}");
                        disconnectedClients.Add(client.UserId);
                    }
                }

                // Remove disconnected clients
                foreach (var userId in disconnectedClients)
                {
                    // Removal waits until after the foreach, because changing a Dictionary while
                    // enumerating it throws. The owning HandleClient later finds no entry for this
                    // id, so the disconnect event is raised only here.
                    _clients[userId].Disconnect();
                    _clients.Remove(userId);
                    OnClientDisconnected?.Invoke(this, new WebSocketClientEventArgs { UserId = userId });
                }
            }
        }

        private void SendWebSocketMessage(WebSocketClient client, string message)
        {
            byte[] messageBytes = Encoding.UTF8.GetBytes(message);
            byte[] frame = CreateWebSocketFrame(messageBytes);
            // Locking on the client keeps a broadcast frame and a keep-alive ping from
            // interleaving their bytes on the same stream.
            lock (client)
                client.Stream.Write(frame, 0, frame.Length);
        }

        private void SendPing(WebSocketClient client)
        {
            try
            {
                // 0x89 is FIN plus the ping opcode, and 0x00 is an unmasked empty payload. Write
                // errors are swallowed and show up only as Connected turning false.
                byte[] pingFrame = new byte[] { 0x89, 0x00 }; // Ping frame
                lock (client)
                    client.Stream.Write(pingFrame, 0, pingFrame.Length);
            }
            catch { }
        }

        /// <summary>
        /// Server frames are unmasked, so the header is 2, 4 or 10 bytes; for example, a 300-byte
        /// payload gets 0x81, 126, 0x01, 0x2C and then the payload. In the 8-byte length form, only
        /// the low four bytes are filled, because an array length fits in an int. Bytes 2 to 5 stay
        /// zero.
        /// </summary>
        private byte[] CreateWebSocketFrame(byte[] payload)
        {
            byte[] frame;

            if (payload.Length < 126)
            {
                frame = new byte[2 + payload.Length];
                frame[0] = 0x81; // FIN + opcode (text frame)
                frame[1] = (byte)payload.Length;
                Array.Copy(payload, 0, frame, 2, payload.Length);
            }
            else if (payload.Length < 65536)
            {
                frame = new byte[4 + payload.Length];
                frame[0] = 0x81;
                frame[1] = 126;
                frame[2] = (byte)(payload.Length >> 8);
                frame[3] = (byte)(payload.Length & 0xFF);
                Array.Copy(payload, 0, frame, 4, payload.Length);
            }
            else
            {
                frame = new byte[10 + payload.Length];
                frame[0] = 0x81;
                frame[1] = 127;
                frame[6] = (byte)(payload.Length >> 24);
                frame[7] = (byte)(payload.Length >> 16);
                frame[8] = (byte)(payload.Length >> 8);
                frame[9] = (byte)(payload.Length & 0xFF);
                Array.Copy(payload, 0, frame, 10, payload.Length);
            }

            return frame;
        }

        /// <summary>
        /// Takes the first 8 hex digits of a new GUID. That is only 32 bits, so ids are not
        /// guaranteed to be unique.
        /// </summary>
        private string GenerateUserId()
        {
            return "user_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private string ExtractWebSocketKey(string request)
        {
            // The dot does not match \n but does match \r, so the capture keeps a trailing \r, and
            // Trim removes it.
            var match = System.Text.RegularExpressions.Regex.Match(request, @"Sec-WebSocket-Key:\s*(.+)");
            if (!match.Success) return null;
            return match.Groups[1].Value.Trim();
        }

        /// <summary>
        /// Matches userId= anywhere in the request, not only on the request line. The value runs up
        /// to the next &amp;, whitespace or line break, and it is not URL-decoded.
        /// </summary>
        private string ExtractUserIdFromRequest(string request)
        {
            // Try to extract userId from query string: GET /?userId=user_12345
            var match = System.Text.RegularExpressions.Regex.Match(request, @"userId=([^&\s]+)");
            if (!match.Success) return null;
            return match.Groups[1].Value;
        }

        private void PerformWebSocketHandshake(NetworkStream stream, string webSocketKey)
        {
            // WebSocket protocol GUID
            const string WS_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

            // Calculate accept key
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            {
                // The accept key is the Base64 of the SHA-1 of the client key joined with the
                // protocol GUID. The browser rejects the upgrade if the key does not match.
                string acceptKey = Convert.ToBase64String(
                    sha1.ComputeHash(Encoding.UTF8.GetBytes(webSocketKey + WS_GUID))
                );

                string responseData =
                    "HTTP/1.1 101 Switching Protocols\r\n" +
                    "Upgrade: websocket\r\n" +
                    "Connection: Upgrade\r\n" +
                    $"Sec-WebSocket-Accept: {acceptKey}\r\n" +
                    "\r\n";

                byte[] responseBytes = Encoding.UTF8.GetBytes(responseData);
                stream.Write(responseBytes, 0, responseBytes.Length);
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }

    /// <summary>
    /// Represents a connected WebSocket client
    /// </summary>
    public class WebSocketClient
    {
        public string UserId { get; }
        public TcpClient TcpClient { get; }
        public NetworkStream Stream { get; }
        /// <summary>
        /// Connected reflects the last socket operation, not the live link, so a dropped peer is
        /// noticed only after a write fails.
        /// </summary>
        public bool IsConnected => TcpClient?.Connected ?? false;

        public WebSocketClient(string userId, TcpClient tcpClient, NetworkStream stream)
        {
            UserId = userId;
            TcpClient = tcpClient;
            Stream = stream;
        }

        /// <summary>
        /// Exceptions from closing are logged rather than thrown, so Stop and the broadcast cleanup
        /// go on to the remaining clients.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                Stream?.Close();
                TcpClient?.Close();
            }
            catch (Exception ex)
            {
                Logger.Error($"Error disconnecting client {UserId}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Event arguments for WebSocket client connection events
    /// </summary>
    public class WebSocketClientEventArgs : EventArgs
    {
        public string UserId { get; set; }
    }
}
