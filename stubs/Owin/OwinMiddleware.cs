// Stands in for Microsoft.Owin.OwinMiddleware: one step of the request pipeline the OWIN host runs.
namespace Microsoft.Owin
{
    public abstract class OwinMiddleware
    {
        // Returns true when the middleware has answered the request itself and the rest of the pipeline is skipped.
        public abstract bool Invoke(IOwinContext context);
    }
}
