/*
 * Defines the envelope each command returns: a success flag, a result code, an error text and a
 * typed payload.
 */
namespace ConejoCore.ServerCommands
{
    // ServerResponseResult is defined once, in ServerResponseResult.cs (the fuller copy).

    public class ServerResponse<T>
    {
        public bool Success { get; set; }
        public ServerResponseResult Result { get; set; }
        public string ErrorMessage { get; set; }
        public T Response { get; set; }

        public ServerResponse()
        {
            // Success defaults to true, so commands that never set it still report success.
            Success = true;
            Result = ServerResponseResult.None;
        }

        public override string ToString()
        {
            if (Success)
                return string.Format( "Success: {0}", Response );

            return string.Format( "Error: {0}", ErrorMessage );
        }
    }
}
