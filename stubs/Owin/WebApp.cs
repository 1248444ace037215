// STAND-IN: Microsoft.Owin.Hosting.WebApp (package Microsoft.Owin.Hosting). Start listens on the
// URL ("http://*:8080" style) with System.Net.HttpListener and runs every request through the
// handlers the startup action registered, in order; a request no handler answers gets 404.
// Disposing the result stops listening.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            var appBuilder = new ListenerAppBuilder();
            startup(appBuilder);

            var listener = new HttpListener();
            listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            listener.Start();

            var server = new ListenerServer(listener, appBuilder.Handlers);
            server.Run();
            return server;
        }

        private class ListenerAppBuilder : IAppBuilder
        {
            public readonly List<Func<IOwinContext, Func<Task>, Task>> Handlers = new List<Func<IOwinContext, Func<Task>, Task>>();

            public IAppBuilder Use(object middleware, params object[] args)
            {
                var handler = middleware as Func<IOwinContext, Func<Task>, Task>;
                if (handler == null)
                    throw new NotSupportedException("Only Func<IOwinContext, Func<Task>, Task> middleware is supported.");
                Handlers.Add(handler);
                return this;
            }
        }

        private class ListenerServer : IDisposable
        {
            private readonly HttpListener _listener;
            private readonly List<Func<IOwinContext, Func<Task>, Task>> _handlers;

            public ListenerServer(HttpListener listener, List<Func<IOwinContext, Func<Task>, Task>> handlers)
            {
                _listener = listener;
                _handlers = handlers;
            }

            public void Run()
            {
                var thread = new Thread(() =>
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext context;
                        try
                        {
                            context = _listener.GetContext();
                        }
                        catch (Exception)
                        {
                            return;
                        }
                        Task.Run(() => Serve(context));
                    }
                });
                thread.IsBackground = true;
                thread.Start();
            }

            private async Task Serve(HttpListenerContext context)
            {
                try
                {
                    await Invoke(new OwinContext(context), 0);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
                }
            }

            private Task Invoke(IOwinContext context, int index)
            {
                if (index >= _handlers.Count)
                {
                    return NotFound(context);
                }
                return _handlers[index](context, () => Invoke(context, index + 1));
            }

            private static Task NotFound(IOwinContext context)
            {
                context.Response.StatusCode = 404;
                context.Response.ContentType = "text/plain";
                return context.Response.WriteAsync("Not found");
            }

            public void Dispose()
            {
                _listener.Close();
            }
        }
    }
}
