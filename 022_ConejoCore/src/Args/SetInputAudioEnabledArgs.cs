/*
 * ToggleAudio deserializes this from JSON to get an input's Guid and its audio flag.
 */
using System;
using Fix.Jalvera.Quateza;

namespace ConejoCore.Args
{
	public class SetInputAudioEnabledArgs
	{
		public Guid InputID
		{ 
			get;
			set; 
		}

		public bool IsAudioEnabled
		{
			get;
			set;
		}
	}
}
