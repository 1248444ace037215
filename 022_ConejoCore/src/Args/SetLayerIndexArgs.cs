/*
 * Three layer-ordering data holders: one names the layers by Guid, and two use integer positions
 * that SetLayerIndexByPosition and SwapLayers deserialize from JSON.
 */
using System;
using Fix.Jalvera.Quateza;

namespace ConejoCore.Args
{
	public class SetLayerIndexArgs
	{
		public Guid LayerToMoveID
		{
			get; 
			set;
		}
		public Guid NewLayerPositionID
		{
			get; 
			set;
		}
	}

	/// <summary>
	/// Unset ints default to 0, so a JSON message missing a field yields position 0.
	/// </summary>
	public class SetLayerIndexByPositionArgs
	{
		public int LayerToMove
		{
			get;
			set;
		}
		public int NewLayerPosition
		{
			get;
			set;
		}
	}

	public class SwapLayersArgs
	{
		public int FirstLayer
		{
			get;
			set;
		}

		public int SecondLayer
		{
			get;
			set;
		}
	}
}
