/*
 * Checks a proposed site name, passed as the raw message, against the names already in the address
 * book.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fix.Jalvera.Quateza.Common;
using Fix.RemoteSite;

namespace ConejoCore.ServerCommands
{
    // This command determines whether or not an incoming request
    // is unique to the address book.
    //
    public class IsUniqueAddressBookEntry : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(IIxrinixAddressBookManager addressBookManager, String message)
        {
            try
            {
                var response = new ServerResponse<bool>();
                response.Success = true;

                List<RemoteSite> remoteSites = addressBookManager.Book.GetRemoteSites();
                // Equals is an ordinal, case-sensitive match, so "Lobby" counts as unique when
                // only "lobby" exists. An empty book yields true, and a site with a null Name
                // throws into HandleEx.
                response.Response = !remoteSites.Any(rs => rs.Name.Equals(message));

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
