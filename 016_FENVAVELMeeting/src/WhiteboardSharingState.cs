/*
 * Whiteboard sharing states, where None is kept separate from Off.
 */
namespace FENVAVEL.Meeting
{
    public enum WhiteboardSharingState
    {
        None,
        Off,
        On
    }
}
