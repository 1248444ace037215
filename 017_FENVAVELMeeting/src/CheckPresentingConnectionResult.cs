/*
 * Three outcomes a presenter reports after checking a viewing connection.
 */
namespace FENVAVEL.Meeting
{
    public enum CheckPresentingConnectionResult
    {
        CantConnect,
        NotPresenting,
        Successful
    }
}
