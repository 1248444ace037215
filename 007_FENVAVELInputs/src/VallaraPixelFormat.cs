namespace FENVAVEL.Inputs
{
	public enum VallaraPixelFormat
	{
		/// <summary>
		/// The explicit values are not contiguous, so they are fixed codes and must not be
		/// renumbered.
		/// </summary>
		RGB = 0,
		BGR = 1,
		RGBA = 4,
		BGRA = 5,
		NV12 = 6,
		NV12_BGR = 7,
		RGB32NOALPHA = 8,
		RGB_CUSTOM_STRIDE = 10,
		YV12 = 12,
	}
}
