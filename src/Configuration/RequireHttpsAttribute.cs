/*
 * Rejects Web API requests whose URI scheme is not https with a 403 response and an "SSL Required"
 * reason phrase; HTTPS requests go on to the base authorization filter.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace EPiServer.Integration.Configuration
{
    public class RequireHttpsAttribute : AuthorizationFilterAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            if (actionContext == null)
            {
                throw new ArgumentNullException("actionContext");
            }

            if (actionContext.Request.RequestUri.Scheme != Uri.UriSchemeHttps)
            {
                HandleNonHttpsRequest(actionContext);
            }
            else
            {
                base.OnAuthorization(actionContext);
            }
        }

        /// <summary>
        /// Subclasses can override this to answer plain-HTTP requests differently; assigning
        /// Response here stops the action from running.
        /// </summary>
        protected virtual void HandleNonHttpsRequest(HttpActionContext actionContext)
        {
            actionContext.Response = new HttpResponseMessage(HttpStatusCode.Forbidden)
            {
                ReasonPhrase = "SSL Required"
            };
        }
    }
}
