using System;
using System.Web.Http;
using EPiServer.Integration.Configuration;
using EPiServer.Integration.Models;
using EPiServer.Integration.Util;

namespace EPiServer.Integration.Controllers
{
    /// <summary>
    /// Version API
    /// </summary>
    [RoutePrefix("episerverapi")]
    public class VersionController : ApiController
    {
        /// <summary>
        /// A public mutable static, so whatever it holds is what every caller of the version
        /// endpoint sees.
        /// </summary>
        public static ApiVersion CurrentApiVersion = new ApiVersion("EPiServer.Integration.Core", "Alpha 0.6");
        private static readonly ApiCallLogger _logger = new ApiCallLogger(typeof(VersionController));

        /// <summary>
        /// Initializes a new instance of the <see cref="VersionController" /> class.
        /// </summary>
        /// <remarks>
        /// Empty as for our functionality we don't need any members to operate.
        /// </remarks>
        public VersionController()
        {
            // This controller has neither [Authorize] nor [RequireHttps], so the version can be
            // read without credentials.
            _logger.Logger.Debug(string.Format("Constructing {0}.", typeof(VersionController).AssemblyQualifiedName));
        }

        /// <summary>
        /// Gets the API version. API method to get the version of our module on the EPiServer instance.
        /// Useful for seeing 'wheres and whats' on the instance
        /// </summary>
        /// <returns>Returns a 200 OK with the version object as the body</returns>
        [Route("version", Name = "GetApiVersion")]
        [HttpGet]        
        public virtual ApiVersion GetApiVersion()
        {
            _logger.LogGet(nameof(GetApiVersion), Request);      
            // The same instance is returned on every call.
            return CurrentApiVersion;
        }
    }
}
