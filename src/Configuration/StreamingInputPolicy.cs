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
            // Request bodies are read as a stream, so large uploads are not held in memory, unless
            // the host reports that reading has begun (Mono's System.Web always reports the Classic
            // mode), in which Web API reads a body only when the input is buffered.
            return ((System.Web.HttpContextBase)hostContext).Request.ReadEntityBodyMode != System.Web.ReadEntityBodyMode.None;
        }

        public bool UseBufferedOutputStream (HttpResponseMessage response)
        {
            // the default behaviour
            return _inner.UseBufferedOutputStream(response);
        }
    }
}
