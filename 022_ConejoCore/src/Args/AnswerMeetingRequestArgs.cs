/*
 * Carries a request ID string and a boolean response.
 */
namespace ConejoCore.Args
{
	public class AnswerMeetingRequestArgs
	{
		public string requestID
		{
			get;
			set;
		}

		public bool response
		{
			get;
			set;
		}
	}
}
