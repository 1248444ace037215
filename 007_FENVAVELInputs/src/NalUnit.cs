/*
 * Values match the five-bit H.264 NAL header types, and 99 marks any other.
 */
namespace FENVAVEL.Inputs
{
	public enum NalUnit
	{
		PFrame = 1,
		IFrame = 5,
		SEI = 6,
		SPS = 7,
		PPS = 8,
		AUD = 9,

		Unknown = 99,
	}
}
