// Stands in for the options and provider of Microsoft.Owin.Security.OAuth (authorization server and bearer authentication).
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>
    /// Katana's options also carry token formats, a refresh token provider and an authorize
    /// endpoint path, which this stub lacks.
    /// </summary>
    public class OAuthAuthorizationServerOptions
    {
        public bool AllowInsecureHttp { get; set; }
        public PathString TokenEndpointPath { get; set; }
        public TimeSpan AccessTokenExpireTimeSpan { get; set; } = TimeSpan.FromMinutes(20);
        public OAuthAuthorizationServerProvider Provider { get; set; } = new OAuthAuthorizationServerProvider();
        public string AuthenticationType { get; set; } = "Bearer";
    }

    // The defaults read the tokens this site's authorization server issues; nothing is configurable here.
    public class OAuthBearerAuthenticationOptions
    {
    }

    // By default no client and no resource owner is validated; the site overrides both steps.
    public class OAuthAuthorizationServerProvider
    {
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            return Task.FromResult(0);
        }

        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            return Task.FromResult(0);
        }
    }

    public abstract class OAuthValidatingContext
    {
        protected OAuthValidatingContext(IOwinContext context, OAuthAuthorizationServerOptions options)
        {
            OwinContext = context;
            Options = options;
        }

        public IOwinContext OwinContext { get; }
        public IOwinRequest Request => OwinContext.Request;
        public OAuthAuthorizationServerOptions Options { get; }
        public bool IsValidated { get; private set; }

        public bool Validated()
        {
            IsValidated = true;
            return true;
        }

        public void Rejected()
        {
            IsValidated = false;
        }
    }

    /// <summary>
    /// Unlike Katana's class, this context has no ClientId, TryGetBasicCredentials or
    /// TryGetFormCredentials, so an override cannot read client credentials through those helpers.
    /// </summary>
    public class OAuthValidateClientAuthenticationContext : OAuthValidatingContext
    {
        public OAuthValidateClientAuthenticationContext(IOwinContext context, OAuthAuthorizationServerOptions options)
            : base(context, options)
        {
        }
    }

    public class OAuthGrantResourceOwnerCredentialsContext : OAuthValidatingContext
    {
        public OAuthGrantResourceOwnerCredentialsContext(IOwinContext context, OAuthAuthorizationServerOptions options, string userName, string password)
            : base(context, options)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }
        public string Password { get; }
        public ClaimsIdentity Identity { get; private set; }

        public bool Validated(ClaimsIdentity identity)
        {
            Identity = identity;
            return identity != null && Validated();
        }
    }
}
