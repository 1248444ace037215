/*
 * Names four outcomes for a server response: none, failed, successful, unknown command.
 */
namespace ConejoCore.ServerCommands
{
	public enum ServerResponseResult
	{
		None,
		Failed,
		Successful,
		UnknownCommand
	}
}
