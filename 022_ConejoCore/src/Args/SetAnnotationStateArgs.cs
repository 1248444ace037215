/*
 * Carries an AnnotationState plus a flag saying whether it should be sent to clients.
 */
using System;
using Fix.Jalvera.Quateza.Common;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Annotations;

namespace ConejoCore.Args
{
	public class SetAnnotationStateArgs
	{
		public AnnotationState State
		{ 
			get; 
			set; 
		}

		public Boolean SendToClients
		{
			get;
			set;
		}
	}
}
