/*
 * Reads the whiteboard's current annotation state and returns it in a successful response. The
 * message argument is ignored, and any exception from the property read becomes a failed response
 * through HandleEx.
 */
using System;
using Fix.Jalvera.Quateza.Common;

namespace ConejoCore.ServerCommands
{
    public class GetAnnotationState : ServerCommandBase<AnnotationState>
    {
        public static ServerResponse<AnnotationState> Execute(IWhiteboard whiteboard, String message)
        {
            try
            {
                var response = new ServerResponse<AnnotationState>();
                response.Success = true;
                response.Response = whiteboard.AnnotationState;

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
