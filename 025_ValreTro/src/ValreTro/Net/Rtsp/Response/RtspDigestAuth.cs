using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ValreTro.Net.Rtsp.Response
{
    /// <summary>
    /// Digest login values read from a WWW-Authenticate header, or from the Authorization header
    /// of a request (which also carries user name, uri and response).
    /// </summary>
    public class RtspDigestAuth
    {
        public string Realm { get; set; }
        public string Nonce { get; set; }
        public bool Stale { get; set; }
        public string UserName { get; set; }
        public string Uri { get; set; }
        public string Response { get; set; }

        /// <summary>
        /// Reads a "Digest name="value", ..." header value.
        /// </summary>
        public static RtspDigestAuth FromString(string value)
        {
            Dictionary<string, string> parameters = Parameters(value);
            string text;
            RtspDigestAuth digestAuth = new RtspDigestAuth();
            parameters.TryGetValue("realm", out text); digestAuth.Realm = text;
            parameters.TryGetValue("nonce", out text); digestAuth.Nonce = text;
            parameters.TryGetValue("username", out text); digestAuth.UserName = text;
            parameters.TryGetValue("uri", out text); digestAuth.Uri = text;
            parameters.TryGetValue("response", out text); digestAuth.Response = text;
            digestAuth.Stale = parameters.TryGetValue("stale", out text) && string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
            return digestAuth;
        }

        private static readonly Regex parameterPattern = new Regex("([A-Za-z0-9_-]+)\\s*=\\s*(?:\"([^\"]*)\"|([^,\\s]*))");

        /// <summary>
        /// The name=value pairs of an auth header value; names are matched without regard to case
        /// and quoted values may hold commas.
        /// </summary>
        internal static Dictionary<string, string> Parameters(string value)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match match in parameterPattern.Matches(value ?? string.Empty))
            {
                parameters[match.Groups[1].Value] = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
            }
            return parameters;
        }
    }
}
