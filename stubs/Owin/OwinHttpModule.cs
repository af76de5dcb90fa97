// Stands in for Microsoft.Owin.Host.SystemWeb: the IHttpModule that runs the OWIN startup once and the middleware on every request, and HttpContext.GetOwinContext().
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using System.Web;
using Microsoft.Owin;
using Owin;

namespace Microsoft.Owin.Host.SystemWeb
{
    public sealed class OwinHttpModule : IHttpModule
    {
        internal const string ContextKey = "owin.Context";
        private static readonly object _lock = new object();
        private static List<OwinMiddleware> _pipeline;

        /// <summary>
        /// By default, Katana runs its pipeline at PreHandlerExecute unless stage markers move it
        /// earlier. This stub always runs every middleware at AuthenticateRequest.
        /// </summary>
        public void Init(HttpApplication application)
        {
            EnsureStarted();
            application.BeginRequest += (sender, e) =>
                application.Context.Items[ContextKey] = new OwinContext(application.Context);
            // The authentication middleware must have run before AuthorizeRequest, so the whole pipeline runs here.
            application.AuthenticateRequest += (sender, e) => RunPipeline(application);
        }

        private static void EnsureStarted()
        {
            lock (_lock)
            {
                if (_pipeline != null)
                {
                    return;
                }
                // Only this appSetting is read. Katana can also find the startup class through the
                // OwinStartup attribute or a class named Startup.
                var startupName = ConfigurationManager.AppSettings["owin:appStartup"];
                if (string.IsNullOrEmpty(startupName))
                {
                    throw new ConfigurationErrorsException("The appSetting 'owin:appStartup' naming the OWIN startup class is missing.");
                }
                var startupType = Type.GetType(startupName, true);
                var configuration = startupType.GetMethod("Configuration", BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null, new[] { typeof(IAppBuilder) }, null);
                if (configuration == null)
                {
                    throw new ConfigurationErrorsException($"{startupType.FullName} has no method Configuration(IAppBuilder).");
                }
                var builder = new AppBuilder();
                configuration.Invoke(configuration.IsStatic ? null : Activator.CreateInstance(startupType), new object[] { builder });
                _pipeline = builder.Middleware;
            }
        }

        private static void RunPipeline(HttpApplication application)
        {
            var context = application.Context.GetOwinContext();
            foreach (var middleware in _pipeline)
            {
                if (middleware.Invoke(context))
                {
                    application.CompleteRequest();
                    return;
                }
            }
        }

        public void Dispose()
        {
        }
    }
}

namespace System.Web
{
    public static class HttpContextExtensions
    {
        public static IOwinContext GetOwinContext(this HttpContext context)
        {
            var owinContext = context.Items[Microsoft.Owin.Host.SystemWeb.OwinHttpModule.ContextKey] as IOwinContext;
            if (owinContext == null)
            {
                throw new InvalidOperationException("No OWIN context was found for this request; is the OWIN host module registered?");
            }
            return owinContext;
        }
    }
}
