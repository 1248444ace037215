/*
 * Adds a typed Data payload to a command. ToString gives "Name (Data)", so Name "X" with Data 5
 * gives "X (5)".
 */
namespace Calrevel.Quateza.Meeting.Command
{
	public class CommandBase<T> : CommandBase, ICommand<T>
	{
		public T Data { get; set; }

		protected CommandBase( string name ) : base( name ) { }

		public override string ToString()
		{
			return string.Format("{0} ({1})", base.ToString( ), Data);
		}
	}
}
