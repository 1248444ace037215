using System;

namespace ValreTro.Net.CryptoContext
{
	/// <summary>
	/// A provider of SRTP contexts.  Clients can use this to create an outbound SRTP context
	/// and a list of inbound SRTP contexts.  Each factory produces a different type of 
	/// cryptographic context.
	/// </summary>
	public abstract class ContextFactoryBase : IContextFactory
	{
		#region Constants / Statics

		/// <summary>
		/// CRYPTO keyword.
		/// </summary>
		protected const string crypto = "crypto";

		/// <summary>
		/// INLINE keyword.
		/// </summary>
		protected const string inline = "inline";

		/// <summary>
		/// KDR keyword.
		/// </summary>
		protected const string kdr = "kdr";
		
		/// <summary>
		/// The default master key lifetime.
		/// </summary>
		protected static readonly UInt16 defaultMasterKeyLifetime = 48;

		/// <summary>
		/// The default session key derivation rate.
		/// </summary>
		protected static readonly UInt16 defaultSessionKeyDerivationRate = 0;

		#endregion

		#region Public and Protected Properties

		/// <summary>
		/// A unique identifier.
		/// </summary>
		public string Name
		{
			get;
			private set;
		}

		#endregion
		
		#region Constructors / Initialization
		
		/// <summary>
		/// Constructs the factory with its key.
		/// </summary>
		/// <param name="name">A unique identifier for the factory.</param>
		public ContextFactoryBase(string name)
		{
			// The name is not checked for null or uniqueness here.
			Name = name;
		}
		
		#endregion

		#region Public Methods
		
		/// <summary>
		/// Makes an SRTPContext using the parameters.
		/// </summary>
		/// <param name="masterKey">The master key.</param>
		/// <param name="masterSalt">The master salt.</param>
		/// <param name="rocTransmissionRate">The ROC transmission rate.</param>
		/// <param name="sdp">The SDP parameters.</param>
		/// <returns>An SRTPContext.</returns>
		public abstract IContext Make(byte[] masterKey, byte[] masterSalt, UInt16 rocTransmissionRate, string[] sdp);

		#endregion
		#region Protected Methods
		
		/// <summary>
		/// This method consumes a set of SRTP parameters and finds the
		/// the master key lifetime.
		/// </summary>
		/// <param name="parms">An SRTP parameter list.</param>
		/// <returns>The master key lifetime parameter if available.</returns>
		protected UInt16 ParseMasterKeyLifeTime(string[] parms)
		{
			// The first parameter containing "inline" with a usable pipe/caret shape wins. Later
			// ones are never read.
			foreach (string param in parms)
			{
				if (param.Contains(inline))
				{
					string[] pair = param.Split('|');
					if (pair.Length >= 2)
					{
						string[] l = pair[1].Split('^');
						if (l.Length == 2)
						{
							// Only the second '^'-separated field of the first inline value
							// counts, so "a^b" gives b as the lifetime. Values with one or three
							// fields are skipped, and a non-numeric or out-of-range field throws.
							return Convert.ToUInt16(l[1]);
						}
					}
				}
			}
			// Reached when no parameter matches, including an empty list. The result is then 48.
			return defaultMasterKeyLifetime;
		}

		/// <summary>
		/// This method consumes a set of SRTP parameters and finds the KDR.
		/// </summary>
		/// <param name="parms">An SRTP parameter list.</param>
		/// <returns>The KDR parameter if available.</returns>
		protected UInt64 ParseKDR(string[] parms)
		{
			foreach (string param in parms)
			{
				// This is a substring match in any letter case (Sdp() writes "KDR="), so any parameter
				// containing "kdr" anywhere is tried.
				if (param.IndexOf(kdr, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					string[] kdrs = param.Split('=');
					if (kdrs.Length == 2)
					{
						// Text after the single '=' must parse as an unsigned 64-bit number,
						// otherwise Convert throws. A value with a second '=' is skipped.
						return Convert.ToUInt64(kdrs[1]);
					}
				}
			}
			// With no kdr parameter the rate is 0.
			return defaultSessionKeyDerivationRate;
		}		
		#endregion
	}
}
