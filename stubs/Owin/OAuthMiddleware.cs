// Stands in for Katana's OAuth authorization server (password grant) and bearer authentication middleware, and their IAppBuilder extensions.
using System;
using System.Collections.Generic;
using System.Security.Claims;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;

namespace Microsoft.Owin.Security.OAuth
{
    // Answers POST requests to the token endpoint with grant_type=password.
    internal sealed class OAuthAuthorizationServerMiddleware : OwinMiddleware
    {
        private readonly OAuthAuthorizationServerOptions _options;

        public OAuthAuthorizationServerMiddleware(OAuthAuthorizationServerOptions options)
        {
            _options = options;
        }

        /// <summary>
        /// Returns bool and blocks on the provider's tasks, unlike Katana's middleware, whose
        /// Invoke returns a Task and calls the next component itself.
        /// </summary>
        public override bool Invoke(IOwinContext context)
        {
            var request = context.Request;
            if (request.Path != _options.TokenEndpointPath || (!_options.AllowInsecureHttp && !request.IsSecure))
            {
                return false;
            }
            if (!string.Equals(request.Method, "POST", StringComparison.OrdinalIgnoreCase))
            {
                return Error(context, "invalid_request");
            }

            var form = request.ReadForm();
            var clientContext = new OAuthValidateClientAuthenticationContext(context, _options);
            _options.Provider.ValidateClientAuthentication(clientContext).GetAwaiter().GetResult();
            if (!clientContext.IsValidated)
            {
                return Error(context, "invalid_client");
            }
            // Only the password grant is served. Katana's server also handles other grants, such
            // as client_credentials and refresh_token, through further provider methods.
            if (!string.Equals(form["grant_type"], "password", StringComparison.Ordinal))
            {
                return Error(context, "unsupported_grant_type");
            }

            var grantContext = new OAuthGrantResourceOwnerCredentialsContext(context, _options, form["username"], form["password"]);
            _options.Provider.GrantResourceOwnerCredentials(grantContext).GetAwaiter().GetResult();
            if (!grantContext.IsValidated)
            {
                return Error(context, "invalid_grant");
            }

            var issued = DateTimeOffset.UtcNow;
            var expires = issued + _options.AccessTokenExpireTimeSpan;
            var ticket = new AuthenticationTicket(grantContext.Identity, issued, expires);
            return Json(context, 200, new Dictionary<string, object>
            {
                { "access_token", TicketProtector.Protect(ticket) },
                { "token_type", "bearer" },
                { "expires_in", (long)(expires - issued).TotalSeconds }
            });
        }

        private static bool Error(IOwinContext context, string error)
        {
            return Json(context, 400, new Dictionary<string, object> { { "error", error } });
        }

        private static bool Json(IOwinContext context, int status, Dictionary<string, object> body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json;charset=UTF-8";
            context.Response.Write(JsonConvert.SerializeObject(body));
            return true;
        }
    }

    // Reads "Authorization: Bearer <token>" and makes the ticket's identity the request user while it has not expired.
    internal sealed class OAuthBearerAuthenticationMiddleware : OwinMiddleware
    {
        private const string Scheme = "Bearer ";

        public override bool Invoke(IOwinContext context)
        {
            var header = context.Request.Headers.Get("Authorization");
            if (header == null || !header.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            var ticket = TicketProtector.Unprotect(header.Substring(Scheme.Length).Trim());
            if (ticket != null && ticket.ExpiresUtc > DateTimeOffset.UtcNow)
            {
                context.Authentication.User = new ClaimsPrincipal(ticket.Identity);
            }
            return false;
        }
    }
}

namespace Owin
{
    public static class OAuthAuthorizationServerExtensions
    {
        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            return app.Use(new OAuthAuthorizationServerMiddleware(options));
        }
    }

    public static class OAuthBearerAuthenticationExtensions
    {
        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            // The options argument is ignored. Katana's bearer middleware takes its token format,
            // provider and authentication mode from it.
            return app.Use(new OAuthBearerAuthenticationMiddleware());
        }
    }
}
