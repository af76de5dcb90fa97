/*
 * Background task that imports media described by an XML file, read either directly from disk or
 * from inside a zip archive. Execute makes up to two passes over the same XML: an optional
 * validation pass and, if that finds no errors, an import pass that creates content through the
 * repository, blob and catalog services. Both passes stream the file through the static skeleton
 * and schema, and ProcessXml hands each matched node to that pass's importer by node id. Failures
 * reported as ImportException end the run with false instead of an exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Schema;
using EPiServer.Framework;
using EPiServer.Framework.Blobs;
using EPiServer.Integration.Models;
using EPiServer.Integration.StreamingXmlVisitor;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Mediachase.Commerce.BackgroundTasks;
using Mediachase.Commerce.Catalog;


namespace EPiServer.Integration.Jobs
{
    public class MediaImportJob : IBackgroundTask
    {
        #region Properties
        public Type BackgroundTaskType
        {
            get { return typeof(MediaImportJob); }
        }

        public IDictionary<string, string> TaskArguments
        {
            get
            {
                var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // These are the keys the dictionary constructor reads back, so a job can be
                // recreated from its arguments; ArchivePath maps to null when no archive was
                // given.
                args.Add(_xmlFilePathKey, _xmlFilePath);
                args.Add(_archivePathKey, _archivePath);
                // bool.ToString gives "True" or "False", which bool.Parse in the dictionary
                // constructor accepts.
                args.Add(_skipValidationKey, _skipValidation.ToString());
                return args;
            }
        }
        #endregion Properties

        public static readonly string DefaultXmlFileInArchive = "MediaImport.xml";

        /// <summary>
        /// Node ids attached to the skeleton's Visit entries; ProcessXml switches on them, so each
        /// id here needs a matching case there.
        /// </summary>
        const int _nodeContentFolderUri = 1;
        const int _nodeMediaType = 2;
        const int _nodeMedia = 3;

        static readonly string _schemaResourceKey = "EPiServer.Integration.Schemas.MediaImport_v1.xsd";
        static readonly string _xmlFilePathKey = "XmlFilePath";
        static readonly string _archivePathKey = "ArchivePath";
        static readonly string _skipValidationKey = "SkipValidation";

        /// <summary>
        /// Expected document shape: the MediaImport root holds ContentFolderUri and MediaType
        /// entries and a MediaGroup of Media entries, each Media read by the Media visitor. Only
        /// the three Visit entries carry node ids.
        /// </summary>
        static readonly XmlSkeleton _skeleton =
            new Enter("MediaImport", false)
            {
                new Visit("ContentFolderUri", _nodeContentFolderUri, XmlVisitor.StringContent),
                new Visit("MediaType", _nodeMediaType, Models.MediaType.XmlVisitor),
                new Enter("MediaGroup", false)
                {
                    new Visit("Media", _nodeMedia,  Models.Media.XmlVisitor),
                }
            };

        string _xmlFilePath;
        string _archivePath;
        bool _skipValidation;

        /// <summary>
        /// Created anew by each Execute call around the caller's callback; both passes report
        /// through it.
        /// </summary>
        MediaImportImplementation.Messages _messages;

        public MediaImportJob(IDictionary<string, string> arguments)
        {
            Validator.ThrowIfNull("arguments", arguments);

            string xmlFilePath; 
            GetArgument(arguments, _xmlFilePathKey, out xmlFilePath);
            
            string archivePath; 
            GetArgument(arguments, _archivePathKey, out archivePath);

            string skipValidation;
            // All three keys are required, and a missing one throws ArgumentException; a
            // SkipValidation value other than true or false in any letter case makes bool.Parse
            // throw FormatException.
            GetArgument(arguments, _skipValidationKey, out skipValidation);

            Initialize(xmlFilePath, archivePath, bool.Parse(skipValidation));
        }

        public MediaImportJob(string xmlFilePath, string archivePath, bool skipValidation = false)
        {
            Initialize(xmlFilePath, archivePath, skipValidation);
        }
        /// <summary>
        /// Reads the XML straight from xmlFilePath, since a null archive path selects a single-file
        /// source.
        /// </summary>
        public MediaImportJob(string xmlFilePath, bool skipValidation = false) : this(xmlFilePath, null, skipValidation)
        {
        }

        public bool Execute(Action<IBackgroundTaskMessage> addMessage, CancellationToken cancellationToken)
        {
            _messages = new MediaImportImplementation.Messages(addMessage);

            bool retValue = true;
            try
            {
                var xmlSchema = GetSchema();

                using (var streams = GetStreamSource())
                {
                    // Validation phase
                    if (!_skipValidation)
                    {
                        _messages.AddStartValidationMessage();

                        var validator = new MediaImportImplementation.ImportValidator(_messages, streams);
                        ProcessXml(xmlSchema, streams, validator, cancellationToken);
                        // Any validation error skips the import phase and makes Execute return
                        // false.
                        retValue = !validator.HasErrors;
                    }

                    // import phase
                    if (retValue)
                    {
                        // As in GetStreamSource, an empty path means no archive.
                        if (!string.IsNullOrEmpty(_archivePath))  // if we are importing from a zip archive
                        {
                            _messages.AddStartZipMessage(_xmlFilePath);
                        }
                        else
                        {
                            _messages.AddStartXmlMessage();
                        }

                        var globalAssetsRoot = SiteDefinition.Current.GlobalAssetsRoot;

                        var blobFactory = ServiceLocator.Current.GetInstance<BlobFactory>();
                        // used for content operations
                        var contentRepo = ServiceLocator.Current.GetInstance<IContentRepository>();
                        // use to query catalog nodes and media renditions
                        var catalogSystem = ServiceLocator.Current.GetInstance<ICatalogSystem>();

                        var processor = new MediaImportImplementation.ImportProcessor(_messages, streams, blobFactory,
                                                                                      contentRepo, catalogSystem);
                        // Second pass over the XML, asking the stream source for the file again;
                        // nodes are handled in document order.
                        ProcessXml(xmlSchema, streams, processor, cancellationToken);
                    }
                }
            }
            catch (MediaImportImplementation.Messages.ImportException )
            {
                retValue = false;
            }

            return retValue;
        }


        #region Implementation

        void GetArgument(IDictionary<string, string> arguments, string key, out string value )
        {
            if ( !arguments.TryGetValue(key, out value ) )
            {
                throw new ArgumentException(string.Format("The arguments do not contain {0}.", key), "arguments");
            }
        }

        void Initialize(string xmlFilePath, string archivePath, bool skipValidation)
        {
            _xmlFilePath = xmlFilePath;
            _archivePath = archivePath;
            _skipValidation = skipValidation;
        }

        XmlSchema GetSchema()
        {
            // the xml schema is embeddd in this assembly
            XmlSchema retValue;
            // The schema ships as an embedded resource of this assembly; any error or warning
            // while reading it is turned into an exception, so a damaged schema stops the job
            // before either pass.
            using (Stream schemaData = Assembly.GetExecutingAssembly().GetManifestResourceStream(_schemaResourceKey))
            {
                retValue = XmlSchema.Read(schemaData, (s, e) =>
                    {
                        string message = string.Format("Error reading media import schema: {0}", e.Message);
                        throw new Exception(message);
                    });
            }

            return retValue;
        }

        MediaImportImplementation.IStreamSource GetStreamSource()
        {
            MediaImportImplementation.IStreamSource retValue;
            // A null or empty ArchivePath reads the XML file from disk; otherwise the same
            // _xmlFilePath is looked up within the archive by GetStream.
            if (string.IsNullOrEmpty(_archivePath))
            {
                retValue = new MediaImportImplementation.SingleFileStreamSource(_xmlFilePath);
            }
            else
            {
                retValue = new MediaImportImplementation.ZipArchiveStreamSource(_archivePath);
            }

            return retValue;
        }

        void ProcessXml(XmlSchema schema, MediaImportImplementation.IStreamSource streams, MediaImportImplementation.IMediaImporter processor, CancellationToken cancellationToken)
        {
            // Each call reads the XML anew through the skeleton and schema; the visitor stream is
            // disposed when the loop ends.
            using (var source = new XmlVisitorStream(_skeleton, schema, streams.GetStream(_xmlFilePath), true))
            {
                IXmlContent content;
                while ((content = source.Read()) != null)
                {
                    // Cancellation is checked before each node, so a stop request takes effect
                    // between nodes, not within one.
                    cancellationToken.ThrowIfCancellationRequested();

                    switch (content.VisitedNode.NodeId)
                    {
                        case _nodeContentFolderUri:
                            processor.SetContentFolderUri(content);
                            break;
                        case _nodeMediaType:
                            processor.ProcessMediaType(content);
                            break;
                        case _nodeMedia:
                            processor.ProcessMedia(content);
                            break;
                        default:
                            // Reached only if the skeleton gains a node id that this switch does
                            // not handle.
                            throw new Exception("internal error: the xml skeleton is not consistent with the xml processor.");
                    }
                }
            }
        }

        #endregion Implementation
    }
}
