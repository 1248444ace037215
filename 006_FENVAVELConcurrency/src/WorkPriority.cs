/*
 * Three levels used as keys; each active object creates one queue per value.
 */
namespace FENVAVEL.Concurrency
{
    public enum WorkPriority
    {
        Low,
        Medium,
        High
    }
}
