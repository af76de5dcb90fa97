// Stands in for Microsoft.Owin's request context (IOwinContext, IOwinRequest, IOwinResponse, headers) over System.Web's HttpContext.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    /// <summary>
    /// Katana's IOwinContext also exposes the raw Environment dictionary and Get/Set accessors,
    /// which this stub omits.
    /// </summary>
    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
        IAuthenticationManager Authentication { get; }
    }

    public interface IOwinRequest
    {
        string Method { get; }
        bool IsSecure { get; }
        PathString Path { get; }
        IHeaderDictionary Headers { get; }
        /// <summary>
        /// Synchronous and returns System.Web's Form collection, where Katana's IOwinRequest offers
        /// ReadFormAsync returning an IFormCollection.
        /// </summary>
        NameValueCollection ReadForm();
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }
        string ContentType { get; set; }
        void Write(string text);
    }

    public interface IHeaderDictionary : IEnumerable<KeyValuePair<string, string[]>>
    {
        string Get(string key);
    }

    internal sealed class OwinContext : IOwinContext
    {
        public OwinContext(HttpContext context)
        {
            Request = new OwinRequest(context.Request);
            Response = new OwinResponse(context.Response);
            Authentication = new AuthenticationManager(context);
        }

        public IOwinRequest Request { get; }
        public IOwinResponse Response { get; }
        public IAuthenticationManager Authentication { get; }
    }

    internal sealed class OwinRequest : IOwinRequest
    {
        private readonly HttpRequest _request;

        public OwinRequest(HttpRequest request)
        {
            _request = request;
            Headers = new HeaderDictionary(request.Headers);
        }

        public string Method => _request.HttpMethod;
        public bool IsSecure => _request.IsSecureConnection;
        public IHeaderDictionary Headers { get; }

        // The path below the application's virtual directory, e.g. "/episerverapi/token".
        public PathString Path => new PathString(_request.AppRelativeCurrentExecutionFilePath.Substring(1) + _request.PathInfo);

        public NameValueCollection ReadForm()
        {
            return _request.Form;
        }
    }

    internal sealed class OwinResponse : IOwinResponse
    {
        private readonly HttpResponse _response;

        public OwinResponse(HttpResponse response)
        {
            _response = response;
        }

        public int StatusCode
        {
            get { return _response.StatusCode; }
            set { _response.StatusCode = value; }
        }

        public string ContentType
        {
            get { return _response.ContentType; }
            set { _response.ContentType = value; }
        }

        public void Write(string text)
        {
            _response.Write(text);
        }
    }

    internal sealed class HeaderDictionary : IHeaderDictionary
    {
        private readonly NameValueCollection _headers;

        public HeaderDictionary(NameValueCollection headers)
        {
            _headers = headers;
        }

        public string Get(string key)
        {
            return _headers[key];
        }

        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator()
        {
            return _headers.AllKeys
                .Select(key => new KeyValuePair<string, string[]>(key, _headers.GetValues(key)))
                .GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
