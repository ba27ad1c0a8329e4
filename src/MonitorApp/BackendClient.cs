/*
 * Sends captured fingerprint data to the backend over HTTP and turns the reply into a
 * BackendResponse. SettingsManager supplies the saved base URL and token from an XML file in the
 * user's application data folder. BackendClient reads its configuration once in the constructor,
 * in the order settings file, then App.config, then a built-in default, and keeps one HttpClient
 * for all posts. SendFingerprintAsync serializes a JSON body, posts it with the token header, and
 * copies nested fields of a successful reply into top-level properties. Every failure, whether an
 * HTTP error status, a timeout or another exception, comes back as a BackendResponse with Success
 * false instead of as a thrown exception.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MonitorApp
{
    /// <summary>
    /// Cliente HTTP para comunicarse con el backend
    /// </summary>
    public class BackendClient
    {
        /// <summary>
        /// Created once and reused for every post; its Timeout comes from _timeoutSeconds.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Full post target: the base URL with trailing slashes removed, plus the endpoint path, so
        /// a base ending in "/" and an endpoint starting with "/" join without a double slash.
        /// </summary>
        private readonly string _backendUrl;
        /// <summary>
        /// Sent as X-Auth-Token only when not empty; an empty token means requests go out without
        /// the header.
        /// </summary>
        private readonly string _monitorToken;
        private readonly int _timeoutSeconds;

        /// <summary>
        /// All settings are read once here, so values saved later through SettingsManager only take
        /// effect in a new BackendClient.
        /// </summary>
        public BackendClient()
        {
            string url = SettingsManager.LoadBackendUrl();

            // BackendBaseUrl si es null o vacío, usa el de App.config como fallback, sino el por defecto
            if (string.IsNullOrEmpty(url))
            {
                url = System.Configuration.ConfigurationManager.AppSettings["BackendBaseUrl"] ?? "https://admin.gym-backend.example";
            }

            // BackendEndpoint: si es null o vacío usa el default
            string endpoint = System.Configuration.ConfigurationManager.AppSettings["BackendEndpoint"]
                              ?? "/api/memberships/check-ins/fingerprint-scan";

            // Construir URL completa: base + endpoint
            _backendUrl = url.TrimEnd('/') + endpoint;

            // Cargar token guardado (o usar de App.config como fallback)
            _monitorToken = SettingsManager.LoadToken();
            if (string.IsNullOrEmpty(_monitorToken))
            {
                _monitorToken = System.Configuration.ConfigurationManager.AppSettings["MonitorToken"] ?? "";
            }

            // A missing key gives 30 seconds; a non-numeric BackendTimeoutSeconds makes int.Parse
            // throw, so construction fails.
            _timeoutSeconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["BackendTimeoutSeconds"] ?? "30");

            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(_timeoutSeconds)
            };

            // Auth header is added per request
        }

        /// <summary>
        /// Envía la imagen y template de huella al backend para procesar el registro o check-in.
        /// </summary>
        public async Task<BackendResponse> SendFingerprintAsync(string imageData, string templateData, int width, int height, int quality)
        {
            try
            {
                // JavaScriptSerializer turns this anonymous object into the JSON body, using the
                // property names as keys; a null imageData becomes an empty string, while a null
                // templateData is written as JSON null.
                var requestData = new
                {
                    image = imageData?.Trim() ?? "",
                    matchResult = templateData?.Trim(),
                    quality = 20
                };

                var serializer = new JavaScriptSerializer();
                string json = serializer.Serialize(requestData);

                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // Removing before adding keeps a single X-Auth-Token value in the shared client's
                // default headers across repeated calls; Add alone would append another value on
                // each call.
                if (!string.IsNullOrEmpty(_monitorToken))
                {
                    _httpClient.DefaultRequestHeaders.Remove("X-Auth-Token");
                    _httpClient.DefaultRequestHeaders.Add("X-Auth-Token", _monitorToken);
                }

                Logger.Info($"REQUEST POST {_backendUrl} len={json.Length}");

                var response = await _httpClient.PostAsync(_backendUrl, content);
                // The body is read for both success and error statuses because each branch below
                // parses it.
                string responseText = await response.Content.ReadAsStringAsync();

                Logger.Info($"RESPONSE {(int)response.StatusCode} {_backendUrl} len={responseText.Length} body={responseText}");

                if (response.IsSuccessStatusCode)
                {
                    // JavaScriptSerializer stores a JSON object that lands in an object-typed
                    // property such as Data as a Dictionary<string, object>, and nested objects
                    // become dictionaries too, which is why the casts below work.
                    var successResult = serializer.Deserialize<BackendResponse>(responseText);

                    if (successResult != null && successResult.Data != null)
                    {
                        var dataDict = successResult.Data as Dictionary<string, object>;
                        if (dataDict != null)
                        {
                            if (dataDict.ContainsKey("accessGranted"))
                            {
                                // Convert.ToBoolean accepts the deserialized JSON true/false and
                                // also strings such as "true".
                                successResult.AccessGranted = Convert.ToBoolean(dataDict["accessGranted"]);
                            }
                            if (dataDict.ContainsKey("matchResult"))
                            {
                                var matchResult = dataDict["matchResult"] as Dictionary<string, object>;
                                if (matchResult != null)
                                {
                                    successResult.MemberName = matchResult.ContainsKey("memberName") ? matchResult["memberName"]?.ToString() : null;
                                    // A missing similarity key leaves 0.0; a number such as 87 or
                                    // 0.87 is converted as it is, without rescaling.
                                    successResult.Similarity = matchResult.ContainsKey("similarity") ? Convert.ToDouble(matchResult["similarity"]) : 0.0;

                                    if (matchResult.ContainsKey("memberImageUrl"))
                                    {
                                        successResult.MemberImageUrl = matchResult["memberImageUrl"]?.ToString();
                                    }
                                }
                            }
                        }
                    }

                    // Deserializing a body that is JSON null gives null, so a success with the raw
                    // text as Message is returned instead.
                    return successResult ?? new BackendResponse { Success = true, Message = responseText };
                }
                else
                {
                    BackendResponse errorResult;
                    try
                    {
                        // A non-JSON error body, such as an HTML page, makes Deserialize throw and
                        // falls through to the empty response below.
                        errorResult = serializer.Deserialize<BackendResponse>(responseText) ?? new BackendResponse();
                    }
                    catch
                    {
                        errorResult = new BackendResponse();
                    }

                    // Forced to false even when the error body itself contained a success value of
                    // true.
                    errorResult.Success = false;
                    if (string.IsNullOrEmpty(errorResult.Message))
                    {
                        // Example: a 503 whose body is an empty JSON object yields Message "Error
                        // del servidor: ServiceUnavailable - {}".
                        errorResult.Message = $"Error del servidor: {response.StatusCode} - {responseText}";
                    }

                    Logger.Warn($"SERVER ERROR {(int)response.StatusCode}: {errorResult.Message}");
                    return errorResult;
                }
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports an elapsed Timeout as TaskCanceledException, so this catch
                // has to stay ahead of the general one.
                Logger.Warn("Tiempo de espera agotado al comunicarse con el servidor");
                return new BackendResponse
                {
                    Success = false,
                    Message = "Tiempo de espera agotado al comunicarse con el servidor"
                };
            }
            catch (Exception ex)
            {
                // Also catches a success body that is not valid JSON, because that Deserialize
                // call has no separate try.
                Logger.Error($"Error de comunicación: {ex}");
                return new BackendResponse
                {
                    Success = false,
                    Message = "Error de comunicación: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Releases the shared HttpClient; a later SendFingerprintAsync then throws inside its try
        /// and returns a communication-error response.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }

    /// <summary>
    /// Clase para respuestas del backend
    /// </summary>
    public class BackendResponse
    {
        /// <summary>
        /// Filled by JSON deserialization of the reply through matching property names, and
        /// afterwards by SendFingerprintAsync, which sets AccessGranted, MemberName, Similarity and
        /// MemberImageUrl from the nested Data object.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Result { get; set; }
        /// <summary>
        /// Raw data object of the reply; it is a Dictionary&lt;string, object&gt; when the JSON
        /// value is an object.
        /// </summary>
        public object Data { get; set; }
        public bool AccessGranted { get; set; }
        public string MemberName { get; set; }
        public double Similarity { get; set; }
        public string ErrorType { get; set; }
        public string MemberImageUrl { get; set; }
    }

    /// <summary>
    /// Gestor de configuración de la aplicación
    /// Maneja la persistencia de configuraciones en archivo XML
    /// </summary>
    public class SettingsManager
    {
        /// <summary>
        /// One per-user file inside a MonitorApp subfolder of the application data folder; both the
        /// token pair and the URL pair of methods read and write it.
        /// </summary>
        private static readonly string SettingsFilePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MonitorApp",
            "settings.config"
        );

        /// <summary>
        /// Carga el token del monitor desde el archivo de configuración
        /// </summary>
        public static string LoadToken()
        {
            // Any error reading or parsing the file is swallowed, and the App.config value is used
            // instead; an element with empty text also falls through. The XPath matches a
            // MonitorToken element at any depth, not only directly under Settings.
            if (System.IO.File.Exists(SettingsFilePath))
            {
                try
                {
                    var doc = new System.Xml.XmlDocument();
                    doc.Load(SettingsFilePath);
                    var node = doc.SelectSingleNode("//MonitorToken");
                    if (node != null && !string.IsNullOrEmpty(node.InnerText))
                    {
                        return node.InnerText;
                    }
                }
                catch { }
            }
            return ConfigurationManager.AppSettings["MonitorToken"] ?? "";
        }

        /// <summary>
        /// Guarda el token del monitor en el archivo de configuración
        /// </summary>
        public static void SaveToken(string token)
        {
            // The first save creates the folder and a file with a Settings root. Later saves load
            // the existing file so BackendBaseUrl and other elements are kept, then overwrite or
            // add the MonitorToken child of the root. If the file exists but is not well-formed
            // XML, Load throws and the error is rethrown wrapped, so the file is not replaced.
            try
            {
                string directory = System.IO.Path.GetDirectoryName(SettingsFilePath);
                if (!System.IO.Directory.Exists(directory))
                {
                    System.IO.Directory.CreateDirectory(directory);
                }

                var doc = new System.Xml.XmlDocument();

                if (System.IO.File.Exists(SettingsFilePath))
                {
                    doc.Load(SettingsFilePath);
                }
                else
                {
                    var declaration = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                    doc.AppendChild(declaration);

                    var settings = doc.CreateElement("Settings");
                    doc.AppendChild(settings);
                }

                var root = doc.DocumentElement;
                if (root == null)
                {
                    root = doc.CreateElement("Settings");
                    doc.AppendChild(root);
                }

                var tokenNode = root.SelectSingleNode("MonitorToken");
                if (tokenNode == null)
                {
                    tokenNode = doc.CreateElement("MonitorToken");
                    root.AppendChild(tokenNode);
                }

                tokenNode.InnerText = token;
                doc.Save(SettingsFilePath);
            }
            catch (Exception ex)
            {
                // Callers get a single exception type, with the original error as InnerException.
                throw new Exception("Error guardando configuración: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Carga la URL base del backend desde el archivo de configuración
        /// </summary>
        public static string LoadBackendUrl()
        {
            // Same lookup order as LoadToken: settings file, then App.config, then the built-in
            // default, so the result is never null.
            if (System.IO.File.Exists(SettingsFilePath))
            {
                try
                {
                    var doc = new System.Xml.XmlDocument();
                    doc.Load(SettingsFilePath);
                    var node = doc.SelectSingleNode("//BackendBaseUrl");
                    if (node != null && !string.IsNullOrEmpty(node.InnerText))
                    {
                        return node.InnerText;
                    }
                }
                catch { }
            }
            return ConfigurationManager.AppSettings["BackendBaseUrl"] ?? "https://admin.gym-backend.example";
        }

        /// <summary>
        /// Guarda la URL base del backend en el archivo de configuración
        /// </summary>
        public static void SaveBackendUrl(string url)
        {
            // Follows the same steps as SaveToken, for the BackendBaseUrl element; the next
            // BackendClient uses the stored value as it is and trims trailing slashes itself.
            try
            {
                string directory = System.IO.Path.GetDirectoryName(SettingsFilePath);
                if (!System.IO.Directory.Exists(directory))
                {
                    System.IO.Directory.CreateDirectory(directory);
                }

                var doc = new System.Xml.XmlDocument();

                if (System.IO.File.Exists(SettingsFilePath))
                {
                    doc.Load(SettingsFilePath);
                }
                else
                {
                    var declaration = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                    doc.AppendChild(declaration);

                    var settings = doc.CreateElement("Settings");
                    doc.AppendChild(settings);
                }

                var root = doc.DocumentElement;
                if (root == null)
                {
                    root = doc.CreateElement("Settings");
                    doc.AppendChild(root);
                }

                var urlNode = root.SelectSingleNode("BackendBaseUrl");
                if (urlNode == null)
                {
                    urlNode = doc.CreateElement("BackendBaseUrl");
                    root.AppendChild(urlNode);
                }

                urlNode.InnerText = url;
                doc.Save(SettingsFilePath);
            }
            catch (Exception ex)
            {
                throw new Exception("Error guardando configuración: " + ex.Message, ex);
            }
        }
    }
}
