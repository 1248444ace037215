/*
 * Parses a restart mode from the message and starts the restart on a background task.
 */
using System;
using System.Threading.Tasks;
using Fix.Jalvera.Quateza;

namespace ConejoCore.ServerCommands
{
    public class RequestSystemRestart : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(IQuatezaServer server, String message)
        {
            try
            {
                // Enum.Parse takes a member name or a number and is case-sensitive. An unknown
                // name throws before the restart starts.
                var mode = (RestartMode) Enum.Parse(typeof (RestartMode), message);

                var response = new ServerResponse<bool>();
                response.Success = true;
                response.Response = true;

                // The task is not awaited, so the reply returns true before the restart runs,
                // whatever its outcome.
                Task.Run(() => server.RequestSystemRestart(mode));

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
