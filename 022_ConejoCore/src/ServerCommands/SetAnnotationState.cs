/*
 * Deserializes an annotation state from the JSON message and assigns it to the whiteboard.
 */
using System;
using Fix.Jalvera.Quateza.Common;
using Newtonsoft.Json;

namespace ConejoCore.ServerCommands
{
    public class SetAnnotationState : ServerCommandBase<Boolean>
    {
        public static ServerResponse<Boolean> Execute(IWhiteboard whiteboard, String message)
        {
            try
            {
                // Bad JSON throws here, before the whiteboard changes. On success Response is left
                // at its false default, so only Success signals the outcome.
                var state = JsonConvert.DeserializeObject<AnnotationState>(message);

                var response = new ServerResponse<Boolean>();
                response.Success = true;
                whiteboard.AnnotationState = state;
                
                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
