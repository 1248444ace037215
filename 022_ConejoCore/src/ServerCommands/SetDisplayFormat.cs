/*
 * Deserializes the JSON message into a FactoryOutputFormat and replies with Success and Response
 * both true. Malformed JSON instead throws and yields a failed response through HandleEx.
 */
using System;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Newtonsoft.Json;

namespace ConejoCore.ServerCommands
{
    public class SetDisplayFormat : ServerCommandBase<bool>
    {
        public static ServerResponse<bool> Execute(IQuatezaServer server, String message)
        {
            try
            {
                var format = JsonConvert.DeserializeObject<FactoryOutputFormat>(message);

                var response = new ServerResponse<bool>();
                response.Success = true;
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
