/*
 * Configures OWIN so the application issues OAuth bearer tokens at /episerverapi/token and accepts
 * them on later requests. Configuration logs the start, takes the token lifetime from
 * GetIntegrationTokenTimeout, registers the authorization server with a
 * MembershipAuthorizationServerProvider, and then adds bearer authentication for the tokens it
 * issues.
 */
using System;
using System.Configuration;
using Microsoft.Owin;
using Microsoft.Owin.Security.OAuth;
using Owin;
using EPiServer.Integration.Providers;
using log4net;

namespace EPiServer.Integration
{
    public class Startup
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(Startup));

        public void Configuration(IAppBuilder app)
        {
            _log.Info($"Owin Startup process triggered on class {typeof (Startup).AssemblyQualifiedName}.");

            TimeSpan timeout = GetIntegrationTokenTimeout();
            
            // With insecure HTTP disallowed, the token endpoint accepts only requests made over
            // HTTPS.
            app.UseOAuthAuthorizationServer(new OAuthAuthorizationServerOptions
            {
                AllowInsecureHttp = false,
                TokenEndpointPath = new PathString("/episerverapi/token"),
                AccessTokenExpireTimeSpan = timeout,
                Provider = new MembershipAuthorizationServerProvider()
            });            
            app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions());
        }

        public static TimeSpan GetIntegrationTokenTimeout()
        {
            //default to 1 hour if we don't find an appsetting for it
            var timeout = TimeSpan.FromHours(1);
            if(!string.IsNullOrEmpty(ConfigurationManager.AppSettings["IntegrationTokenTimeout"]))
            {
                var configTimeout = 0;
                if (int.TryParse(ConfigurationManager.AppSettings["IntegrationTokenTimeout"], out configTimeout))
                {
                    // The setting counts whole minutes: 90 gives a 90-minute lifetime, 0 or a
                    // negative number is used as it stands, and text that does not parse as an
                    // integer keeps the one-hour default.
                    timeout = TimeSpan.FromMinutes(configTimeout);
                }
            }
            return timeout;
        }
    }
}
