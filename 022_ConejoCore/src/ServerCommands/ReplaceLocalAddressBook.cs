/*
 * Deserializes a JSON array of remote sites from the message and hands the whole list to the
 * manager to replace the address book. It answers true once that call returns.
 */
using System;
using System.Collections.Generic;
using Fix.Jalvera.Quateza.Common;
using Fix.RemoteSite;
using Newtonsoft.Json;

namespace ConejoCore.ServerCommands
{
    public class ReplaceLocalAddressBook : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(IIxrinixAddressBookManager addressBookManager, String message)
        {
            try
            {
                // Malformed JSON throws here, before ReplaceAddressBook is called, so the book is
                // not changed.
                var remoteSites = JsonConvert.DeserializeObject<List<RemoteSite>>(message);
                var response = new ServerResponse<bool>();
                response.Success = true;

                addressBookManager.ReplaceAddressBook(remoteSites);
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
