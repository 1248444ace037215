using System;

namespace Calrevel.Quateza
{
    /// <summary>
    /// A named component made of a start and a stop action.
    /// </summary>
    internal class ComponentAdapter : IComponent
    {
        private readonly Action _start;
        private readonly Action _stop;

        public ComponentAdapter(string name, Action start, Action stop)
        {
            Name = name;
            _start = start;
            _stop = stop;
        }

        public string Name { get; private set; }

        public void Start()
        {
            _start();
        }

        public void Stop()
        {
            _stop();
        }
    }
}
