/*
 * Data holders for backend replies. BackendResponse carries the outcome of a request, including
 * the access result, the matched member's name, the similarity score and the image URL, and it can
 * embed a WorkoutCalendar for the member's month.
 */
using System.Collections.Generic;

namespace LorsaRel.Services
{
    /// <summary>
    /// Clase para respuestas del backend
    /// </summary>
    public class BackendResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public object? Data { get; set; }
        public bool AccessGranted { get; set; }
        public string? MemberName { get; set; }
        public double Similarity { get; set; }
        public string? ErrorType { get; set; }
        public string? MemberImageUrl { get; set; }
        public WorkoutCalendar? WorkoutCalendar { get; set; }
    }

    /// <summary>
    /// Calendario de entrenamientos del mes (data.workoutCalendar)
    /// </summary>
    public class WorkoutCalendar
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public int DaysInMonth { get; set; }
        /// <summary>
        /// Holds one flag per day of the month. It starts as an empty list, so it is not null
        /// unless something assigns null to it.
        /// </summary>
        public List<bool> WorkoutDays { get; set; } = new List<bool>();
        public int TotalWorkoutDays { get; set; }
    }
}
