/*
 * Exposes broker connection settings as static read-only properties: the host and both ports come
 * from application settings, while the user name and password are fixed strings.
 */
namespace Calrevel.Messaging
{
    public static class Config
    {
        public static string MessageHost { get { return Properties.Settings.Default.MessageHost; } }

        public static int MessagePort { get { return Properties.Settings.Default.MessagePort; } }

        public static int MessagePortSecure { get { return Properties.Settings.Default.MessagePortSecure; } }

        public static string MessageUser { get { return "<message-user>"; } }

        public static string MessagePassword { get { return "<message-password>"; } }
    }
}
