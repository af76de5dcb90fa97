/*
 * Adapts a synchronous visitor to IXmlVisitor: VisitAsync runs Visit on the calling thread and
 * returns an already-completed task, so an exception from Visit is thrown directly instead of
 * through the task.
 */
using System.Threading.Tasks;
using System.Xml;

namespace EPiServer.Integration.StreamingXmlVisitor
{
    public abstract class NonAsyncXmlVisitor : IXmlVisitor
    {
        public abstract object Visit(XmlReader reader, IXmlVisitorContext context);

        public Task<object> VisitAsync(XmlReader reader, IXmlVisitorContext context)
        {
            object result = Visit(reader, context);
            var task = new TaskCompletionSource<object>();
            task.SetResult(result);
            return task.Task;
        }
    }
}
