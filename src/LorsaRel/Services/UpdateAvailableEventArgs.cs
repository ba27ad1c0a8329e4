/*
 * Carries the newer version and its download URL to UpdateAvailable handlers.
 */
using System;

namespace LorsaRel.Services
{
    public class UpdateAvailableEventArgs : EventArgs
    {
        public required string NewVersion { get; set; }
        public required string DownloadUrl { get; set; }
    }
}
