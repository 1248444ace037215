/*
 * Declares registering and unregistering named message handlers, with or without a typed payload.
 */
using System;

namespace ConejoCore
{
	public interface IDirectServer
	{
		void Register(string messageName, Action work);

		void Register<T>(string messageName, Action<T> work);

		void Unregister(string messageName);
	}
}
