/*
 * Reads every remote site from the address book held by the manager and returns them in a
 * successful response. The message is ignored.
 */
using System;
using System.Collections.Generic;
using Fix.Jalvera.Quateza.Common;
using Fix.RemoteSite;

namespace ConejoCore.ServerCommands
{
    // This command returns a list of RemoteSites.
    //
    public class GetRemoteSites : ServerCommandBase<List<RemoteSite>>
    {
        public static ServerResponse<List<RemoteSite>> Execute(IIxrinixAddressBookManager addressBookManager, String message)
        {
            try
            {
                var response = new ServerResponse<List<RemoteSite>>();
                response.Success = true;

                // If Book is null this line throws, and HandleEx turns that into a failed
                // response.
                response.Response = addressBookManager.Book.GetRemoteSites();

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
