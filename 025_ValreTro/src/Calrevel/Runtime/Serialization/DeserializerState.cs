namespace Calrevel.Runtime.Serialization
{
	/// <summary>
	/// State of one deserialize pass: the known type information.
	/// </summary>
	public class DeserializerState : SerializationState
	{
	}
}
