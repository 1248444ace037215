using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxrinixExternalApi
{
    /// <summary>
    /// Delegate for commands being received.
    /// </summary>
    /// <returns>An awaitable task.</returns>
    public delegate Task<ExternalCommandResult> QuatezaCommandHandler(
        UserInstance systemUser, List<string> args, List<object> responseParameters);

    /// <summary>
    /// Result code a command handler returns and a response carries back to the client.
    /// </summary>
    public enum ExternalCommandResult
    {
        Success,
        Empty,
        InvalidCommand,
        InvalidArgCount,
        InvalidArgValue,
        Execution
    }

    /// <summary>
    /// Interface for a command processor to be used in conjunction with the CommandProcessorHost class.
    /// </summary>
    public interface ICommandProcessor
    {
        /// <summary>
        /// Raised for each response to send; the host expects the UserInstance from
        /// ProcessCharsAsync in the event's State.
        /// </summary>
        event ResponseEventHandler ResponseCreated;
        /// <summary>
        /// Returning false makes the host close the new client's socket.
        /// </summary>
        bool Startup();
        void Shutdown();
        byte[] BuildResponseString(ResponseEventArgs e);
        /// <summary>
        /// Receives raw bytes from one socket read, so a command may arrive split across calls or
        /// several may arrive in one call.
        /// </summary>
        Task ProcessCharsAsync(byte[] buffer, int startIndex, int length, UserInstance user);
    }

    public delegate void ResponseEventHandler(object sender, ResponseEventArgs e);
}
