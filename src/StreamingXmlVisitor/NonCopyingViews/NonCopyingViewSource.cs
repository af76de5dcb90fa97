/*
 * Base for objects read through non-copying views: ConsistentUpdate increments _version before and
 * after each change, even when the change throws, so every update alters the counter.
 */
using System;
using System.Threading;

namespace EPiServer.Integration.StreamingXmlVisitor.NonCopyingViews
{
    internal abstract class NonCopyingViewSource
    {
        internal volatile int _version;

        protected void ConsistentUpdate(Action action)
        {
            Interlocked.Increment(ref _version);
            try
            {
                action();
            }
            finally
            {
                Interlocked.Increment(ref _version);
            }
        }
    }
}
