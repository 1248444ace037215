/*
 * Exception for RTSP parse errors that records the name of the field that failed, optionally with
 * the exception that caused it.
 */
using System;

namespace ValreTro.Net.Rtsp
{
	public class RtspParserException : Exception
	{
        public RtspParserException(string message, string fieldName)
            : this(message, fieldName, null)
        {
        }

        public RtspParserException(string message, string fieldName, Exception innerException) : base(message, innerException)
        {
            FieldName = fieldName;
        }

        #region Properties

        public string FieldName { get; set; }

        #endregion
    }
}
