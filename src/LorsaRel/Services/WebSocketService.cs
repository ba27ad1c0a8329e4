/*
 * Runs a loopback-only server on one TCP port. It answers a few plain HTTP requests, upgrades
 * other connections to WebSocket, and pushes fingerprint images to every connected WebSocket
 * client. Start opens the listener and a background thread that polls for connections, and each
 * accepted socket gets its own thread in HandleClient. HandleClient reads one request, then either
 * answers it over HTTP and closes, or performs the handshake and stays in a read-and-ping loop.
 * Live WebSocket clients sit in a dictionary keyed by userId and guarded by _clientsLock, which
 * BroadcastFingerprint walks to send frames and drop dead entries. A separate flag is raised by
 * heartbeats and cleared by a one-shot 2-second timer, and it tells callers whether the web client
 * is registering fingerprints.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Timers;
using System.Text;
using System.Threading;
using System.Security.Cryptography;

namespace LorsaRel.Services
{
    /// <summary>
    /// Servicio WebSocket para transmes fingerprints
    /// v1.6.0: soporta múltiples clientes simultáneamente
    /// </summary>
    public class WebSocketService : IDisposable
    {
        /// <summary>
        /// Created in Start and bound to IPAddress.Loopback, so only processes on the same machine
        /// can connect.
        /// </summary>
        private TcpListener? _listener;
        /// <summary>
        /// Stop condition for the listener loop and for every client loop; Stop clears it to end
        /// them.
        /// </summary>
        private bool _isRunning;
        private Thread? _listenerThread;
        private int _port;
        /// <summary>
        /// Volatile because it is written under _registeringLock but read without a lock through
        /// IsRegisteringFingerprints.
        /// </summary>
        private volatile bool _isRegisteringFingerprints;
        /// <summary>
        /// One-shot timer that clears the registering flag; each heartbeat replaces it with a new
        /// one.
        /// </summary>
        private System.Timers.Timer? _registeringTimer;

        // v1.6.0: Múltiples clientes
        private readonly Dictionary<string, WebSocketClient> _clients = new();
        /// <summary>
        /// Guards _clients; BroadcastFingerprint holds it for the whole send, so registration and
        /// removal wait for broadcasts to finish.
        /// </summary>
        private readonly object _clientsLock = new object();
        /// <summary>
        /// Guards _registeringTimer and the flag changes, including inside the timer's Elapsed
        /// callback.
        /// </summary>
        private readonly object _registeringLock = new object();

        /// <summary>
        /// Raised on the connection's own thread after the client is registered, outside
        /// _clientsLock.
        /// </summary>
        public event EventHandler<WebSocketClientEventArgs>? OnClientConnected;
        /// <summary>
        /// Raised while _clientsLock is held, from HandleClient's finally or from
        /// BroadcastFingerprint's cleanup, so handlers run under that lock.
        /// </summary>
        public event EventHandler<WebSocketClientEventArgs>? OnClientDisconnected;

        public bool IsRunning => _isRunning;
        public int Port => _port;
        public bool IsRegisteringFingerprints => _isRegisteringFingerprints;

        /// <summary>Número de clientes conectados</summary>
        public int ClientCount
        {
            get { lock (_clientsLock) return _clients.Count; }
        }

        /// <summary>Obtiene lista de UserIds conectados</summary>
        public List<string> GetConnectedClients()
        {
            // Returns a copy so the caller can enumerate it while clients connect and disconnect.
            lock (_clientsLock)
                return new List<string>(_clients.Keys);
        }

        /// <summary>
        /// Nothing is opened here; the port is only bound in Start.
        /// </summary>
        public WebSocketService(int port = 8082)
        {
            _port = port;
        }

        /// <summary>
        /// Inicia el servidor WebSocket
        /// </summary>
        public bool Start()
        {
            try
            {
                _listener = new TcpListener(IPAddress.Loopback, _port);
                _listener.Start();
                // Set before the thread starts so ListenForClients does not exit on its first
                // check.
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
                // Any failure, such as the port already being in use, is logged and reported as
                // false instead of thrown.
                Logger.Error("Failed to start WebSocket service: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Detiene el servidor WebSocket
        /// </summary>
        public void Stop()
        {
            // Cleared first so the listener loop and client loops stop at their next check.
            _isRunning = false;

            // Desconecta todos los clientes
            lock (_clientsLock)
            {
                // The dictionary is cleared here, so when each client thread reaches its finally
                // it finds no entry and raises no OnClientDisconnected; Stop raises none itself.
                foreach (var client in _clients.Values)
                    client.Disconnect();
                _clients.Clear();
            }

            // Once the listener is stopped, any exception the loop hits is swallowed without
            // logging, because _isRunning is already false, and the loop ends.
            _listener?.Stop();
            // Waits at most one second; the thread is a background thread and does not keep the
            // process alive.
            _listenerThread?.Join(1000);
            Logger.Info("WebSocket Service stopped");
        }

        /// <summary>
        /// Escucha conexiones entrantes de clientes
        /// </summary>
        private void ListenForClients()
        {
            // Polls Pending every 10 ms instead of blocking in AcceptTcpClient, so clearing
            // _isRunning ends the loop within one sleep.
            while (_isRunning)
            {
                try
                {
                    if (_listener != null && _listener.Pending())
                    {
                        var tcpClient = _listener.AcceptTcpClient();
                        // One thread per connection; that thread owns tcpClient and closes it in
                        // HandleClient's finally.
                        var clientThread = new Thread(() => HandleClient(tcpClient))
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
                    // Errors after Stop are expected and not logged; while running, a one-second
                    // pause keeps a repeating error from spinning the loop.
                    if (_isRunning)
                    {
                        Logger.Error("WebSocket listener error: " + ex.Message);
                        Thread.Sleep(1000);
                    }
                }
            }
        }

        /// <summary>
        /// Procesa una conexión de cliente (HTTP o WebSocket)
        /// </summary>
        private void HandleClient(TcpClient tcpClient)
        {
            System.Net.Sockets.NetworkStream? stream = null;
            string? userId = null;
            try
            {
                stream = tcpClient.GetStream();
                // Only this first read, up to 4096 bytes, is treated as the request, and every
                // route below is chosen from its text.
                byte[] buffer = new byte[4096];
                int bytesRead = stream.Read(buffer, 0, buffer.Length);
                string request = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                
                // OPTIONS request – CORS preflight
                if (request.StartsWith("OPTIONS"))
                {
                    // Answers a CORS preflight for any path; Max-Age 86400 lets the browser cache
                    // the answer for one day.
                    string response = "HTTP/1.1 200 OK\r\n" +
                                      "Access-Control-Allow-Origin: *\r\n" +
                                      "Access-Control-Allow-Methods: POST, GET, OPTIONS\r\n" +
                                      "Access-Control-Allow-Headers: Content-Type\r\n" +
                                      "Access-Control-Max-Age: 86400\r\n" +
                                      "Content-Length: 0\r\n" +
                                      "\r\n";
                    byte[] responseBytes = Encoding.UTF8.GetBytes(response);
                    stream.Write(responseBytes, 0, responseBytes.Length);
                    return;
                }

                // POST /connect - generacion de userId
                if (request.StartsWith("POST /connect"))
                {
                    // HTTP connections are never added to _clients, so the finally block finds no
                    // entry for this userId and only closes the socket.
                    userId = GenerateUserId();
                    // Used only for Content-Length; the text is ASCII, so characters equal bytes:
                    // 11 + 13 for "user_" and 8 hex digits + 2 gives 26.
                    string body = "{\"userId\":\"" + userId + "\"}";
                    string response = "HTTP/1.1 200 OK\r\n" +
                                      "Content-Type: application/json\r\n" +
                                      "Access-Control-Allow-Origin: *\r\n" +
                                      "Content-Length: " + body.Length + "\r\n" +
                                      "\r\n" +
                                      $"{{\"userId\":\"{userId}\"}}";

                    byte[] responseBytes = Encoding.UTF8.GetBytes(response);
                    stream.Write(responseBytes, 0, responseBytes.Length);
                    Logger.Info("Generated userId: " + userId);
                    return;
                }

                // POST /registering-fingerprints – señal periódica desde el cliente web
                if (request.StartsWith("POST /registering-fingerprints"))
                {
                    NotifyRegisteringHeartbeat();
                    // Content-Length 11 matches the 11 characters of {"ok":true}.
                    string response = "HTTP/1.1 200 OK\r\n" +
                                     "Content-Type: application/json\r\n" +
                                     "Access-Control-Allow-Origin: *\r\n" +
                                     "Content-Length: 11\r\n" +
                                     "\r\n" +
                                     "{\"ok\":true}";
                    byte[] responseBytes = Encoding.UTF8.GetBytes(response);
                    stream.Write(responseBytes, 0, responseBytes.Length);
                    return;
                }

                // WebSocket upgrade
                if (request.Contains("Upgrade: websocket"))
                {
                    // Null when the header is missing; in that case nothing is written back and
                    // the finally block closes the connection.
                    string? webSocketKey = ExtractWebSocketKey(request);
                    if (webSocketKey != null)
                    {
                        // Performa handshake WebSocket
                        PerformWebSocketHandshake(stream, webSocketKey);
                        
                        // Extrae userId de la conexión WebSocket
                        userId = ExtractUserIdFromRequest(request);
                        // The id comes from a userId= parameter anywhere in the request text;
                        // without one a fresh id is generated.
                        if (userId == null)
                        {
                            // Fallback: genera nuevo userId
                            userId = GenerateUserId();
                        }
                        
                        // Crea cliente WebSocket y registra
                        var wsClient = new WebSocketClient(userId, tcpClient, stream);
                        
                        lock (_clientsLock)
                        {
                            // The indexer replaces any client already registered under this
                            // userId; the older connection keeps its own thread but no longer
                            // receives broadcasts.
                            _clients[userId] = wsClient;
                        }
                        
                        Logger.Info($"WebSocket client connected: {userId} (Total: {_clients.Count})");
                        // Blocks here until the connection ends; HandleWebSocketClient returns
                        // only when the socket drops or the service stops.
                        OnClientConnected?.Invoke(this, new WebSocketClientEventArgs { UserId = userId });

                        // Bucle de lectura/comunicación
                        HandleWebSocketClient(wsClient);
                    }
                }
                else
                {
                    // Responde con 404
                    string notFoundResponse = "HTTP/1.1 404 Not Found\r\n" +
                                             "Content-Length: 9\r\n" +
                                             "\r\n" +
                                             "Not Found";
                    // Any other request, including a plain GET, gets a 404; Content-Length 9
                    // matches "Not Found".
                    byte[] notFoundBytes = Encoding.UTF8.GetBytes(notFoundResponse);
                    stream.Write(notFoundBytes, 0, notFoundBytes.Length);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error handling client: " + ex.Message);
            }
            finally
            {
                // Removes the entry only if it still belongs to this connection, so a newer
                // connection under the same userId stays registered.
                if (userId != null)
                {
                    lock (_clientsLock)
                    {
                        // Una reconexión con el mismo userId ya ocupa la entrada: solo se quita la propia
                        if (_clients.TryGetValue(userId, out var registered) && registered.TcpClient == tcpClient)
                        {
                            _clients.Remove(userId);
                            Logger.Info($"Client disconnected: {userId} (Remaining: {_clients.Count})");
                            OnClientDisconnected?.Invoke(this, new WebSocketClientEventArgs { UserId = userId });
                        }
                    }
                }
                
                // Runs for every route, so each HTTP request gets exactly one response on its own
                // connection.
                stream?.Close();
                tcpClient?.Close();
            }
        }

        /// <summary>
        /// Lee frames WebSocket. Cuando detecta un mensaje de heartbeat del survey web, activa la señal.
        /// </summary>
        private void HandleWebSocketClient(WebSocketClient client)
        {
            try
            {
                // Reads happen only on this thread without a lock; writes from broadcasts and
                // pings are serialized with lock(client).
                var stream = client.Stream;
                byte[] buffer = new byte[4096];

                // Each outer pass runs up to ten 100 ms polls and then pings, so a ping goes out
                // about once a second.
                while (client.IsConnected && _isRunning)
                {
                    for (int j = 0; j < 10 && client.IsConnected && _isRunning; j++)
                    {
                        // Checking DataAvailable keeps Read from blocking, so IsConnected and
                        // _isRunning are rechecked every 100 ms.
                        if (stream.DataAvailable)
                        {
                            try
                            {
                                if (TryReadWebSocketFrame(stream, buffer, out string? text) && !string.IsNullOrEmpty(text))
                                {
                                    // Plain substring tests, not JSON parsing: a frame containing
                                    // "type" in quotes and registering-fingerprints, in any case,
                                    // counts; {"type":"registering-fingerprints"} matches.
                                    if (text.IndexOf("\"type\"", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                        text.IndexOf("registering-fingerprints", StringComparison.OrdinalIgnoreCase) >= 0)
                                        NotifyRegisteringHeartbeat();
                                }
                            }
                            catch (Exception readEx) { Logger.Warn("WebSocket read error: " + readEx.Message); }
                        }
                        Thread.Sleep(100);
                    }
                    // SendPing swallows write errors; IsConnected reflects the last socket
                    // operation, so a failed ping ends the loop at the next check.
                    SendPing(client);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("WebSocket client error: " + ex.Message);
            }
        }

        /// <summary>
        /// Lee un frame WebSocket (texto o ping) desde el stream. Devuelve true si se leyó un frame.
        /// </summary>
        private static bool TryReadWebSocketFrame(NetworkStream stream, byte[] buffer, out string? text)
        {
            // Text stays null on every false return.
            text = null;
            try
            {
                // Byte 0 (FIN and opcode) is not examined; byte 1 holds the mask bit 0x80 and a
                // 7-bit length.
                if (stream.Read(buffer, 0, 2) != 2) return false;
                bool mask = (buffer[1] & 0x80) != 0;
                // Values 0 to 125 are the payload length itself; 126 and 127 announce 16-bit and
                // 64-bit extended lengths.
                int len = buffer[1] & 0x7F;
                int offset = 2;
                if (len == 126)
                {
                    if (stream.Read(buffer, 2, 2) != 2) return false;
                    // Big-endian 16-bit length: bytes 0x01 0x00 give 256, and the payload starts
                    // after 4 header bytes.
                    len = (buffer[2] << 8) | buffer[3];
                    offset = 4;
                }
                else if (len == 127)
                {
                    if (stream.Read(buffer, 2, 8) != 8) return false;
                    len = (buffer[2] << 24) | (buffer[3] << 16) | (buffer[4] << 8) | buffer[5];
                    offset = 10;
                }
                // Rejects empty frames and payloads that do not fit after the header: at most 4094
                // bytes with offset 2 and 4092 with offset 4.
                if (len <= 0 || len > buffer.Length - offset) return false;
                if (mask)
                {
                    // The mask key goes into its own array so the payload still starts at offset
                    // in buffer.
                    byte[] maskKey = new byte[4];
                    if (stream.Read(maskKey, 0, 4) != 4) return false;
                    if (stream.Read(buffer, offset, len) != len) return false;
                    // Frames from the client are masked: payload byte i is XORed with key byte i
                    // mod 4.
                    for (int i = 0; i < len; i++) buffer[offset + i] = (byte)(buffer[offset + i] ^ maskKey[i % 4]);
                }
                else
                {
                    if (stream.Read(buffer, offset, len) != len) return false;
                }
                // Every opcode, including ping and close, is decoded here as UTF-8 text.
                text = Encoding.UTF8.GetString(buffer, offset, len);
                return true;
            }
            catch { return false; }
        }
        
        /// <summary>
        /// Envía un fingerprint a TODOS los clientes conectados
        /// Incluye datos de imagen y template
        /// </summary>
        public void BroadcastFingerprint(byte[] pngData, string quality, int width, int height, string? templateData = null)
        {
            // A null or empty image sends nothing.
            if (pngData == null || pngData.Length == 0) return;

            // Held for the whole broadcast, so each client write happens under _clientsLock.
            lock (_clientsLock)
            {
                if (_clients.Count == 0) return;

                Logger.Info($"Broadcasting to {_clients.Count} client(s)");
                
                var clientsToRemove = new List<string>();
                foreach (var client in _clients.Values)
                {
                    try
                    {
                        if (client.IsConnected)
                        {
                            // Encoded inside the loop, once per connected client.
                            string b64 = Convert.ToBase64String(pngData);

                            // Built by concatenation: quality and templateData are inserted
                            // without escaping, so they must not contain quotes or backslashes for
                            // the JSON to stay valid.
                            string message = $"{{" +
                                           $"\"type\":\"fingerprint\"," +
                                           $"\"quality\":\"{quality}\"," +
                                           $"\"width\":{width}," +
                                           $"\"height\":{height}," +
                                           $"\"image\":\"data:image/png;base64,{b64}\"";
                            
                            // Add template if available
                            if (!string.IsNullOrEmpty(templateData))
                                message += ",\"template\":\"" + templateData + "\"";
                            
                            // Local time with second precision.
                            message += $",\"timestamp\":\"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\"" +
                                     $"}}";
                            
                            // Writes synchronously; a failed write throws into the catch below and
                            // marks the client for removal.
                            SendWebSocketMessage(client, message);
                        }
                        else
                        {
                            // Only collected here; removing from _clients while enumerating its
                            // values would throw.
                            clientsToRemove.Add(client.UserId);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error sending to client " + client.UserId + ": " + ex.Message);
                        clientsToRemove.Add(client.UserId);
                    }
                }

                // Limpia clientes desconectados
                foreach (var userId in clientsToRemove)
                {
                    // Once the entry is gone, the client's own HandleClient finally finds no match
                    // and raises no second disconnect event.
                    _clients[userId].Disconnect();
                    _clients.Remove(userId);
                    OnClientDisconnected?.Invoke(this, new WebSocketClientEventArgs { UserId = userId });
                }
            }
        }

        /// <summary>
        /// Envía un mensaje WebSocket formateado
        /// </summary>
        private void SendWebSocketMessage(WebSocketClient client, string message)
        {
            byte[] msgBytes = Encoding.UTF8.GetBytes(message);
            byte[] frame = CreateWebSocketFrame(msgBytes);
            
            // Locks on the client object, the same lock SendPing takes, so frames from different
            // threads never interleave on one stream.
            lock (client)
                client.Stream.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Envía un ping para mantener la conexión viva
        /// </summary>
        private void SendPing(WebSocketClient client)
        {
            try
            {
                // 0x89 is FIN plus opcode 9 (ping) with a zero length; server frames are sent
                // unmasked.
                byte[] pingFrame = new byte[] { 0x89, 0x00 }; // PING frame
                lock (client)
                    client.Stream.Write(pingFrame, 0, pingFrame.Length);
            }
            catch { }
        }

        /// <summary>
        /// Crea un frame WebSocket a partir de datos binarios
        /// </summary>
        private byte[] CreateWebSocketFrame(byte[] payload)
        {
            // Length encoding follows the WebSocket header rules: 7-bit, then 16-bit, then 64-bit
            // extended length.
            byte[] frame;
            
            if (payload.Length < 126)
            {
                frame = new byte[2 + payload.Length];
                // 0x81 is FIN plus opcode 1, a single complete text frame.
                frame[0] = 0x81; // WebSocket text frame with FIN bit
                frame[1] = (byte)payload.Length;
                Array.Copy(payload, 0, frame, 2, payload.Length);
            }
            else if (payload.Length < 65536)
            {
                // Marker 126 followed by a 16-bit big-endian length: a 300-byte payload gives 0x01
                // 0x2C.
                frame = new byte[4 + payload.Length];
                frame[0] = 0x81;
                frame[1] = 126;
                frame[2] = (byte)(payload.Length >> 8);
                frame[3] = (byte)(payload.Length & 0xFF);
                Array.Copy(payload, 0, frame, 4, payload.Length);
            }
            else
            {
                // Marker 127 followed by an 8-byte length; bytes 2 to 5 stay zero because the
                // length is an int, and its 32 bits fill bytes 6 to 9.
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
        /// Genera un identificador único para el usuario
        /// </summary>
        private string GenerateUserId()
        {
            // "user_" plus the first 8 hex digits of a new GUID, 13 characters; clashes with
            // existing ids are not checked.
            return "user_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Extrae la key del cliente del header WebSocket
        /// </summary>
        private string? ExtractWebSocketKey(string request)
        {
            // (.+) stops at the line end, and Trim removes the trailing carriage return.
            var match = System.Text.RegularExpressions.Regex.Match(request, @"Sec-WebSocket-Key:\s*(.+)");
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// Extrae el userId del query string del request
        /// </summary>
        private string? ExtractUserIdFromRequest(string request)
        {
            // Captures up to the next & or whitespace and matches anywhere in the request text,
            // not only in the request line.
            var match = System.Text.RegularExpressions.Regex.Match(request, @"userId=([^&\s]+)");
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Realiza el handshake WebSocket con el cliente
        /// </summary>
        private void PerformWebSocketHandshake(NetworkStream stream, string webSocketKey)
        {
            // Accept key per the WebSocket handshake: SHA-1 of the client key joined with the
            // protocol's fixed GUID, then base64.
            string acceptKey = Convert.ToBase64String(System.Security.Cryptography.SHA1.HashData(
                Encoding.UTF8.GetBytes(webSocketKey + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));

            string response = "HTTP/1.1 101 Switching Protocols\r\n" +
                            "Upgrade: websocket\r\n" +
                            "Connection: Upgrade\r\n" +
                            "Sec-WebSocket-Accept: " + acceptKey + "\r\n" +
                            "\r\n";

            byte[] responseBytes = Encoding.UTF8.GetBytes(response);
            stream.Write(responseBytes, 0, responseBytes.Length);
        }

        public void Dispose()
        {
            // Stops the server first, then disposes the timer under its lock so a pending callback
            // cannot race with the teardown.
            Stop();
            lock (_registeringLock)
            {
                _registeringTimer?.Stop();
                _registeringTimer?.Dispose();
                _registeringTimer = null;
            }
        }

        /// <summary>
        /// Activa la señal "Registering Fingerprints" (largo). Se desactiva con el temporizador en ausencia de heartbeats.
        /// </summary>
        public void NotifyRegisteringHeartbeat()
        {
            lock (_registeringLock)
            {
                // The flag goes up at once; each heartbeat restarts the 2-second window.
                _isRegisteringFingerprints = true;
                _registeringTimer?.Stop();
                _registeringTimer?.Dispose();
                // The local copy lets the callback tell whether it still belongs to the current
                // timer.
                var timer = _registeringTimer = new System.Timers.Timer(2000) { AutoReset = false };
                _registeringTimer.Elapsed += (_, _) =>
                {
                    lock (_registeringLock)
                    {
                        // Un heartbeat posterior ya creó otro temporizador
                        if (_registeringTimer != timer) return;
                        // Cleared only after 2 seconds pass without a heartbeat; heartbeats
                        // arriving once a second keep the flag true.
                        _isRegisteringFingerprints = false;
                        _registeringTimer?.Dispose();
                        _registeringTimer = null;
                    }
                };
                _registeringTimer.Start();
            }
        }
    }

    /// <summary>
    /// Cliente WebSocket conectado
    /// </summary>
    public class WebSocketClient
    {
        public string UserId { get; }
        public TcpClient TcpClient { get; }
        public System.Net.Sockets.NetworkStream Stream { get; }
        /// <summary>
        /// TcpClient.Connected reports the state as of the last socket operation, not a live check.
        /// </summary>
        public bool IsConnected => TcpClient?.Connected ?? false;

        public WebSocketClient(string userId, TcpClient tcpClient, System.Net.Sockets.NetworkStream stream)
        {
            UserId = userId;
            TcpClient = tcpClient;
            Stream = stream;
        }

        /// <summary>
        /// Closes the stream, then the socket; errors are logged and not thrown.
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
                Logger.Error("Error disconnecting client " + UserId + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Argumentos para eventos de cliente WebSocket
    /// </summary>
    public class WebSocketClientEventArgs : EventArgs
    {
        /// <summary>
        /// Required, so every event carries the userId of the connection involved.
        /// </summary>
        public required string UserId { get; set; }
    }
}
