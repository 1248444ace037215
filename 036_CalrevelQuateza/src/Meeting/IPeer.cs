/*
 * A link to a remote peer. It sends commands with or without a typed reply callback, and registers
 * handlers for incoming commands. Some of those handlers answer through a responder action they
 * are given. Disconnected reports that the link has ended, and UnregisterAll drops the registered
 * handlers.
 */
using System;

namespace Calrevel.Quateza.Meeting
{
    public interface IPeer
    {
        event Action Disconnected;

        void Send(ICommand command);
        void Send<T>(ICommand<T> command);
        void Send<T>(ICommand command, Action<T> callback);
        void Send<TInput, TOutput>(ICommand<TInput> command, Action<TOutput> callback);

        void Register(ICommand command, Action callback);
        void Register<T>(ICommand<T> command, Action<T> callback);
        void RegisterAndRespond<T>(ICommand command, Action<Action<T>> callback);
        void RegisterAndRespond<TInput, TOutput>(ICommand<TInput> command, Action<TInput, Action<TOutput>> callback);

        void UnregisterAll();
    }
}
