namespace FENVAVEL.Inputs
{
	public enum UbiPixelFormat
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

		/// <summary>
		/// Names the capture board, encoder and compositor callers use: the first five name the
		/// layouts above, the rest are codes of their own.
		/// </summary>
		RGB888 = RGB,
		RGB3 = RGB,
		BGR888 = BGR,
		RGBA8888 = RGBA,
		BGRA8888 = BGRA,
		NONE = -1,
		YUV422 = 13,
		YUV422_8bit_YUY2 = YUV422,
		YUV422dl = 14,
		RGBdl = 15,
		ARGB32 = 16,
		BGRX_32bpp_Linear = 17,
		JR420 = 18,
	}
}
