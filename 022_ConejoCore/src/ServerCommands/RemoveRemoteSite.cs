using System;
using Fix.Jalvera.Quateza.Common;

namespace ConejoCore.ServerCommands
{
    // This command removes a remote site from the address book.
    // Message is an id (string) -- see GetRemoteSites -- RemoteSite.ID.
    //
    public class RemoveRemoteSite : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(IIxrinixAddressBookManager addressBookManager, String message)
        {
            try
            {
                // Quotes are stripped so that a JSON-encoded string ID also parses. Invalid or
                // null input throws before anything is removed.
                var id = Guid.Parse(message.Replace("\"", ""));

                var response = new ServerResponse<bool>();
                response.Success = true;

                addressBookManager.Remove(id);
                response.Response = true;

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
