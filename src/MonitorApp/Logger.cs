using System;
using System.IO;

namespace MonitorApp
{
    /// <summary>
    /// Registro de eventos en un archivo de log junto al archivo de configuración
    /// Nunca lanza excepciones
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();
        private static readonly string LogFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MonitorApp",
            "monitor.log"
        );

        public static void Info(string message) => Write("INFO", message);

        public static void Warn(string message) => Write("WARN", message);

        public static void Error(string message) => Write("ERROR", message);

        private static void Write(string level, string message)
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                    File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // El log nunca debe interrumpir la aplicación
            }
        }
    }
}
