// STAND-IN: Owin.IAppBuilder (package Owin). The pipeline of middleware a web app is built from;
// here each middleware is a handler taking the request context and the next step.
using System;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        IAppBuilder Use(object middleware, params object[] args);
    }
}
