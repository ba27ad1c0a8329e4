using System;
using System.IO;
using System.Xml.Linq;
using Microsoft.Extensions.Configuration;

namespace LorsaRel.Services
{
    /// <summary>
    /// Gestor de configuración de la aplicación
    /// Guarda token y URL del backend en un archivo XML; si faltan, usa AppSettings:* de appsettings.json
    /// </summary>
    public class SettingsManager
    {
        private readonly IConfiguration? _configuration;
        private readonly string _settingsFilePath;

        public SettingsManager(IConfiguration? configuration = null)
        {
            _configuration = configuration;
            _settingsFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LorsaRel",
                "settings.config");
        }

        public string LoadToken() => Load("MonitorToken") ?? _configuration?["AppSettings:MonitorToken"] ?? "";

        public void SaveToken(string token) => Save("MonitorToken", token);

        public string LoadBackendUrl() => Load("BackendBaseUrl") ?? _configuration?["AppSettings:BackendBaseUrl"] ?? "https://admin.example";

        public void SaveBackendUrl(string url) => Save("BackendBaseUrl", url);

        /// <summary>
        /// Un archivo ilegible o un valor vacío cuentan como ausentes
        /// </summary>
        private string? Load(string key)
        {
            try
            {
                if (File.Exists(_settingsFilePath))
                {
                    var value = XDocument.Load(_settingsFilePath).Root?.Element(key)?.Value;
                    if (!string.IsNullOrEmpty(value))
                        return value;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Reemplaza solo el valor indicado y deja los demás del archivo como estaban
        /// </summary>
        private void Save(string key, string value)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_settingsFilePath)!);
                var doc = File.Exists(_settingsFilePath) ? XDocument.Load(_settingsFilePath) : new XDocument(new XElement("Settings"));
                doc.Root!.SetElementValue(key, value);
                doc.Save(_settingsFilePath);
            }
            catch (Exception ex)
            {
                throw new Exception("Error guardando configuración: " + ex.Message, ex);
            }
        }
    }
}
