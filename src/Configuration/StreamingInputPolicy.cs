using System.Net.Http;
using System.Web.Http.Hosting;
using System.Web.Http.WebHost;

namespace EPiServer.Integration.Configuration
{
    public class StreamingInputPolicy : IHostBufferPolicySelector
    {
        readonly IHostBufferPolicySelector _inner;

        public StreamingInputPolicy (IHostBufferPolicySelector current)
        {
            // With no selector registered, the Web API host default serves as the fallback for
            // output buffering.
            _inner = current ?? new WebHostBufferPolicySelector();
        }

        public bool UseBufferedInputStream (object hostContext)
        {
            // Request bodies are never buffered, so large uploads are read as a stream instead of
            // being held in memory.
            return false;
        }

        public bool UseBufferedOutputStream (HttpResponseMessage response)
        {
            // the default behaviour
            return _inner.UseBufferedOutputStream(response);
        }
    }
}
