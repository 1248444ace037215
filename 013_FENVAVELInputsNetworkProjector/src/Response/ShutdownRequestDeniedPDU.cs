/*
 * Marks a shutdown-denied data PDU: FromResponse copies the parsed headers and reads nothing more
 * from the payload.
 */
namespace FENVAVEL.Inputs.NetworkProjector.Response
{
    public class ShutdownRequestDeniedPDU : Response
    {
        private ShutdownRequestDeniedPDU(Response r) : base(r) { }

        public static ShutdownRequestDeniedPDU FromResponse(Response r)
        {
            return new ShutdownRequestDeniedPDU(r);
        }
    }
}
