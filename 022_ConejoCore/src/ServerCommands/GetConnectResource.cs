/*
 * Turns the connect-screen string resources for a requested culture into a key/value dictionary
 * and returns it, so a client can localize that screen with one call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Fix.Jalvera.Quateza.Resources;
using System.Resources;

namespace ConejoCore.ServerCommands
{
    // Request: language
    public class GetConnectResource : ServerCommandBase<Dictionary<String, String>>
    {
        public static ServerResponse<Dictionary<String, String>> Execute(String language)
        {
            try
            {
                var response = new ServerResponse<Dictionary<string, string>>();
                response.Success = true;

                // Passing true for both flags loads the set if needed and falls back to a parent
                // culture. An unknown culture name makes the CultureInfo constructor throw, which
                // HandleEx reports as a failed response.
                var resource = ConnectResources.ResourceManager.GetResourceSet(new CultureInfo(language), true, true).Cast<System.Collections.DictionaryEntry>();
                Dictionary<String, String> langResource = resource.ToDictionary(e => e.Key.ToString(), e => e.Value.ToString());
                response.Response = langResource;

                return response;
            }
            catch (Exception e)
            {
                return HandleEx(e);
            }
        }
    }
}
