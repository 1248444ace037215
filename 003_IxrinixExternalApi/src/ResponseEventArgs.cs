using System.Collections.Generic;

namespace IxrinixExternalApi
{
    /// <summary>
    /// Carries one response from a command processor back to the host, which uses State to find the
    /// client connection and sends the built bytes to it.
    /// </summary>
    public class ResponseEventArgs
    {
        /// <summary>
        /// The code to be sent in the response.
        /// </summary>
        public ExternalCommandResult ResultCode { get; set; }

        /// <summary>
        /// The response value(s) to be sent.
        /// </summary>
        public List<byte[]> ResponseParameters { get; set; }

        /// <summary>
        /// The state object to be passed when sending the response.
        /// </summary>
        public object State { get; set; }

        /// <summary>
        /// The command originally sent which generated this response event.
        /// </summary>
        public string OriginalCommand { get; set; }

        public ResponseEventArgs()
        {
            // Starts with an empty list so handlers can add parameters without a null check.
            ResponseParameters = new List<byte[]>();
        }
    }
}
