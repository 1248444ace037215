/*
 * A named service menu entry that runs the Action supplied at construction whenever Run is called.
 */
using System;

namespace Calrevel.Quateza.ServiceMode.ServiceItem
{
    class ActionServiceItem : IServiceItem
    {
        public String ID { get; private set; }
        public String Name { get; private set; }
        Action Command { get; set; }

        public ActionServiceItem(String id, String name, Action command)
        {
            Name = name;
            ID = id;
            Command = command;
        }

        public void Run()
        {
            // Any exception from the action is passed on to the caller.
            // HardCodedServices.RunService catches and logs it.
            Command();
        }
    }
}
