/*
 * Background task that imports a content package file into the CMS. The file path arrives as the
 * SourceFile argument, and TaskArguments hands it back under the same key so the task can be
 * rebuilt from its arguments. Execute opens the file, runs the importer into the site, then
 * reports errors and warnings. Any error makes the task fail by throwing, while warnings alone let
 * it succeed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using EPiServer.Core;
using EPiServer.Core.Transfer;
using EPiServer.Enterprise;
using EPiServer.Enterprise.Transfer;
using EPiServer.Framework;
using EPiServer.Framework.Blobs;
using EPiServer.Security;
using EPiServer.Web;
using Mediachase.Commerce.BackgroundTasks;

namespace EPiServer.Integration.Jobs
{
    public class CmsImportJob : IBackgroundTask
    {
        #region Properties
        public Type BackgroundTaskType
        {
            get { return typeof(CmsImportJob); }
        }

        public IDictionary<string, string> TaskArguments
        {
            get
            {
                // Keys are case-insensitive, so a consumer looking up "sourcefile" also finds the
                // path.
                var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                args.Add("SourceFile", _sourceFile);
                return args;
            }
        }
        #endregion Properties

        private string _sourceFile;
        private Action<IBackgroundTaskMessage> _addMessage;
        private CancellationToken _cancellationToken;

        #region Construction
        public CmsImportJob(IDictionary<string, string> arguments)
        {
            Validator.ThrowIfNull("arguments", arguments);

            string sourceFile;
            // A missing SourceFile key fails construction with ArgumentException; a present but
            // null or empty value is accepted here and only fails when Execute resolves the path.
            if (!arguments.TryGetValue("SourceFile", out sourceFile))
            {
                throw new ArgumentException("SourceFile not found in arguments.", "arguments");
            }

            Initialize(sourceFile);
        }
        #endregion



        #region Interface Implementations
        public bool Execute(Action<IBackgroundTaskMessage> addMessage, CancellationToken cancellationToken)
        {
            try
            {
                _addMessage = addMessage;
                _cancellationToken = cancellationToken;

                // Relative paths resolve against the process's current directory, not the site
                // root.
                string sourceFilePath = Path.GetFullPath(_sourceFile);

                var importer = new DataImporter();
                // Content lands under the current site's start page, or under the root page when
                // no start page is set.
                importer.DestinationRoot = (ContentReference.IsNullOrEmpty(SiteDefinition.Current.StartPage)) ? ContentReference.RootPage : SiteDefinition.Current.StartPage;
                // FileShare.Read lets other readers open the package while the import runs; the
                // file is closed when the import ends or fails.
                using (importer.Stream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    importer.Import();
                }

                string history = ReportStatus(importer);
                // ReportStatus runs first so the thrown message can carry every error and warning
                // line.
                if (importer.Log.Errors.Count > 0)
                {
                    // Display error message
                    throw new Exception(" Site Content Data could not be imported due to: " + history);
                }
            }
            finally
            {
                // Cleared even when the import throws, so the task keeps no reference to the
                // caller's message callback after Execute ends.
                _addMessage = null;
            }

            return true;
        }
        #endregion Interface Implementations

        #region Implementation

        private void Initialize(string sourceFile)
        {
            _sourceFile = sourceFile;
        }

        /// <summary>
        /// Joins all errors, then all warnings, one per line; returns an empty string when the log
        /// has neither.
        /// </summary>
        private string ReportStatus(ITransferContext importer)
        {
            StringBuilder returnMessage = new StringBuilder();
            if (importer.Log.Errors.Count > 0)
            {
                foreach (string item in importer.Log.Errors)
                {
                    returnMessage.AppendLine(item);
                }
            }
            if (importer.Log.Warnings.Count > 0)
            {
                foreach (string item in importer.Log.Warnings)
                {
                    returnMessage.AppendLine(item);
                }
            }

            return returnMessage.ToString();
        }

        #endregion Implementation
    }
}
