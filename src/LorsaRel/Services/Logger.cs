using System;
using System.IO;

namespace LorsaRel.Services
{
    /// <summary>
    /// Registro de eventos en un archivo de log junto al archivo de configuración
    /// Nunca lanza excepciones
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();

        public static void Info(string message) => Write("INFO", message);

        public static void Warn(string message) => Write("WARN", message);

        public static void Error(string message, Exception? ex = null) => Write("ERROR", ex == null ? message : $"{message} | {ex}");

        private static void Write(string level, string message)
        {
            try
            {
                lock (_lock)
                {
                    var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorsaRel");
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, "lorsarel.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // El log nunca debe interrumpir la aplicación
            }
        }
    }
}
