// Stand-in for the native globals of 011 (FENVAVEL.Inputs.Airplay.Server.Mirroring360.API): the thunks through
// which WrappedM360ObserverDriver raises the receiver SDK's callbacks on a native WrappedM360Observer, and
// the release of the blocks it hands them. The observer bridge is not here (see WrappedM360Observer.cs), so
// each callback ends at the thunk.
public static unsafe partial class Module1
{
	public static void onDevicePKGenerated(WrappedM360Observer* observer, byte* keyPair)
	{
	}

	public static void onMirrorRawCodec(WrappedM360Observer* observer, int mirrorObject, sbyte* data, uint length, MirrorRotateStatus rotateStatus)
	{
	}

	public static void onMirrorRawData(WrappedM360Observer* observer, int mirrorObject, sbyte* data, uint length, ulong timestampMs)
	{
	}

	public static void onMirrorBlackFrame(WrappedM360Observer* observer, int mirrorObject)
	{
	}

	public static void onAudioData(WrappedM360Observer* observer, int audioObject, sbyte* data, uint length, ulong timestampMs)
	{
	}

	public static void onAudioVolumeChanged(WrappedM360Observer* observer, int audioObject, float volume)
	{
	}

	public static void onVideoSeek(WrappedM360Observer* observer, int videoObject, double seekPositionInSeconds)
	{
	}

	public static void onVideoSetRate(WrappedM360Observer* observer, int videoObject, double playbackRate)
	{
	}

	/// <summary>Frees a block made by the driver's MakeData.</summary>
	public static void Deallocate(void* block)
	{
		delete(block);
	}
}
