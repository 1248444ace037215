/*
 * Declares registering callbacks keyed by MessageType, with or without an input value, and a
 * provider that turns a message string into a reply string.
 */
using FENVAVEL.Messages.RabbitMQ;
using System;

namespace ConejoCore
{
	public interface IJalveraServiceRegistrar
	{
		void Register<TInput, TReturn>(MessageType messageType, Func<TInput, TReturn> callback);
		void Register<TReturn>(MessageType messageType, Func<TReturn> callback);
	}

	public interface IJalveraServiceProvider
	{
		string Handle(MessageType messageType, string message);
	}
}
