using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web.Security;
using log4net;
using Microsoft.Owin.Security.OAuth;

namespace EPiServer.Integration.Providers
{
    public class MembershipAuthorizationServerProvider : OAuthAuthorizationServerProvider
    {
        public static readonly string ClaimType_FormsTicket = "formsticket";

        static readonly TimeSpan _formsAuthenticationTicketTimeoutPadding = TimeSpan.FromMinutes(1);
        static readonly ILog _log = LogManager.GetLogger(typeof(MembershipAuthorizationServerProvider));

        public override Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            // Simple uses the default, allowing any client to authenticate.
            // To be more customized make sure to make a call to context.Validate() or context.Rejected() appropriately.
            // This will also be where one can "Unrestrict" the usage of the refresh token.
            // Most likely this will not be used for our process, but something to keep in mind.
            // This is a grant type validation check, which we do not need.
            context.Validated();

            return Completed();
        }

        public override Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            // Authorization and Cookie headers are left out so credentials and session data stay
            // out of the log.
            _log.Info(string.Format("Authentication Request: {0}",
                string.Join(", ",
                context.Request.Headers
                                .Where(h => !IsSensitiveHeader(h.Key))
                                .Select(h => h.Key + ":" + string.Join(", ", h.Value))
                                .ToArray())));

            // Only the user name and password are checked; every client passes
            // ValidateClientAuthentication.
            if (Membership.ValidateUser(context.UserName, context.Password))
            {
                // compute the token expiration the same way OwinContext.Authentication.SignIn does
                var utcNow = DateTime.Now;
                // The access token lifetime comes from the same setting the OAuth server uses.
                var valid = utcNow + Startup.GetIntegrationTokenTimeout();
                // Example: a 60 minute token gets a forms ticket valid 61 minutes, so the ticket
                // still holds while the token is accepted.
                var authenticationTicketTimeout = valid + _formsAuthenticationTicketTimeoutPadding;  // add a padding to avoid invalidating the authenticationTicket before the access token

                // generate a forms authentication ticket for compatibility with traditional membership logic
                var formsTicket = new FormsAuthenticationTicket(
                    version: 2,
                    name: context.UserName,
                    issueDate: utcNow,
                    expiration: authenticationTicketTimeout,
                    isPersistent: true,
                    userData: string.Empty);

                // The ticket is encrypted with the application's forms authentication keys, so
                // only an application sharing them can read the claim.
                var encryptedFormsTicket = FormsAuthentication.Encrypt(formsTicket);

                // include the encrypted forms ticket in the identity as an extra custom claim
                var identity = new ClaimsIdentity(context.Options.AuthenticationType);
                identity.AddClaim(new Claim(ClaimType_FormsTicket, encryptedFormsTicket));

                context.Validated(identity);
            }
            else
            {
                _log.Warn(string.Format("Failed Authentication Request: {0}",
                    string.Join(", ",
                                context.Request.Headers
                                       .Where(h => !IsSensitiveHeader(h.Key))
                                       .Select(h => h.Key + ":" + string.Join(", ", h.Value))
                                       .ToArray())));

                context.Rejected();
            }

            return Completed();
        }

        static bool IsSensitiveHeader(string name)
        {
            return string.Equals(name, "Authorization", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Cookie", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns an already completed task, since nothing in this provider awaits.
        /// </summary>
        private static Task Completed() {
            var tcs = new TaskCompletionSource<object>();
            tcs.SetResult(null);
            return tcs.Task;
        }
    }
}
