/*
 * Builds a dictionary of the home-screen string resources for one culture. As in
 * GetConnectResource, the only input is the language name itself rather than a message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Fix.Jalvera.Quateza.Resources;
using System.Resources;

namespace ConejoCore.ServerCommands
{
    public class GetHomeResource : ServerCommandBase<Dictionary<String, String>>
    {
        public static ServerResponse<Dictionary<String, String>> Execute(String language)
        {
            try
            {
                var response = new ServerResponse<Dictionary<string, string>>();
                response.Success = true;

                // The resource set enumerates DictionaryEntry items, and tryParents true lets a
                // missing culture fall back to its parent. Each value is converted with ToString,
                // so a null resource value throws and yields a failed response.
                var resource = Fix.Jalvera.Quateza.Resources.HomeResources.ResourceManager.GetResourceSet(new CultureInfo(language), true, true).Cast<System.Collections.DictionaryEntry>();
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
