// Stands in for the native H.264 decoder's mode enum (028).
public enum decoder_mode
{
	DXVA
}
