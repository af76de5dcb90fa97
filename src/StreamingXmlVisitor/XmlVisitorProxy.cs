/*
 * Wraps another XML visitor and passes each of its results, from both the synchronous and
 * asynchronous paths, through the subclass's Translate before returning it.
 */
using System;
using System.Threading.Tasks;
using System.Xml;

namespace EPiServer.Integration.StreamingXmlVisitor
{
    public abstract class XmlVisitorProxy : IXmlVisitor
    {
        private readonly IXmlVisitor _inner;

        protected abstract object Translate(object innerResult, IXmlVisitorContext context);

        protected XmlVisitorProxy(IXmlVisitor inner)
        {
            if (inner == null) throw new ArgumentNullException("inner");
            _inner = inner;
        }

        public object Visit(XmlReader reader, IXmlVisitorContext context)
        {
            return Translate(_inner.Visit(reader, context), context);
        }

        public async Task<object> VisitAsync(XmlReader reader, IXmlVisitorContext context)
        {
            // Because of ConfigureAwait(false), Translate may run without the caller's
            // synchronization context.
            return Translate(await _inner.VisitAsync(reader, context).ConfigureAwait(false), context);
        }
    }
}
