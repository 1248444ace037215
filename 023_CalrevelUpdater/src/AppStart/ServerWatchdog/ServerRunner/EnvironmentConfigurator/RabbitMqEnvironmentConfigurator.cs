/*
 * Prepares the local RabbitMQ broker by running rabbitmqctl.bat commands. Setup first replaces the
 * service user's Erlang cookie with the one under C:\Windows, keeping the previous file as ".old".
 * It then deletes the guest user and recreates the configured messaging user with configure, write
 * and read permissions on everything and the administrator tag. Each command's result is logged,
 * not checked. Teardown does nothing.
 */
using System;
using System.Diagnostics;
using Calrevel.Messaging;
using Calrevel.Sys;
using Calrevel.Sys.Console;

namespace Calrevel.Updater.AppStart.ServerWatchdog.ServerRunner.EnvironmentConfigurator
{
   internal class RabbitMqEnvironmentConfigurator : IEnvironmentConfigurator
   {
      private readonly IConsoleRunner _consoleRunner;
      private readonly IFileIO _fileIo;

      const string CtlBat = "C:\\Program Files (x86)\\RabbitMQ Server\\rabbitmq_server-3.3.1\\sbin\\rabbitmqctl.bat";

      private static void Log(string formattedString, params object[] args)
      {
         DefaultAppStart.Log(EventLogEntryType.Information, formattedString, args);
      }


      public RabbitMqEnvironmentConfigurator(IConsoleRunner consoleRunner, IFileIO fileIo)
      {
         _consoleRunner = consoleRunner;
         _fileIo = fileIo;
      }


      public void SetupEnvironment()
      {
         EnsureUserCookieMatchesServerCookie();

         // remove the guest user
         // add in the user name and password we use
         // give permissions to that user

         RemoveUser("guest");
         AddUser(Config.MessageUser, Config.MessagePassword);
      }

      public void TearDownEnvironment()
      {
      }

      private void AddUser(string user, string password)
      {
         // Deleting first lets add_user succeed when the user already exists from an earlier run.
         RemoveUser(user);
         RunHidingSecret(password, "add_user {0} {1}", user, password);
         // The three ".*" patterns grant configure, write and read on all resources.
         Run("set_permissions {0} \".*\" \".*\" \".*\"", user);
         Run("set_user_tags {0} administrator", user);
      }

      private void RemoveUser(string user)
      {
         Run("delete_user {0}", user);
      }

      private void Run(string formattedString, params object[] args)
      {
         RunHidingSecret(null, formattedString, args);
      }

      private void RunHidingSecret(string secret, string formattedString, params object[] args)
      {
         var argsString = String.Format(formattedString, args);
         // Masks every occurrence of the secret in the logged text only. For example, "add_user u
         // pw" is logged as "add_user u ****", while the real string is what gets executed.
         var logString = String.IsNullOrEmpty(secret) ? argsString : argsString.Replace(secret, "****");
         Log("RabbitMQ: Running: {0}", logString);
         var result = _consoleRunner.Run(CtlBat, argsString);
         Log("RabbitMQ: Result: {0}", result);
      }
      
      private void EnsureUserCookieMatchesServerCookie()
      {
         try
         {
            var currentHome = @"C:\Users\ServiceUser\.erlang.cookie";
            var homeOld = string.Format("{0}.old", currentHome);

            // Clears the old backup first so the following Move has a free destination.
            _fileIo.Delete(homeOld);

            if (_fileIo.DoesFileExist(currentHome))
            {
               _fileIo.Move(currentHome, homeOld);
            }

            _fileIo.Copy(@"C:\Windows\.erlang.cookie", @"C:\Users\ServiceUser\.erlang.cookie");
         }
         catch (System.Exception ex)
         {
            Log("Error copying RabbitMQ cookie: {0}", ex.Message);
         }
      }
   }
}
