/*
 * Starts components in the order given and stops them in reverse, logging each step. Startup halts
 * at the first throwing component and rethrows, leaving earlier ones started; shutdown continues
 * past failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENVAVEL.Logging;

namespace Calrevel.Quateza
{
    internal class ComponentManager
    {
        readonly List<IComponent> _components;

        private static readonly FENVAVEL.Logging.TraceQueue Log = new TraceQueue(typeof(ComponentManager));

        public ComponentManager(params IComponent[] components)
        {
            // Copies the params array into a private list, so AddComponent never writes to the
            // caller's array.
            _components = components.ToList();
        }

        public void AddComponent(IComponent component)
        {
            _components.Add(component);
        }

        public void StartupAllComponents()
        {
            foreach (var component in _components)
            {
                Log.Debug("Starting component: {0}", component.Name);
                try
                {
                    component.Start();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error starting component {0}. Throwing...", component.Name);
                    throw;
                }
            }
        }

        public void ShutdownAllComponents()
        {
            // The explicit type argument selects LINQ's Reverse, which yields a reversed sequence;
            // List.Reverse() would flip the list in place.
            foreach (var component in _components.Reverse<IComponent>())
            {
                Log.Trace("Stopping component: {0}", component.Name);
                try
                {
                    component.Stop();
                }
                catch (Exception ex)
                {
                    // Not rethrown, so one failing Stop still lets the remaining components stop.
                    Log.Error(ex, "Error stopping component {0}", component.Name);
                }
            }
        }
    }
}
