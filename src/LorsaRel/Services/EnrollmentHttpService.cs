/*
 * Runs a small HTTP server on the loopback address so the gym's registration web page can drive an
 * enrollment of three fingerprints. A background thread accepts connections and hands each one to
 * its own thread, which reads one request, routes it by the start of its request line, replies and
 * closes the socket. Callers supply each capture through AddStep, while the page polls
 * /enrollment-status. Every poll refreshes a timestamp that a 500 ms watchdog checks, and capture
 * is abandoned after 5 seconds without a poll. All enrollment state is guarded by _lock because
 * HTTP threads, the timer and outside callers touch it concurrently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace LorsaRel.Services
{
    /// <summary>
    /// Datos del miembro que se registra, enviados por la página web de registro del gimnasio
    /// </summary>
    public class EnrollmentInfo
    {
        public string Type { get; set; } = "";
        public string MemberFullName { get; set; } = "";
        public string MemberPicture { get; set; } = "";
    }

    /// <summary>
    /// Servicio HTTP de enrolamiento para la página web de registro del gimnasio
    /// POST /start-enrollment inicia la captura de tres huellas, GET /enrollment-status las devuelve
    /// (y cuenta como señal de que la página sigue abierta) y POST /cancel-enrollment la abandona.
    /// </summary>
    public class EnrollmentHttpService : IDisposable
    {
        /// <summary>Segundos sin consultas de estado tras los que se abandona el enrolamiento</summary>
        public const int StatusTimeoutSeconds = 5;
        /// <summary>
        /// Number of fingerprints per enrollment. The AddStep call that stores the third one moves
        /// the state to Completed.
        /// </summary>
        public const int TotalSteps = 3;

        private TcpListener? _listener;
        private bool _isRunning;
        private Thread? _listenerThread;
        private readonly int _port;
        private readonly object _lock = new object();
        /// <summary>
        /// Idle becomes Capturing on start-enrollment, from any state. Capturing becomes Completed
        /// after three steps, or Idle on cancel or timeout. Completed returns to Idle only through
        /// ResetToIdle.
        /// </summary>
        private EnrollmentState _state = EnrollmentState.Idle;
        private EnrollmentInfo _info = new EnrollmentInfo();
        /// <summary>
        /// Steps are kept in capture order, so index i holds step i+1. Only StartEnrollment clears
        /// this list, so the steps of a completed or abandoned enrollment still appear in status
        /// replies until a new one starts.
        /// </summary>
        private readonly List<(string Image, string Template)> _steps = new();
        /// <summary>
        /// Set when an enrollment starts and on each status poll. The watchdog only reads it while
        /// the state is Capturing.
        /// </summary>
        private DateTime _lastStatusRequest;
        private System.Timers.Timer? _watchdogTimer;

        public event EventHandler? EnrollmentStarted;
        public event EventHandler? EnrollmentAbandoned;

        public bool IsRunning => _isRunning;
        public int Port => _port;

        public EnrollmentHttpService(int port = 8082)
        {
            _port = port;
        }

        public bool Start()
        {
            try
            {
                // Binds to the loopback address only, so only local processes can connect. If the
                // port is already taken, Start throws, and the catch logs the error and returns
                // false.
                _listener = new TcpListener(IPAddress.Loopback, _port);
                _listener.Start();
                _isRunning = true;

                _listenerThread = new Thread(ListenForClients)
                {
                    IsBackground = true,
                    Name = "EnrollmentListener"
                };
                _listenerThread.Start();

                // Vigila que la página siga consultando el estado mientras se captura
                _watchdogTimer = new System.Timers.Timer(500);
                _watchdogTimer.Elapsed += (s, e) => AbandonIfStale();
                _watchdogTimer.Start();

                Logger.Info($"Enrollment HTTP service started on port {_port}");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to start enrollment HTTP service: " + ex.Message);
                return false;
            }
        }

        public void Stop()
        {
            // The flag is cleared first so the accept loop stops logging errors caused by the
            // stopped listener and exits on its next check.
            _isRunning = false;
            _watchdogTimer?.Dispose();
            _listener?.Stop();
            // Waits at most one second for the accept loop. Client threads are not waited for.
            _listenerThread?.Join(1000);
            Logger.Info("Enrollment HTTP service stopped");
        }

        public void Dispose() => Stop();

        /// <summary>Activo mientras se captura y tras completarse, hasta ResetToIdle</summary>
        public bool IsEnrollmentActive()
        {
            lock (_lock) return _state != EnrollmentState.Idle;
        }

        /// <summary>Paso que toma la próxima huella (1 a 3)</summary>
        public int GetNextStepIndex()
        {
            // With no stored steps this returns 1. After completion it returns 4, because it does
            // not look at the state.
            lock (_lock) return _steps.Count + 1;
        }

        /// <summary>
        /// Guarda la huella del paso indicado; la tercera completa el enrolamiento
        /// </summary>
        public void AddStep(int stepIndex, string imageBase64, string templateData)
        {
            lock (_lock)
            {
                // A capture is dropped silently unless the state is Capturing and the index is
                // exactly the next step. For example, a second submission for step 2 after step 2
                // is already stored is ignored.
                if (_state != EnrollmentState.Capturing || stepIndex != _steps.Count + 1) return;
                _steps.Add((imageBase64, templateData));
                if (_steps.Count == TotalSteps)
                {
                    _state = EnrollmentState.Completed;
                    Logger.Info($"Enrollment completed for {_info.MemberFullName}");
                }
            }
        }

        public EnrollmentInfo GetEnrollmentInfo()
        {
            // StartEnrollment replaces _info rather than changing it, so a reference taken earlier
            // keeps describing the earlier enrollment.
            lock (_lock) return _info;
        }

        public void ResetToIdle()
        {
            // Steps and member info are kept, so status replies still list them after this call.
            lock (_lock) _state = EnrollmentState.Idle;
        }

        private void AbandonIfStale()
        {
            lock (_lock)
            {
                // Example: the last poll is at t=0 s and a tick comes at t=5.2 s. The gap of 5.2 s
                // is not under 5, so execution continues to Abandon.
                if (_state != EnrollmentState.Capturing || (DateTime.UtcNow - _lastStatusRequest).TotalSeconds < StatusTimeoutSeconds)
                    return;
            }
            Logger.Warn("Enrollment abandoned: the registration page stopped asking for its status");
            // The lock is released before this call, so Abandon checks the state again in case a
            // poll, cancel or new start changed it in the meantime.
            Abandon();
        }

        private void Abandon()
        {
            lock (_lock)
            {
                // This re-check makes a timeout that races with a cancel, or two cancels in a row,
                // raise EnrollmentAbandoned only once.
                if (_state != EnrollmentState.Capturing) return;
                _state = EnrollmentState.Idle;
            }
            // The event is raised outside _lock, so handlers run, on the HTTP or timer thread,
            // without blocking other threads that need the state.
            EnrollmentAbandoned?.Invoke(this, EventArgs.Empty);
        }

        private void ListenForClients()
        {
            while (_isRunning)
            {
                try
                {
                    // Polling Pending with a 10 ms sleep, instead of blocking in AcceptTcpClient,
                    // lets the loop see _isRunning turn false.
                    if (_listener != null && _listener.Pending())
                    {
                        var tcpClient = _listener.AcceptTcpClient();
                        // Each connection gets its own thread, so a slow client only holds up its
                        // own request.
                        new Thread(() => HandleClient(tcpClient))
                        {
                            IsBackground = true,
                            Name = "EnrollmentClient"
                        }.Start();
                    }
                    Thread.Sleep(10);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // While the service is running, other errors are logged and retried after a
                    // one-second pause. After Stop, they are ignored and the while condition ends
                    // the loop.
                    if (_isRunning)
                    {
                        Logger.Error("Enrollment listener error: " + ex.Message);
                        Thread.Sleep(1000);
                    }
                }
            }
        }

        private void HandleClient(TcpClient tcpClient)
        {
            try
            {
                using var stream = tcpClient.GetStream();
                // Only one request is read per connection. The socket is closed in finally after
                // the reply.
                string request = ReadRequest(stream, out string body);

                // Routes are matched by prefix, so "GET /enrollment-status?x=1 HTTP/1.1" still
                // matches. A CORS preflight is accepted for any path, letting the page send JSON
                // from another origin, and browsers may cache the answer for 86400 s.
                if (request.StartsWith("OPTIONS"))
                {
                    Write(stream, "HTTP/1.1 200 OK\r\n" +
                                  "Access-Control-Allow-Origin: *\r\n" +
                                  "Access-Control-Allow-Methods: POST, GET, OPTIONS\r\n" +
                                  "Access-Control-Allow-Headers: Content-Type\r\n" +
                                  "Access-Control-Max-Age: 86400\r\n" +
                                  "Content-Length: 0\r\n" +
                                  "\r\n");
                }
                else if (request.StartsWith("POST /start-enrollment"))
                {
                    // If the body is not valid JSON, Parse throws and the catch only logs. No
                    // reply is written, the connection closes and the state stays unchanged.
                    StartEnrollment(body);
                    WriteJson(stream, "200 OK", new { success = true });
                }
                else if (request.StartsWith("GET /enrollment-status"))
                {
                    // Besides returning the progress, each status poll acts as the page's
                    // keep-alive for the watchdog.
                    WriteJson(stream, "200 OK", GetStatus());
                }
                else if (request.StartsWith("POST /cancel-enrollment"))
                {
                    // Replies with success even when no capture was in progress.
                    Abandon();
                    WriteJson(stream, "200 OK", new { success = true });
                }
                else
                {
                    // The Content-Length of 9 matches the 9 bytes of "Not Found".
                    Write(stream, "HTTP/1.1 404 Not Found\r\nContent-Length: 9\r\n\r\nNot Found");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error handling enrollment request: " + ex.Message);
            }
            finally
            {
                tcpClient.Close();
            }
        }

        private void StartEnrollment(string body)
        {
            // An empty or whitespace body is parsed as "{}", so every field reads as "".
            var json = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body).RootElement;
            // A missing property, or one that is not a string, becomes "". For example, {"type":
            // 5} gives Type "".
            string Read(string name) => json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

            lock (_lock)
            {
                _info = new EnrollmentInfo
                {
                    Type = Read("type"),
                    MemberFullName = Read("memberFullName"),
                    MemberPicture = Read("memberPicture")
                };
                // A new start replaces any capturing or completed enrollment without raising
                // EnrollmentAbandoned.
                _steps.Clear();
                _state = EnrollmentState.Capturing;
                // A fresh timestamp gives the page the full 5 seconds before its first poll is
                // needed.
                _lastStatusRequest = DateTime.UtcNow;
            }
            Logger.Info($"Enrollment started ({_info.Type}) for {_info.MemberFullName}");
            EnrollmentStarted?.Invoke(this, EventArgs.Empty);
        }

        private object GetStatus()
        {
            lock (_lock)
            {
                // The timestamp is refreshed on every poll, whatever the state.
                _lastStatusRequest = DateTime.UtcNow;
                // The reply is built under the lock. ToList copies the steps right away, because
                // Select alone is lazy and would read _steps during serialization, after the lock
                // is released. The state serializes as "idle", "capturing" or "completed", and
                // nextStep is 0 outside capture.
                return new
                {
                    state = _state.ToString().ToLowerInvariant(),
                    nextStep = _state == EnrollmentState.Capturing ? _steps.Count + 1 : 0,
                    steps = _steps.Select((s, i) => new
                    {
                        step = i + 1,
                        image = "data:image/png;base64," + s.Image,
                        template = s.Template
                    }).ToList()
                };
            }
        }

        /// <summary>
        /// Lee los encabezados y luego el cuerpo hasta Content-Length
        /// </summary>
        private static string ReadRequest(NetworkStream stream, out string body)
        {
            // Bytes are collected until the blank line that ends the headers appears, then until
            // the body named by Content-Length has arrived.
            var buffer = new List<byte>();
            var chunk = new byte[8192];
            int headerEnd = -1;
            int contentLength = 0;
            while (true)
            {
                if (headerEnd < 0)
                {
                    headerEnd = IndexOfHeaderEnd(buffer);
                    if (headerEnd >= 0)
                    {
                        var headers = Encoding.UTF8.GetString(buffer.ToArray(), 0, headerEnd);
                        // Content-Length is matched case-insensitively, and a missing header means
                        // no body. Example: with headerEnd 100 and Content-Length 50, the loop
                        // waits for 154 bytes.
                        var match = System.Text.RegularExpressions.Regex.Match(headers, @"Content-Length:\s*(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        contentLength = match.Success ? int.Parse(match.Groups[1].Value) : 0;
                    }
                }
                if (headerEnd >= 0 && buffer.Count >= headerEnd + 4 + contentLength)
                    break;
                int read = stream.Read(chunk, 0, chunk.Length);
                // If the client stops sending early, parsing continues with whatever has arrived.
                if (read <= 0) break;
                buffer.AddRange(chunk.Take(read));
            }

            var bytes = buffer.ToArray();
            // If no blank line ever arrived, all received bytes count as the request and the body
            // is empty.
            if (headerEnd < 0)
            {
                body = "";
                return Encoding.UTF8.GetString(bytes);
            }
            // Math.Min trims the body to the bytes that actually arrived, and any bytes beyond
            // Content-Length are dropped.
            body = Encoding.UTF8.GetString(bytes, headerEnd + 4, Math.Min(contentLength, bytes.Length - headerEnd - 4));
            return Encoding.UTF8.GetString(bytes, 0, headerEnd);
        }

        private static int IndexOfHeaderEnd(List<byte> buffer)
        {
            // Returns the index of the first '\r' of "\r\n\r\n". The buffer is scanned from the
            // start on each call.
            for (int i = 0; i + 3 < buffer.Count; i++)
            {
                if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n')
                    return i;
            }
            return -1;
        }

        private static void WriteJson(NetworkStream stream, string status, object value)
        {
            // Content-Length counts the UTF-8 bytes of the body, not its characters.
            var body = JsonSerializer.SerializeToUtf8Bytes(value);
            Write(stream, $"HTTP/1.1 {status}\r\n" +
                          "Content-Type: application/json\r\n" +
                          "Access-Control-Allow-Origin: *\r\n" +
                          $"Content-Length: {body.Length}\r\n" +
                          "\r\n");
            stream.Write(body, 0, body.Length);
        }

        private static void Write(NetworkStream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
