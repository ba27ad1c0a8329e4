using System;

namespace LorsaRel.Services
{
    /// <summary>
    /// Datos de una huella capturada: imagen PNG y template en Base64
    /// </summary>
    public class FingerprintCapturedEventArgs : EventArgs
    {
        public string ImageData { get; set; } = "";
        public string TemplateData { get; set; } = "";
        public int Width { get; set; }
        public int Height { get; set; }
        public int Quality { get; set; }
    }
}
