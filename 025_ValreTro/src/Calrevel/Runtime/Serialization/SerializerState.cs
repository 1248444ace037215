using System.Xml;

namespace Calrevel.Runtime.Serialization
{
	/// <summary>
	/// State of one serialize pass: the writer the elements go to and the known type information.
	/// </summary>
	public class SerializerState : SerializationState
	{
		public SerializerState(XmlTextWriter writer)
		{
			Writer = writer;
		}

		public XmlTextWriter Writer { get; private set; }
	}
}
