// Stands in for the native video-conference ("stitch") encoder pipeline (VideoConfPipeline : IPipeline,
// 033); its IPipeline part comes first, so a VideoConfPipeline* is also an IPipeline*.
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public unsafe struct VideoConfPipeline
{
	public IPipeline m_pipeline;

	/// <summary>Constructs the pipeline in place (the native constructor for normal mode).</summary>
	public static VideoConfPipeline* VideoConfPipelineNormal(VideoConfPipeline* storage)
	{
		*storage = new VideoConfPipeline();
		return storage;
	}
}
