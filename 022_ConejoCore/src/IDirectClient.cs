/*
 * Declares a client that pings, sends named messages with or without data, and signals
 * disconnection.
 */
using System;

namespace ConejoCore
{
	public interface IDirectClient
	{
		event Action Disconnected;

		#region Methods

		void Ping ();

		void SendMessage<T>(string messageType, T data);
		void SendMessage(string messageType);

		#endregion
	}
}
