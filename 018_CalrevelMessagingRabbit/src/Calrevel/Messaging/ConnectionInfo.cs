/*
 * Immutable connection details for a broker endpoint: host, port and a secure flag. Equality
 * compares all three fields, and the hash is taken from the text form, so equal instances always
 * hash the same.
 */
namespace Calrevel.Messaging
{
    public class ConnectionInfo
    {
        public string Host { get; private set; }
        public int Port { get; private set; }
        public bool IsSecure { get; private set; }

        public ConnectionInfo(string host, int port, bool isSecure)
        {
            this.Host = host;
            this.Port = port;
            this.IsSecure = isSecure;
        }

        public override string ToString()
        {
            // For example, host "mq", port 5671, secure true gives "mq:5671 [SECURE]". A
            // non-secure endpoint has no suffix.
            return string.Format(
                "{0}:{1}{2}",
                this.Host,
                this.Port,
                this.IsSecure ? " [SECURE]" : "");
        }

        public override bool Equals(object obj)
        {
            var other = obj as ConnectionInfo;
            if (other == null)
            {
                return false;
            }

            return (this.Host == other.Host)
                && (this.Port == other.Port)
                && (this.IsSecure == other.IsSecure);
        }

        public override int GetHashCode()
        {
            // Equal fields give the same string, so this stays consistent with Equals.
            return this.ToString().GetHashCode();
        }
    }
}
