/*
 * Bridges an OWIN cookie sign-in into the ASP.NET user. Once Init registers the handler, it runs
 * on each AuthorizeRequest. When no named user is set yet, it looks in the OWIN authentication
 * user for a single forms-ticket claim. It decrypts that claim into a forms ticket and wraps it in
 * a principal with no roles. That principal is set on both the HttpContext and the current thread.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using EPiServer.Integration.Providers;
using log4net;
using Microsoft.Owin;
using Microsoft.Owin.Security;

namespace EPiServer.Integration
{
	/// <summary>
	/// Translates authorization from Owin global cookie middleware
	/// (OAuth and Forms token based) to ASP.Net authorization context
	/// </summary>
	public sealed class IntegrationAuthorizationModule : IHttpModule
	{
		/// <summary>
		/// Shared empty role list, so the principal built below carries only the forms identity.
		/// </summary>
		private static readonly string[] _noRoles = Enumerable.Empty<string>() as string[] ?? new string[0];
		private static readonly ILog _log = LogManager.GetLogger(typeof(IntegrationAuthorizationModule));

		public void Init(HttpApplication context)
		{
			_log.Info(string.Format("Initializing integrated authorization in {0}.", typeof(IntegrationAuthorizationModule).AssemblyQualifiedName));
			context.AuthorizeRequest += this.AuthorizeOAuthToForms;
		}

		private void AuthorizeOAuthToForms(object sender, EventArgs e)
		{
			// A request that already has a named user is left untouched; only anonymous or
			// nameless users are translated.
			if (HttpContext.Current.User == null
				|| HttpContext.Current.User.Identity == null
				|| string.IsNullOrEmpty(HttpContext.Current.User.Identity.Name))
			{
				var authentication = HttpContext.Current.GetOwinContext().Authentication;
				if (authentication.User != null)
				{
					// copy FormsTicket over to forms ticket
					// the claim is added by AddFormsAuthentication
					string encodedTicket = authentication.User
						.FindAll(MembershipAuthorizationServerProvider.ClaimType_FormsTicket)
						.Select(claim => claim.Value)
						.SingleOrDefault();
					// SingleOrDefault yields null when there is no such claim and throws when
					// there is more than one.
					if (encodedTicket != null)
					{
						FormsAuthenticationTicket ticket = FormsAuthentication.Decrypt(encodedTicket);
						FormsIdentity identity = new FormsIdentity(ticket);
						GenericPrincipal principal = new GenericPrincipal(identity, _noRoles);
						HttpContext.Current.User = principal;
						// The thread principal is set too, so code that reads
						// Thread.CurrentPrincipal sees the same user as HttpContext.
						System.Threading.Thread.CurrentPrincipal = principal;
					}
				}
			}
		}

		public void Dispose()
		{
		}
	}
}
