/*
 * Supplies the message name that DirectServer registers as a no-op heartbeat.
 */
namespace ConejoCore
{
	public static class DirectPing
	{


        public static string Name => "Ping";
	}
}
