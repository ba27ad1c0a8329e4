/*
 * Posts a fingerprint capture to the backend's check-in endpoint and turns the reply into a
 * BackendResponse. The constructor fixes the endpoint URL, timeout and one pooled HttpClient. For
 * these it prefers values saved through SettingsManager over configuration, and configuration over
 * built-in defaults. Only the auth token can change later, through UpdateToken.
 * SendFingerprintAsync builds the JSON body, sends it with the token header and logs detailed
 * timings. On success it lifts access, member and calendar fields out of the nested data object,
 * and it reports failures as a response with Success false instead of an exception.
 */
using System;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using System.Text.Json;

namespace LorsaRel.Services
{
    public class BackendClient : IDisposable
    {
        private readonly System.Net.Http.HttpClient _httpClient;
        private readonly string _backendUrl;
        /// <summary>
        /// Read by every send and added to that single request, not to DefaultRequestHeaders, so
        /// UpdateToken takes effect on the next call. An empty value means the header is left out.
        /// </summary>
        private string _monitorToken;
        private readonly int _timeoutSeconds;
        private readonly SettingsManager _settingsManager;

        /// <summary>
        /// For both URL and token, a null or empty saved value counts as unset and falls through to
        /// configuration, then to the default. BackendTimeoutSeconds must be an integer string,
        /// since int.Parse throws on anything else and the constructor then fails.
        /// </summary>
        public BackendClient(IConfiguration configuration = null, SettingsManager settingsManager = null)
        {
            _settingsManager = settingsManager ?? new SettingsManager(configuration);
            
            // Prioritize settings over configuration
            // Backend URL (base URL only, without endpoint)
            _backendUrl = _settingsManager.LoadBackendUrl();
            if (string.IsNullOrEmpty(_backendUrl))
            {
                _backendUrl = configuration?["AppSettings:BackendBaseUrl"] ?? "https://admin.example";
            }
            
            // Backend endpoint (separate from base URL)
            string backendEndpoint = configuration?["AppSettings:BackendEndpoint"] ?? "/api/memberships/check-ins/fingerprint-scan";
            _backendUrl = _backendUrl.TrimEnd('/') + backendEndpoint;
            
            // Monitor token (settings take priority)
            _monitorToken = _settingsManager.LoadToken();
            if (string.IsNullOrEmpty(_monitorToken))
            {
                _monitorToken = configuration?["AppSettings:MonitorToken"] ?? "";
            }
            // Note: Token is sent as "X-Auth-Token" header (see SendFingerprintAsync method)
            
            _timeoutSeconds = int.Parse(configuration?["AppSettings:BackendTimeoutSeconds"] ?? "30");

            // Configure HTTP client with optimized settings for low latency
            var handler = new System.Net.Http.HttpClientHandler()
            {
                UseProxy = false,
                Proxy = null,
                MaxConnectionsPerServer = 10,
                AllowAutoRedirect = true,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | 
                                       System.Net.DecompressionMethods.Deflate
            };
            // One client lives as long as this object, so pooled connections are reused across
            // scans, and disposeHandler true makes Dispose release the handler too. When Timeout
            // runs out, SendAsync throws TaskCanceledException, which SendFingerprintAsync turns
            // into its timeout response.
            _httpClient = new System.Net.Http.HttpClient(handler, disposeHandler: true)
            {
                Timeout = TimeSpan.FromSeconds(_timeoutSeconds)
            };
            
            // Optimize HTTP client for speed
            _httpClient.DefaultRequestHeaders.ConnectionClose = false;
            _httpClient.DefaultRequestHeaders.Add("Connection", "keep-alive");
            _httpClient.DefaultRequestHeaders.Add("Keep-Alive", "timeout=60");
            _httpClient.DefaultRequestHeaders.Add("Accept-Encoding", "gzip, deflate");
            
            // Pre-resolve the backend host asynchronously
            // This reduces first-request latency
            Task.Run(async () =>
            {
                // The task is not awaited and the resolved addresses are discarded. A malformed
                // _backendUrl fails here with a UriFormatException that is only logged, and
                // construction still succeeds.
                try
                {
                    // DNS pre-resolution
                    var uri = new Uri(_backendUrl);
                    await System.Net.Dns.GetHostAddressesAsync(uri.Host);
                    Logger.Info($"DNS pre-resolved for {uri.Host}");
                }
                catch (Exception dnsEx)
                {
                    Logger.Warn($"DNS pre-resolution failed: {dnsEx.Message}");
                }
            });
            
            _httpClient.DefaultRequestHeaders.ConnectionClose = false;
        }

        public void UpdateToken(string token)
        {
            _monitorToken = token;
        }

        /// <summary>
        /// Never throws, because every path, including timeouts and parse failures, returns a
        /// BackendResponse. The body carries image (trimmed, or an empty string when null),
        /// template (trimmed, or null, which the serializer writes as JSON null) and quality.
        /// </summary>
        public async Task<BackendResponse> SendFingerprintAsync(string imageData, string templateData, int width, int height, int quality)
        {
            var startTime = DateTime.UtcNow;
            // startTime spans the whole call, so the logged TotalOp also counts serialization and
            // content creation, not just the HTTP exchange.
            try
            {
                var trimmedImageData = imageData?.Trim() ?? ""; // Trim to ensure clean string for maximum compatibility
                var request = new
                {
                    image = trimmedImageData,
                    template = templateData?.Trim(),
                    quality
                };

                // Measure JSON serialization time
                var serializeStart = DateTime.UtcNow;
                var json = JsonSerializer.Serialize(request);
                var serializeEnd = DateTime.UtcNow;
                var serializeDuration = (serializeEnd - serializeStart).TotalMilliseconds;
                Logger.Info($"TIMING: JSON serialization took: {serializeDuration:F2}ms, JSON length: {json.Length}");
                
                // Create request summary for logging (without PNG data)
                var requestForLog = new
                {
                    image = $"[BASE64_DATA_LENGTH={trimmedImageData.Length}]",
                    template = templateData != null ? $"[TEMPLATE_LENGTH={templateData.Trim().Length}]" : null,
                    quality
                };
                // This logged copy replaces the biometric strings with their lengths, so a
                // 60000-character image logs as [BASE64_DATA_LENGTH=60000]. The real body only
                // ever appears in the log as its length.
                var requestJsonForLog = JsonSerializer.Serialize(requestForLog);
                
                // Create content with explicit Content-Length header for better performance
                var contentCreateStart = DateTime.UtcNow;
                var content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
                // Explicitly set Content-Length header (avoids chunked encoding overhead)
                content.Headers.ContentLength = json.Length;
                var contentCreateEnd = DateTime.UtcNow;
                var contentDuration = (contentCreateEnd - contentCreateStart).TotalMilliseconds;
                Logger.Info($"TIMING: StringContent creation took: {contentDuration:F2}ms");
                
                // Create request message with HTTP/2 preference for faster multiplexing
                // HTTP/1.1 fallback for compatibility
                using var requestMessage = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Post, 
                    _backendUrl)
                {
                    Content = content,
                    Version = System.Net.HttpVersion.Version20, // Prefer HTTP/2
                    VersionPolicy = System.Net.Http.HttpVersionPolicy.RequestVersionOrLower // Fallback to HTTP/1.1 if HTTP/2 not supported
                };
                
                // Add monitor token to header (uses "X-Auth-Token" header as per backend requirements)
                if (!string.IsNullOrEmpty(_monitorToken))
                {
                    requestMessage.Headers.Add("X-Auth-Token", _monitorToken);
                    Logger.Info("AUTH HEADER: X-Auth-Token set");
                }
                else
                {
                    Logger.Warn($"AUTH HEADER: No token configured - X-Auth-Token header not sent");
                }
                
                // Request keep-alive
                requestMessage.Headers.ConnectionClose = false;
                
                Logger.Info($"REQUEST POST {_backendUrl} - Request body (without PNG data): {requestJsonForLog}");
                Logger.Info($"REQUEST SIZE: JSON payload size: {json.Length} bytes ({json.Length / 1024.0:F2} KB)");
                // Log request body for Postman import, without the biometric data
                Logger.Info($"COMPLETE REQUEST BODY (for Postman): {requestJsonForLog}");

                // Measure from SendAsync start to response headers
                var sendAsyncStart = DateTime.UtcNow;
                Logger.Info($"TIMING: Before SendAsync call - Elapsed: {(sendAsyncStart - startTime).TotalMilliseconds:F2}ms");
                
                // Use ResponseHeadersRead for faster header reception
                var requestTime = DateTime.UtcNow;
                // ResponseHeadersRead lets SendAsync return as soon as the status line and headers
                // arrive. The body is then read separately below, so header and body times can be
                // logged apart.
                using var response = await _httpClient.SendAsync(requestMessage, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
                
                // Measure to response headers (this includes upload time)
                var responseHeadersReceived = DateTime.UtcNow;
                var timeToResponseHeaders = (responseHeadersReceived - requestTime).TotalMilliseconds;
                Logger.Info($"TIMING: Response headers received - Time from SendAsync start: {timeToResponseHeaders:F2}ms");
                Logger.Info($"TIMING: Breakdown - This includes: (1) Upload of {json.Length / 1024.0:F2}KB payload, (2) Server processing, (3) Receiving headers");
                Logger.Info($"TIMING: Response status: {(int)response.StatusCode} {response.StatusCode}, Content-Length: {response.Content.Headers.ContentLength?.ToString() ?? "unknown"}");
                
                // Estimate upload speed: payload size / time to headers
                var estimatedUploadSpeedKBps = (json.Length / 1024.0) / (timeToResponseHeaders / 1000.0);
                // For example, a 51200-character payload (50 KB) with 500 ms to headers logs 100
                // KB/s. Server time is counted as upload time, so the figure can only understate
                // the real speed.
                Logger.Info($"TIMING: Estimated upload speed: {estimatedUploadSpeedKBps:F2} KB/s (if server processing is fast)");
                
                // Start reading content (non-blocking)
                var beforeReadContent = DateTime.UtcNow;
                var responseContent = await response.Content.ReadAsStringAsync();
                
                // Measure read content time
                var afterReadContent = DateTime.UtcNow;
                var readContentDuration = (afterReadContent - beforeReadContent).TotalMilliseconds;
                Logger.Info($"TIMING: Response body read duration: {readContentDuration:F2}ms");
                
                var requestEnd = afterReadContent;
                var requestDuration = (requestEnd - requestTime).TotalMilliseconds;
                Logger.Info($"TIMING: Total HTTP operation: {requestDuration:F2}ms (Headers: {timeToResponseHeaders:F2}ms + Body: {readContentDuration:F2}ms)");
                
                var totalDuration = (DateTime.UtcNow - startTime).TotalMilliseconds;
                Logger.Info($"RESPONSE {(int)response.StatusCode} {_backendUrl} - Serialize: {serializeDuration:F2}ms, Content: {contentDuration:F2}ms, Upload+Server+Headers: {timeToResponseHeaders:F2}ms, ReadBody: {readContentDuration:F2}ms, TotalHTTP: {requestDuration:F2}ms, TotalOp: {totalDuration:F2}ms, Response length: {responseContent.Length}, Response body: {responseContent}");

                if (response.IsSuccessStatusCode)
                {
                    // The body is parsed twice: once as a raw JsonElement only to read a top-level
                    // errorType, and once into BackendResponse with case-insensitive names. The
                    // first parse swallows errors and leaves the default element, whose ValueKind
                    // is Undefined, but the second does not. A non-JSON 2xx body therefore throws
                    // into the outer catch and comes back as a communication error. A body of
                    // literal null gives a null result and the plain success fallback.
                    JsonElement jsonDoc;
                    try
                    {
                        jsonDoc = JsonSerializer.Deserialize<JsonElement>(responseContent);
                    }
                    catch
                    {
                        jsonDoc = default;
                    }
                    
                    var result = JsonSerializer.Deserialize<BackendResponse>(responseContent, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // Extract errorType from raw JSON if available
                    if (result != null && jsonDoc.ValueKind == System.Text.Json.JsonValueKind.Object && jsonDoc.TryGetProperty("errorType", out var errorTypeElement))
                    {
                        result.ErrorType = errorTypeElement.GetString();
                    }
                    
                    // Check if response has expected fields
                    if (result != null && result.Data != null)
                    {
                        // Data is unwrapped only when it holds a JsonElement object. The fields
                        // come from data.accessGranted, data.matchResult's memberName, similarity
                        // and memberImageUrl, and data.workoutCalendar, and any that is absent
                        // keeps what the deserializer set.
                        var dataElement = result.Data as System.Text.Json.JsonElement?;
                        if (dataElement.HasValue && dataElement.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
                        {
                            // Extract accessGranted
                            if (dataElement.Value.TryGetProperty("accessGranted", out var accessGrantedElement))
                            {
                                // GetBoolean, GetString and GetDouble throw when the JSON kind
                                // does not match, for example accessGranted sent as the string
                                // "true". That exception reaches the outer catch and replaces the
                                // whole result with a communication-error response.
                                result.AccessGranted = accessGrantedElement.GetBoolean();
                            }
                            
                            // Extract matchResult
                            if (dataElement.Value.TryGetProperty("matchResult", out var matchResultElement))
                            {
                                if (matchResultElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                                {
                                    if (matchResultElement.TryGetProperty("memberName", out var memberNameElement))
                                    {
                                        result.MemberName = memberNameElement.GetString();
                                    }
                                    if (matchResultElement.TryGetProperty("similarity", out var similarityElement))
                                    {
                                        result.Similarity = similarityElement.GetDouble();
                                    }
                                    if (matchResultElement.TryGetProperty("memberImageUrl", out var memberImageUrlElement))
                                    {
                                        result.MemberImageUrl = memberImageUrlElement.GetString();
                                    }
                                }
                            }
                            
                            // Extract workoutCalendar (for detailed display)
                            if (dataElement.Value.TryGetProperty("workoutCalendar", out var workoutCalendarElement))
                            {
                                if (workoutCalendarElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                                {
                                    try
                                    {
                                        // A calendar that fails to deserialize is only logged and
                                        // left unset, and the rest of the result is still
                                        // returned.
                                        result.WorkoutCalendar = JsonSerializer.Deserialize<WorkoutCalendar>(
                                            workoutCalendarElement.GetRawText(),
                                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                                        );
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Warn($"Failed to parse workoutCalendar: {ex.Message}");
                                    }
                                }
                            }
                        }
                    }
                    
                    // If result is null (parsing failed), create a basic success response
                    return result ?? new BackendResponse 
                    { 
                        Success = true, 
                        Message = responseContent 
                    };
                }
                
                // Error response - parse JSON response if possible
                BackendResponse errorResponse;
                // The non-2xx path parses the body where possible, and a null or non-JSON body
                // falls back to a blank response. Success is then forced false whatever the server
                // sent. An empty Message becomes the status plus raw body, so a 401 with body {}
                // gives "Error del servidor: Unauthorized - {}".
                try
                {
                    errorResponse = JsonSerializer.Deserialize<BackendResponse>(responseContent, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (errorResponse == null)
                    {
                        errorResponse = new BackendResponse();
                    }
                }
                catch
                {
                    // If parsing fails, fallback to minimal error response
                    errorResponse = new BackendResponse();
                }
                
                // Ensure error is captured
                errorResponse.Success = false;
                if (string.IsNullOrEmpty(errorResponse.Message))
                {
                    errorResponse.Message = $"Error del servidor: {response.StatusCode} - {responseContent}";
                }
                
                Logger.Warn($"SERVER ERROR {(int)response.StatusCode}: {errorResponse.Message}");
                return errorResponse;
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its Timeout running out as TaskCanceledException, so that
                // case gets the fixed timeout message. Other exceptions, including JSON, URI and
                // network failures, fall to the generic branch below with ex.Message.
                Logger.Warn("Tiempo de espera agotado al comunicarse con el servidor");
                return new BackendResponse 
                { 
                    Success = false, 
                    Message = "Tiempo de espera agotado al comunicarse con el servidor" 
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"Error de comunicación: {ex}");
                return new BackendResponse 
                { 
                    Success = false, 
                    Message = $"Error de comunicación: {ex.Message}" 
                };
            }
        }

        /// <summary>
        /// Also releases the handler through disposeHandler. A later send throws
        /// ObjectDisposedException, which SendFingerprintAsync returns as a communication-error
        /// response.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
