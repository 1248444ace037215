/*
 * Stores a name, set only in the constructor, and formats it for display in ToString.
 */
namespace Calrevel.Quateza.Meeting
{
	public class Connection
	{
		public string Name
		{
			get;
			private set;
		}

		/// <summary>
		/// Protected, so only derived types can create instances.
		/// </summary>
		protected Connection(string name)
		{
			this.Name = name;
		}

		public override string ToString()
		{
			return string.Format("Connection {0}", this.Name);
		}
	}
}
