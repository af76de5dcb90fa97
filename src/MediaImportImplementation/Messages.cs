/*
 * Collects progress messages for a single-stage media import and forwards each one, as an info,
 * warning or error task message, to the callback given at construction. Callers set the expected
 * total with SetTotalCount and call IncrementCount as items are processed, so each message carries
 * the current count and total for progress display. Error methods take a halt flag: the error is
 * always delivered first, and when halt is true an ImportException is then thrown so the caller
 * can unwind the import. All messages share the fixed stage name, index and count declared near
 * the end of the class.
 */
using System;
using Mediachase.Commerce.BackgroundTasks;
using EPiServer.Integration.Models;

namespace EPiServer.Integration.MediaImportImplementation
{
    internal class Messages
    {
        #region Private Fields

        /// <summary>
        /// Receives every message built here; it is invoked directly, so whatever it does runs on
        /// the caller's thread before the reporting method returns.
        /// </summary>
        private readonly Action<IBackgroundTaskMessage> _addMessage;

        /// <summary>
        /// Expected number of items; zero means no total is known, which makes GetCurrentProgress
        /// report zero.
        /// </summary>
        private int _totalCount;
        /// <summary>
        /// Items processed so far; it only ever grows and is never checked against _totalCount.
        /// </summary>
        private int _currentCount;

        #endregion

        #region Constructors

        public Messages(Action<IBackgroundTaskMessage> addMessage)
        {
            _addMessage = addMessage;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Later messages use the new total; messages already sent keep the values they were built
        /// with, since the counts are passed as ints.
        /// </summary>
        public void SetTotalCount(int totalCount)
        {
            _totalCount = totalCount;
        }

        /// <summary>
        /// There is no reset, so the count accumulates over every item reported through this
        /// instance.
        /// </summary>
        public void IncrementCount()
        {
            _currentCount++;
        }

        public void AddStartValidationMessage()
        {
            Info("Validating media import document...");
        }

        public void AddStartXmlMessage()
        {
            Info("Starting media import from xml...");
        }

        public void AddStartZipMessage(string xmlInZip)
        {
            Info($"Starting media import from xml file \"{xmlInZip}\" (in archive)...");
        }

        public void AddMediaTypeInfo(MediaType mediaType)
        {
            Info($"Loaded content type \"{mediaType.ContentType}\" for media type \"{mediaType.Name}\".");
        }

        public void AddNonUniqueIntegrationIdWarning(string integrationId)
        {
            Warning($"Multiple media instances found with integration id \"{integrationId}\".");
        }

        public void AddCatalogEntryNotFoundWarning(string catalogEntryCode)
        {
            Warning($"Catalog entry with code \"{catalogEntryCode}\" was not found. No mapping will be created.");
        }

        public void AddCatalogNodeNotFoundWarning(string catalogEntryCode)
        {
            Warning($"Catalog node with code \"{catalogEntryCode}\" was not found. No mapping will be created.");
        }

        public void AddInvalidContentUriWarning(string uri)
        {
            Warning($"No media content found at \"{uri}\". No blob will be assigned.");
        }

        /// <summary>
        /// Reported for a loaded media type whose runtime type lacks the integrated-content
        /// interface; the import continues.
        /// </summary>
        public void AddNonIntegratedContentWarning(RuntimeMediaType mediaType)
        {
            Warning($"The media type with name \"{mediaType.Name}\" and content type \"{mediaType.ContentType}\" is not assignable to \"{typeof(EPiServer.Commerce.Catalog.ContentTypes.IIntegratedContent).FullName}\". Multiple imports may create redundant copies of binary data.");
        }

        public void AddContentPropertyNotFoundWarning(MediaType mediaType, string propertyName)
        {
            Warning($"Property \"{propertyName}\" not found in content type \"{mediaType.ContentType}\".");
        }

        /// <summary>
        /// Only the exception text goes into the message, while the exception itself is attached to
        /// the error message so the receiver keeps its type and stack trace.
        /// </summary>
        public void AddXmlError(Exception exception, bool halt)
        {
            Error($"Error parsing XML: {exception.Message}", exception, halt);
        }

        /// <summary>
        /// Line and position point into the XML source and appear only in the message text, not as
        /// separate fields.
        /// </summary>
        public void AddDuplicateMediaTypeError(MediaType mediaType, int lineNumber, int linePosition, bool halt)
        {
            string message = $"Media type \"{mediaType.Name}\" specified multiple times (line {lineNumber}, character {linePosition}).";
            Error(message, null, halt);
        }

        public void AddTypeLoadError(MediaType mediaType, int lineNumber, int linePosition, bool halt)
        {
            string message = $"Could not load type \"{mediaType.ContentType}\" for media type \"{mediaType.Name}\" (line {lineNumber}, character {linePosition}).";
            Error(message, null, halt);
        }

        public void AddTypeCompatibilityError(MediaType mediaType, Type runtimeType, Type expectedType, int lineNumber, int linePosition, bool halt)
        {
            string message = $"The media type with name \"{mediaType.Name}\" and content type \"{mediaType.ContentType}\" is not assignable to \"{expectedType.FullName}\" (line {lineNumber}, character {linePosition}).";
            Error(message, null, halt);
        }

        public void AddInvalidMediaTypeNameError(Media media, int lineNumber, int linePosition, bool halt)
        {
            string message = $"Media type name \"{media.MediaTypeName}\" does not have an associated MediaType element (line {lineNumber}, character {linePosition}).";
            Error(message, null, halt);
        }

        public void AddIncludedContentNotFoundError(Media media, int lineNumber, int linePosition, bool halt)
        {
            string message = $"Blob content not found for path \"{media.Blob.PathOrUri}\" (line {lineNumber}, character {linePosition}).";
            Error(message, null, halt);
        }

        public void AddInvalidFileExtensionError(string extension, int lineNumber, int linePosition, bool halt)
        {
            string message = $"Invalid file extension \"{extension}\" (line {lineNumber}, character {linePosition}).";
            Error(message, null, halt);
        }

        public void AddContentPropertyTypeMismatchError(MediaType mediaType, ContentProperty contentProperty, Type runtimePropertyType, int lineNumber, int linePosition, bool halt)
        {
            string message = $"Property \"{contentProperty.Name}\" of content type \"{mediaType.ContentType}\" is of type \"{runtimePropertyType.FullName}\", expected \"{contentProperty.Type.FullName}\" (line {lineNumber}, character {linePosition}).";
            Error(message, null, halt);
        }

        public void AddContentPropertyReadOnlyError(MediaType mediaType, ContentProperty contentProperty, int lineNumber, int linePosition, bool halt)
        {
            string message = $"Property \"{contentProperty.Name}\" of content type \"{mediaType.ContentType}\" is not settable (line {lineNumber}, character {linePosition}).";
            Error(message, null, halt);
        }

        /// <summary>
        /// The value must be non-null, because its runtime type name is read to build the message.
        /// </summary>
        public void AddInvalidPropertyValueError(MediaType mediaType, PropertyValue propertyValue, int lineNumber, int linePosition, bool halt)
        {
            string message = $"Property \"{propertyValue.Name}\" of content type \"{mediaType.ContentType}\" may not be set to a value of type \"{propertyValue.Value.GetType().FullName}\" (line {lineNumber}, character {linePosition}).";
            Error(message, null, halt);
        }

        /// <summary>
        /// Builds its warning directly rather than through Warning, but with the same fields, so it
        /// is reported the same way.
        /// </summary>
        public void AddNotImplementedWarning(string feature)
        {
            string message = $"Feature \"{feature}\" is not yet implemented.";
            _addMessage(new TaskWarningMessage(message, StageName, StageIndex, StageCount, GetCurrentProgress(), _totalCount, null));
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Reports the count only when a total is known: total 10 with 5 counted gives 5, while
        /// total 0 with 5 counted gives 0.
        /// </summary>
        private int GetCurrentProgress()
        {
            int result = _totalCount != 0 ? _currentCount : 0;
            return result;
        }

        private void Info(string message)
        {
            _addMessage(new TaskInfoMessage(message, StageName, StageIndex, StageCount, GetCurrentProgress(), _totalCount));
        }

        private void Warning(string message)
        {
            _addMessage(new TaskWarningMessage(message, StageName, StageIndex, StageCount, GetCurrentProgress(), _totalCount, null));
        }

        /// <summary>
        /// The message is sent before any throw, so the receiver sees a halting error even though
        /// this method then leaves by exception.
        /// </summary>
        private void Error(string message, Exception exception, bool halt)
        {
            _addMessage(new TaskErrorMessage(message, StageName, StageIndex, StageCount, GetCurrentProgress(), _totalCount, exception));

            if (halt)
            {
                // The exception carries no message or inner exception; the details exist only in
                // the task message already sent.
                throw new ImportException();
            }
        }

        #endregion

        #region Non-public Static Fields

        /// <summary>
        /// The import is reported as one stage, index 0 of 1, in every message.
        /// </summary>
        private static readonly string StageName = "Media Import";
        private static readonly int StageIndex = 0;
        private static readonly int StageCount = 1;

        #endregion

        #region Nested Classes

        /// <summary>
        /// Marker exception thrown only by Error when halt is true.
        /// </summary>
        public class ImportException : Exception
        { }

        #endregion
    }
}
