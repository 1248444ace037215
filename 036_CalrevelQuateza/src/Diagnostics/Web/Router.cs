/*
 * Dispatches OWIN requests to controllers by exact request path. Register stores a path predicate
 * with each controller. Configuration installs one middleware that tries the predicates in
 * registration order, hands the context to the first matching controller and passes unmatched
 * requests to the next middleware.
 */
using System;
using System.Collections.Generic;
using FENVAVEL.Logging;
using Microsoft.Owin;
using Owin;

namespace Calrevel.Quateza.Diagnostics.Web
{
    internal class Router
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(Router));

        private readonly List<Tuple<Func<IOwinContext, bool>, IController>> _controllers;

        public Router()
        {
            _controllers = new List<Tuple<Func<IOwinContext, bool>, IController>>();
        }

        public void Register(string path, IController controller)
        {
            _controllers.Add(new Tuple<Func<IOwinContext, bool>, IController>
                (env => env.Request.Path.Value == path, controller)
                );
        }

        public void Configuration(IAppBuilder appBuilder)
        {
            appBuilder.Use((env, next) =>
                {
                    Log.Trace("Request coming in for: {0}", env.Request.Path.Value);

                    try
                    {
                        foreach (var controller in _controllers)
                        {
                            if (!controller.Item1(env)) continue;

                            return controller.Item2.Handle(env);
                        }

                        return next();
                    }
                    catch (Exception ex)
                    {

                        Log.Error(ex, "Error loading page");
                        return env.Response.WriteAsync("Problem loading page...");
                    }
                    });
            
        }
    }
}
