namespace EPiServer.Integration.StreamingXmlVisitor
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;
    using System.Xml.Schema;

    using EPiServer.Integration.StreamingXmlVisitor.Internals;

    /// <summary>
    /// Represents a stream containing XML in a streaming fashion. Performs schema validation internally.
    /// </summary>
    public sealed class XmlVisitorStream : IDisposable
    {
        private XmlSkeletonIterator _iterator;

        private XmlReader _reader;

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlVisitorStream"/> class.
        /// </summary>
        /// <param name="skeleton">The skeleton to apply when reading the XML 
        /// document. Cannot be <c>null</c>.</param>
        /// <param name="schema">The XML schema that the XML document is expected
        /// to comply with. Cannot be <c>null</c>.</param>
        /// <param name="document">The XML document. Cannot be <c>null</c>.</param>
        /// <param name="closeInput">if set to <c>true</c> then the stream is
        /// closed when the <see cref="XmlVisitorStream"/> instance is disposed.
        /// Otherwise, the stream is left open. Defaults to <c>true</c>.</param>
        /// <exception cref="ArgumentNullException">Any of the parameters <paramref name="skeleton"/>,
        /// <paramref name="schema"/>, or <paramref name="document"/> was <c>null</c>.</exception>
        public XmlVisitorStream(XmlSkeleton skeleton, XmlSchema schema, Stream document, bool closeInput = true)
            : this(skeleton, CreateSchemaSet(schema), document, null, closeInput)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlVisitorStream"/> class.
        /// </summary>
        /// <param name="skeleton">The skeleton to apply when reading the XML 
        /// document. Cannot be <c>null</c>.</param>
        /// <param name="schema">The XML schema that the XML document is expected
        /// to comply with. Cannot be <c>null</c>.</param>
        /// <param name="document">The XML document. Cannot be <c>null</c>.</param>
        /// <param name="state">The state that is pushed further on to visitors and is
        /// available in the <see cref="IXmlVisitorContext.State"/> property.</param>
        /// <param name="closeInput">if set to <c>true</c> then the stream is
        /// closed when the <see cref="XmlVisitorStream"/> instance is disposed.
        /// Otherwise, the stream is left open. Defaults to <c>true</c>.</param>
        /// <exception cref="ArgumentNullException">Any of the parameters <paramref name="skeleton"/>,
        /// <paramref name="schema"/>, or <paramref name="document"/> was <c>null</c>.</exception>
        public XmlVisitorStream(XmlSkeleton skeleton, XmlSchema schema, Stream document, object state, bool closeInput = true)
            : this(skeleton, CreateSchemaSet(schema), document, state, closeInput)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlVisitorStream"/> class.
        /// </summary>
        /// <param name="skeleton">The skeleton to apply when reading the XML 
        /// document. Cannot be <c>null</c>.</param>
        /// <param name="schema">The XML schema that the XML document is expected
        /// to comply with. Cannot be <c>null</c>.</param>
        /// <param name="document">The XML document. Cannot be <c>null</c>.</param>
        /// <param name="closeInput">if set to <c>true</c> then the stream is
        /// closed when the <see cref="XmlVisitorStream"/> instance is disposed.
        /// Otherwise, the stream is left open. Defaults to <c>true</c>.</param>
        /// <exception cref="ArgumentNullException">Any of the parameters <paramref name="skeleton"/>,
        /// <paramref name="schema"/>, or <paramref name="document"/> was <c>null</c>.</exception>
        public XmlVisitorStream(XmlSkeleton skeleton, XmlSchemaSet schema, Stream document, bool closeInput = true)
            : this(skeleton, schema, document, null, closeInput)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlVisitorStream"/> class.
        /// </summary>
        /// <param name="skeleton">The skeleton to apply when reading the XML 
        /// document. Cannot be <c>null</c>.</param>
        /// <param name="schema">The XML schema that the XML document is expected
        /// to comply with. Cannot be <c>null</c>.</param>
        /// <param name="document">The XML document. Cannot be <c>null</c>.</param>
        /// <param name="state">The state that is pushed further on to visitors and is
        /// available in the <see cref="IXmlVisitorContext.State"/> property.</param>
        /// <param name="closeInput">if set to <c>true</c> then the stream is
        /// closed when the <see cref="XmlVisitorStream"/> instance is disposed.
        /// Otherwise, the stream is left open. Defaults to <c>true</c>.</param>
        /// <exception cref="ArgumentNullException">Any of the parameters <paramref name="skeleton"/>,
        /// <paramref name="schema"/>, or <paramref name="document"/> was <c>null</c>.</exception>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope",
            Justification = "Stream is disposed as part of reader")]
        public XmlVisitorStream(XmlSkeleton skeleton, XmlSchemaSet schema, Stream document, object state, bool closeInput = true)
        {
            // Any exception below disposes the caller's stream when closeInput is true, so
            // ownership follows closeInput even when construction fails.
            try
            {
                if (skeleton == null)
                {
                    throw new ArgumentNullException("skeleton");
                }

                if (schema == null)
                {
                    throw new ArgumentNullException("schema");
                }

                if (document == null)
                {
                    throw new ArgumentNullException("document");
                }

                // An uncompiled set is compiled here, which also compiles a set passed in by the
                // caller; schema errors surface from this constructor, not from Read.
                if (!schema.IsCompiled)
                {
                    schema.Compile();
                }

                // The iterator is created before the reader, so if XmlReader.Create throws, only
                // the stream needs releasing in the catch block.
                _iterator = new XmlSkeletonIterator(skeleton, state);

                // Comments, processing instructions and whitespace are dropped so that
                // MoveToContent in Read only ever stops on elements, end elements or None; any
                // other node type throws NotSupportedException.
                var settings = new XmlReaderSettings
                {
                        Async = true,
                        Schemas = schema,
                        ConformanceLevel = ConformanceLevel.Document,
                        CloseInput = closeInput,
                        IgnoreComments = true,
                        IgnoreProcessingInstructions = true,
                        IgnoreWhitespace = true,
                        ValidationFlags = XmlSchemaValidationFlags.ReportValidationWarnings,
                        ValidationType = ValidationType.Schema
                };

                _reader = XmlReader.Create(document, settings);
            }
            catch
            {
                // Null is checked again because the argument checks above also throw into this
                // block.
                if (document != null)
                {
                    if (closeInput)
                    {
                        document.Dispose();
                    }
                }

                throw;
            }
        }

        /// <summary>
        /// Reads the XML stream until a visitor is encountered. Returns 
        /// that visitor once encountered.
        /// </summary>
        /// <returns>An <see cref="IXmlContent"/> instance if a visitor is 
        /// encountered. <c>null</c> if no more visitors are encountered in which case
        /// the XML stream should no longer be operated upon.</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1",
            Justification = "_reader was checked in ReadAsync method")]
        public IXmlContent Read()
        {
            IXmlContent content = null;

            do
            {
                // MoveToContent skips the XML declaration and other non-content nodes; at end of
                // input it returns None and the loop ends on ReadState.
                XmlNodeType nodeType = this._reader.MoveToContent();

                switch (nodeType)
                {
                    case XmlNodeType.Element:
                        XmlSkeleton node = this._iterator.Update(this._reader);
                        // An element the skeleton does not match (null) is treated as Skip with
                        // validation, so its subtree is still read by the validating reader.
                        SkeletonNodeType nextNodeType = node == null ? SkeletonNodeType.Skip : node.NodeType;
                        switch (nextNodeType)
                        {
                            case SkeletonNodeType.Skip:
                                // ReadInnerXml consumes the subtree through the validating reader,
                                // so schema errors inside it still throw; Skip also moves past it,
                                // but the validation setting on the Skip node chooses between the
                                // two.
                                if (node == null || ((Skip)node).Validate)
                                {
                                    this._reader.ReadInnerXml();
                                }
                                else
                                {
                                    this._reader.Skip();
                                }
                                break;
                            case SkeletonNodeType.Enter:
                                // Attributes must be captured before Read moves off the start
                                // element, because afterwards the reader is on the first child.
                                // An empty element has no end element, so it is left at once.
                                bool isEmptyElement = this._reader.IsEmptyElement;
                                Dictionary<string, string> attributes = this.ReadAttributes();
                                this._reader.Read();
                                this._iterator.EnterElement(attributes);
                                if (isEmptyElement)
                                {
                                    this._iterator.ExitElement();
                                }
                                break;
                            case SkeletonNodeType.Visit:
                                // The visitor has to consume the whole element; the wrapper is
                                // built afterwards so its next-node position reflects where the
                                // reader ended up.
                                object result = node.VisitElement(this._reader, this._iterator);
                                content = this._iterator.GetContentWrapper(this._reader, result);
                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        // Each end element of an entered element pops the iterator, keeping
                        // Ancestors in step with the reader depth.
                        this._iterator.ExitElement();
                        this._reader.Read();
                        break;
                    case XmlNodeType.None:
                        break;
                    default:
                        throw UnsupportedNodeType(nodeType);
                }
            }
            while (content == null && this._reader.ReadState == ReadState.Interactive);

            return content;
        }

        /// <summary>
        /// Reads the XML stream until a visitor is encountered. Returns 
        /// that visitor once encountered.
        /// </summary>
        /// <returns>An <see cref="IXmlContent"/> instance if visitor is
        /// encountered; otherwise null. If no visitor is encountered the
        /// XML stream is no longer ready for reading and should not be 
        /// used.</returns>
        public async Task<IXmlContent> ReadAsync()
        {
            IXmlContent content = null;

            do
            {
                XmlNodeType nodeType = await this._reader.MoveToContentAsync();

                switch (nodeType)
                {
                    case XmlNodeType.Element:
                        XmlSkeleton node = this._iterator.Update(this._reader);
                        SkeletonNodeType nextNodeType = node == null ? SkeletonNodeType.Skip : node.NodeType;
                        
                        switch (nextNodeType)
                        {
                            case SkeletonNodeType.Skip:
                                if (node == null || ((Skip)node).Validate)
                                {
                                    await this._reader.ReadInnerXmlAsync();
                                }
                                else
                                {
                                    await this._reader.SkipAsync();
                                }
                                break;
                            case SkeletonNodeType.Enter:
                                bool isEmptyElement = this._reader.IsEmptyElement;
                                Dictionary<string, string> attributes = this.ReadAttributes();
                                await this._reader.ReadAsync();
                                this._iterator.EnterElement(attributes);                                
                                if (isEmptyElement)
                                {
                                    this._iterator.ExitElement();
                                }
                                break;
                            case SkeletonNodeType.Visit:
                                object result = await node.VisitElementAsync(this._reader, this._iterator);
                                content = this._iterator.GetContentWrapper(this._reader, result);
                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        this._iterator.ExitElement();
                        await this._reader.ReadAsync();
                        break;
                    case XmlNodeType.None:
                        break;
                    default:
                        throw UnsupportedNodeType(nodeType);
                }
            }
            while (content == null && this._reader.ReadState == ReadState.Interactive);

            return content;
        }

        /// <summary>
        /// Closes the underlying stream (if <c>closeInput</c> equals <c>true</c>) and releases any 
        /// resources allocated by this instance.
        /// </summary>
        public void Dispose()
        {
            // Exchange makes Dispose idempotent: only the first call gets the reader and disposes
            // it, and with it the stream if CloseInput was set.
            XmlReader reader = Interlocked.Exchange(ref this._reader, null);
            if (reader != null)
            {
                reader.Dispose();
            }

            this._iterator = null;
        }

        /// <summary>
        /// Enumerates all visitors in the stream. Will keep reading the XML in such
        /// a way that the visitors are enumerated one at a time.
        /// </summary>
        /// <returns>A sequence of <see cref="IXmlContent"/> instances.</returns>
        public IEnumerable<IXmlContent> Enumerate()
        {
            IXmlContent content;
            while ((content = this.Read()) != null)
            {
                yield return content;
            }
        }

        /// <summary>
        /// Returns null rather than an empty dictionary when the element has no attributes; names
        /// are local names compared ordinally, so a repeated local name in different namespaces
        /// throws on Add.
        /// </summary>
        private Dictionary<string, string> ReadAttributes()
        {
            Dictionary<string, string> attributes;
            if (this._reader.MoveToFirstAttribute())
            {
                attributes = new Dictionary<string, string>(StringComparer.Ordinal);
                do
                {
                    attributes.Add(this._reader.LocalName, this._reader.Value);
                }
                while (this._reader.MoveToNextAttribute());
            }
            else
            {
                attributes = null;
            }

            return attributes;
        }

        [SuppressMessage(
            "Microsoft.Naming", 
            "CA1720:IdentifiersShouldNotContainTypeNames", 
            MessageId = "System.Xml.Schema.XmlSchemaSet.Add(System.Xml.Schema.XmlSchema)",
            Justification = "No strongly typed XmlSchemaSet available anyway so raw strings will have to do.")]
        private static XmlSchemaSet CreateSchemaSet(XmlSchema schema)
        {
            if (schema == null)
            {
                throw new ArgumentNullException("schema");
            }

            var schemaSet = new XmlSchemaSet();
            schemaSet.Add(schema);
            return schemaSet;
        }
        
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", 
            Justification = "Method is private and code was written with checking argument.")]
        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations",
            Justification = "No other alternative exists.")]
        private static Exception UnsupportedNodeType(XmlNodeType nodeType)
        {
            string message = string.Format("Unsupported node type {0} encountered.", nodeType);
            return new NotSupportedException(message);
        }
    }
}
