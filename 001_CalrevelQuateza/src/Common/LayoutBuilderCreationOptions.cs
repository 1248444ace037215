/*
 * Carries the inputs to LayoutBuilder.BuildLayouts. The defaults ask for one output, whiteboard
 * off and no remote meeting.
 */
namespace Calrevel.Quateza.Common
{
    public class LayoutBuilderCreationOptions
    {
        public int OutputCount { get; set; }

        public bool IsWhiteboardEnabled { get; set; }

        public bool IsInRemoteMeeting { get; set; }

        public LayoutBuilderCreationOptions(int outputCount = 1, bool isWhiteboardEnabled = false, bool isInRemoteMeeting = false)
        {
            OutputCount = outputCount;
            IsWhiteboardEnabled = isWhiteboardEnabled;
            IsInRemoteMeeting = isInRemoteMeeting;
        }
    }
}
