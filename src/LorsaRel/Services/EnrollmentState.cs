using DPUruNet;

namespace LorsaRel.Services;

/// <summary>
/// Estado del proceso de enrollment
/// </summary>
public enum EnrollmentState
{
    /// <summary>
    /// Idle, Capturing and Completed are the only enrollment states.
    /// </summary>
    Idle,       // No hay enrollment en proceso
    Capturing,  // Capturando templates
    Completed   // Enrollment completado
}
