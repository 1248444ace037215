/*
 * Command base whose Name prefixes the message names that peers send and register on. ToString
 * returns Name for logs.
 */
namespace Calrevel.Quateza.Meeting.Command
{
    public class CommandBase: ICommand
    {
        public string Name
        {
            get;
            set;
        }
        protected CommandBase(string name) 
        {
            Name = name;
        }

        override public string ToString()
        {
            return Name;
        }
    }
}
