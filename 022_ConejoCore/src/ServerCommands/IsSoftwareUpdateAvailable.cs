/*
 * Asks the software updater whether an update is available and returns its
 * IsSoftwareUpdateAvaliableArgs result in a successful response. It takes no message, and an
 * exception from the updater is logged and returned as Success false.
 */
using System;
using ConejoCore.Args;

namespace ConejoCore.ServerCommands
{
    public class IsSoftwareUpdateAvailable : ServerCommandBase<IsSoftwareUpdateAvaliableArgs>
    {
        public static ServerResponse<IsSoftwareUpdateAvaliableArgs> Execute(ISoftwareUpdater softwareUpdater)
        {
            try
            {
                var response = new ServerResponse<IsSoftwareUpdateAvaliableArgs>();
                response.Success = true;

                response.Response = softwareUpdater.IsSoftwareUpdateAvailable();

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
