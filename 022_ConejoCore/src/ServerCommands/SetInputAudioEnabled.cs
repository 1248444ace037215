/*
 * Enables or disables audio for one input, taking the input ID and flag from a JSON message, and
 * returns the server's boolean result.
 */
using System;
using ConejoCore.Args;
using Fix.Jalvera.Quateza;
using Newtonsoft.Json;

namespace ConejoCore.ServerCommands
{
   public class SetInputAudioEnabled : ServerCommandBase<bool>
   {
       public static ServerResponse<bool> Execute( IQuatezaServer server, String message )
       {
           try
           {
               var args = JsonConvert.DeserializeObject<SetInputAudioEnabledArgs>( message );

               var response = new ServerResponse<bool>();
               response.Success = true;
               var task = server.SetInputAudioEnabled( args.InputID, args.IsAudioEnabled );
               // Wait blocks this thread until the task finishes. A fault surfaces as an
               // AggregateException, so ErrorMessage carries its message rather than the inner
               // one.
               task.Wait();

               response.Response = task.Result;

               return response;
           }
           catch( Exception e )
           {
               return HandleEx( e );
           }
       }
   }
}
