/*
 * Maps an encode operation status to a tracing level by its enum name: names beginning with
 * "Error" give WARNING, and all others, including unnamed numeric values, give INFO.
 */
using System;
using System.Management;
using System.Management.Instrumentation;

namespace ValreTro.Common
{
    public static class UbiEncodeOperationStatusExtensions
    {
        public static FENVAVEL.Logging.TracingLevel AsTracingLevel(this UbiEncodeOperationStatus status)
        {
            if (status.ToString().StartsWith("Error"))
            {
                return FENVAVEL.Logging.TracingLevel.WARNING;
            }
            return FENVAVEL.Logging.TracingLevel.INFO;
        }
    }
}
