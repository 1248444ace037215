namespace ValreTro.Net.Rtsp.Response
{
    /// <summary>
    /// Basic login values: the realm of a "Basic realm=..." challenge.
    /// </summary>
    public class RtspBasicAuth
    {
        public string Realm { get; set; }

        /// <summary>
        /// Reads a "Basic ..." header value. Only a realm parameter is kept; the credentials of an
        /// Authorization header are not.
        /// </summary>
        public static RtspBasicAuth FromString(string value)
        {
            RtspBasicAuth basicAuth = new RtspBasicAuth();
            RtspDigestAuth.Parameters(value).TryGetValue("realm", out string realm);
            basicAuth.Realm = realm;
            return basicAuth;
        }
    }
}
