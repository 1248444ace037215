using System;

namespace ValreTro.Common
{
    /// <summary>
    /// Lowest and highest value of one DiagnosticInfo reading over a period, with the time each
    /// was taken.
    /// </summary>
    public class DiagnosticMinMax<T>
    {
        public T Min { get; set; }
        public DateTime MinDateTime { get; set; }
        public T Max { get; set; }
        public DateTime MaxDateTime { get; set; }
    }
}
