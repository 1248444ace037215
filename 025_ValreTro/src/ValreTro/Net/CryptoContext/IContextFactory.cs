using System;

namespace ValreTro.Net.CryptoContext
{
	/// <summary>
	/// Makes the cryptographic context named by the crypto suite of an SDP "a=crypto" attribute.
	/// </summary>
	public interface IContextFactory
	{
		/// <summary>
		/// The crypto suite name the factory answers to (second field of the crypto attribute).
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Makes a context from the master key and salt and the crypto attribute's fields.
		/// </summary>
		IContext Make(byte[] masterKey, byte[] masterSalt, UInt16 rocTransmissionRate, string[] sdp);
	}
}
