/*
 * Supplies the shared error path for the static Execute commands, each of which derives from this
 * class with its own payload type.
 */
using FENVAVEL.Logging;
using System;

namespace ConejoCore.ServerCommands
{
    public class ServerCommandBase<T>
    {
        private static readonly TraceQueue Log = new TraceQueue( "ConejoCore.ServerCommands.ServerCommandBase" );

        private ServerResponse<T> Response { get; set; }

        protected ServerCommandBase()
        {
            Response = new ServerResponse<T>();
        }

        /// <summary>
        /// Logs the exception and builds a fresh response with Success false and ErrorMessage taken
        /// from ex.Message. Result keeps its None default.
        /// </summary>
        protected static ServerResponse<T> HandleEx( Exception ex )
        {
            Log.Error( ex, "ServerCommand exception" );

            var response = new ServerResponse<T>();
            response.Success = false;
            response.ErrorMessage = ex.Message;

            return response;
        }
    }
}
