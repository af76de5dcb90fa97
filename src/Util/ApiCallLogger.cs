/*
 * Writes one info-level log line per API call, naming the HTTP verb, the called member, the client
 * IP and the request headers, with an optional parameter list. Each public Log method picks the
 * plain or the parameterized format. The formatting helpers gather the IP and the headers and mask
 * credential-carrying header values before anything is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Channels;
using System.Net.Http;
using log4net;

namespace EPiServer.Integration.Util
{
    internal class ApiCallLogger
    {
        private const string UnparameterizedMessageFormat = "{0} request to {1} from {2}, Headers: {3}.";
        /// <summary>
        /// Placeholder 4 holds the parameters and placeholder 3 the headers, so parameters print
        /// before headers even though they are passed after them.
        /// </summary>
        private const string ParameterMessageFormat = "{0} request to {1} from {2}, Parameters: {4}, Headers: {3}.";
        private const string UnknownIpAddressMessage = "unknown IP address";
        private const string RequestUnavailableMessage = "Request is unavailable";
        private const string MaskedHeaderValue = "***";
        /// <summary>
        /// Values of these headers are replaced with the mask; names are compared ignoring case.
        /// </summary>
        private static readonly string[] CredentialHeaderNames = { "Authorization", "Proxy-Authorization", "Cookie" };
        private readonly ILog _log;

        public ApiCallLogger(ILog logger)
        {
            _log = logger;
        }

        public ApiCallLogger(System.Type type)
        {
            _log = LogManager.GetLogger(type);
        }

        public ILog Logger
        {
            get { return _log; }
        }

        public void LogDelete(string calledMemberName, HttpRequestMessage request)
        {
            _log.Info(FormatStandardMessage("DELETE", calledMemberName, request));
        }

        /// <summary>
        /// Calls that pass no parameters bind to the two-argument overload, which uses the plain
        /// format with no Parameters section.
        /// </summary>
        public void LogDelete(string calledMemberName, HttpRequestMessage request, params string[] parameters)
        {
            // Parameters are joined with ", ", so "id=5" and "lang=en" become "id=5, lang=en".
            var parsedParameters = string.Join(", ", parameters);

            _log.Info(FormatParameterizedMessage("DELETE", calledMemberName, request, parsedParameters));
        }

        public void LogGet(string calledMemberName, HttpRequestMessage request, params string[] parameters)
        {
            var parsedParameters = string.Join(", ", parameters);

            _log.Info(FormatParameterizedMessage("GET", calledMemberName, request, parsedParameters));
        }

        public void LogGet(string calledMemberName, HttpRequestMessage request)
        {
            _log.Info(FormatStandardMessage("GET", calledMemberName, request));
        }

        public void LogPost(string calledMemberName, HttpRequestMessage request)
        {
            _log.Info(FormatStandardMessage("POST", calledMemberName, request));
        }

        public void LogPost(string calledMemberName, HttpRequestMessage request, params string[] parameters)
        {
            var parsedParameters = string.Join(", ", parameters);

            _log.Info(FormatParameterizedMessage("POST", calledMemberName, request, parsedParameters));
        }

        public void LogPut(string calledMemberName, HttpRequestMessage request)
        {
            _log.Info(FormatStandardMessage("PUT", calledMemberName, request));
        }

        public void LogPut(string calledMemberName, HttpRequestMessage request, params string[] parameters)
        {
            var parsedParameters = string.Join(", ", parameters);

            _log.Info(FormatParameterizedMessage("PUT", calledMemberName, request, parsedParameters));
        }

        private string FormatStandardMessage(string callType, string calledMemberName, HttpRequestMessage request)
        {
            // A request whose address cannot be resolved is logged as "unknown IP address".
            return string.Format(UnparameterizedMessageFormat,
                                 callType,
                                 calledMemberName,
                                 GetClientIp(request) ?? UnknownIpAddressMessage,
                                 GetHeaders(request));
        }

        private string FormatParameterizedMessage(string callType, string calledMemberName, HttpRequestMessage request, string additionalInfo)
        {
            return string.Format(ParameterMessageFormat,
                                 callType,
                                 calledMemberName,
                                 GetClientIp(request) ?? UnknownIpAddressMessage,
                                 GetHeaders(request),
                                 additionalInfo);
        }

        public string GetClientIp(HttpRequestMessage request)
        {
            // Tries the web-hosting context property first, then the WCF remote endpoint property.
            // Returns null for a null request or when neither property is present.
            if (request == null) return null;

            if (request.Properties.ContainsKey("MS_HttpContext"))
            {
                return ((System.Web.HttpContextWrapper)request.Properties["MS_HttpContext"]).Request.UserHostAddress;
            }

            if (request.Properties.ContainsKey(RemoteEndpointMessageProperty.Name))
            {
                RemoteEndpointMessageProperty prop = (RemoteEndpointMessageProperty)request.Properties[RemoteEndpointMessageProperty.Name];
                return prop.Address;
            }

            return null;
        }

        public string GetHeaders(HttpRequestMessage request)
        {
            if (request != null)
            {
                // Only request headers are listed, not content headers. Each header prints as
                // name:values with multiple values comma-joined, for example "Accept:text/html,
                // application/json".
                return string.Join(", ", request.Headers.Select(h => h.Key + ":" + FormatHeaderValue(h.Key, h.Value)).ToArray());
            }

            // A null request yields a fixed placeholder instead of an empty header list.
            return RequestUnavailableMessage;
        }

        private static string FormatHeaderValue(string name, IEnumerable<string> values)
        {
            // For example, a header named "authorization" matches "Authorization" and prints as
            // "authorization:***".
            if (CredentialHeaderNames.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
            {
                return MaskedHeaderValue;
            }

            return string.Join(", ", values);
        }
    }
}
