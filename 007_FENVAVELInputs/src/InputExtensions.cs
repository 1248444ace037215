namespace FENVAVEL.Inputs
{
	public static class InputExtensions
	{
		/// <summary>
		/// Width over height of the input's resolution; 0 while the height is unknown (0).
		/// </summary>
		public static float AspectRatio(this IInput input)
		{
			var resolution = input.InputResolution;
			if (resolution.Height == 0)
				return 0f;
			return (float)resolution.Width / resolution.Height;
		}
	}
}
