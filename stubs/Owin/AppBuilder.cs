// Stands in for Owin.IAppBuilder and the Katana app builder: collects the middleware that Startup registers.
using System.Collections.Generic;
using Microsoft.Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        IAppBuilder Use(OwinMiddleware middleware);
    }

    internal sealed class AppBuilder : IAppBuilder
    {
        public readonly List<OwinMiddleware> Middleware = new List<OwinMiddleware>();

        public IAppBuilder Use(OwinMiddleware middleware)
        {
            Middleware.Add(middleware);
            return this;
        }
    }
}
