namespace ConejoCore
{
	/// <summary>
	/// One stored image as sent by GetAllThumbnails: Id is the image's file path, Type its format
	/// (for example "jpeg") and Data the encoded bytes. The constructor's parameter names match the
	/// properties so the JSON reply reads back into this type.
	/// </summary>
	public class ImageData
	{
		public string Id { get; private set; }

		public string Type { get; private set; }

		public byte[] Data { get; private set; }

		public ImageData(string id, string type, byte[] data)
		{
			Id = id;
			Type = type;
			Data = data;
		}
	}
}
