/*
 * Two-value state telling whether annotation sharing is off or on.
 */
namespace FENVAVEL.Meeting
{
    public enum AnnotationSharingState
    {
        Off,
        On
    }
}
