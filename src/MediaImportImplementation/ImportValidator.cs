/*
 * Validates a streamed media import description without creating any content. Each media type
 * declaration is checked for a duplicate name, a loadable CLR type that derives from MediaData,
 * and properties that are public, writable and type-compatible. It is then stored by name so that
 * later media entries can be checked against it. Media entries are checked for a known type name,
 * a usable file extension, a reachable archived blob, and property values the resolved type
 * accepts. Every failure sets HasErrors and goes to the shared Messages with the source line,
 * position and HaltOnError flag, so media types must be processed before the media that use them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using EPiServer.Core;
using EPiServer.Integration.Models;
using StringComparer = System.StringComparer;

namespace EPiServer.Integration.MediaImportImplementation
{
    internal class ImportValidator : IMediaImporter
    {
        /// <summary>
        /// Ordinal comparison makes type names case-sensitive. A type that failed to load is still
        /// stored here, mapped to null.
        /// </summary>
        private readonly Dictionary<string, RuntimeMediaType> _mediaTypes = new Dictionary<string, RuntimeMediaType>(StringComparer.Ordinal);
        private readonly Messages _messages;
        private readonly IStreamSource _streams;

        public bool HasErrors { get; private set; }
        public bool HaltOnError { get; private set; }


        public ImportValidator(Messages messages, IStreamSource streams)
            :this(messages, streams, false)
        {
        }
        /// <summary>
        /// Only subclasses can choose to halt on error; the public constructor passes false.
        /// </summary>
        protected ImportValidator(Messages messages, IStreamSource streams, bool haltOnError)
        {
            _streams = streams;
            HasErrors = false;
            _messages = messages;
            HaltOnError = haltOnError;
        }


        /// <summary>
        /// Does nothing here; subclasses may override it.
        /// </summary>
        public virtual void SetContentFolderUri(EPiServer.Integration.StreamingXmlVisitor.IXmlContent contentFolderUriContent)
        {
        }

        public virtual RuntimeMediaType ProcessMediaType(StreamingXmlVisitor.IXmlContent mediaTypeContent)
        {
            MediaType mediaType = (MediaType) mediaTypeContent.Result;
            RuntimeMediaType runtimeMediaType = null;

            // On a duplicate, the first registration stays in the map and this call returns null.
            if(_mediaTypes.ContainsKey(mediaType.Name))
            {
                HasErrors = true;
                _messages.AddDuplicateMediaTypeError(mediaType, mediaTypeContent.LineNumber, mediaTypeContent.LinePosition, HaltOnError);
            }
            else
            {
                Type type = Type.GetType(mediaType.ContentType);
                if(type == null)
                {
                    HasErrors = true;
                    _messages.AddTypeLoadError(mediaType, mediaTypeContent.LineNumber, mediaTypeContent.LinePosition, HaltOnError);
                }
                else
                {
                    // An incompatible type is reported but still wrapped and its properties
                    // checked, so one pass reports every problem.
                    if(!typeof(MediaData).IsAssignableFrom(type))
                    {
                        HasErrors = true;
                        _messages.AddTypeCompatibilityError(mediaType, type, typeof(MediaData), mediaTypeContent.LineNumber, mediaTypeContent.LinePosition, HaltOnError);
                    }

                    runtimeMediaType = new RuntimeMediaType(mediaType, type);
                    foreach(ContentProperty contentProperty in mediaType.ContentProperties)
                    {
                        ValidateContentProperty(mediaTypeContent, mediaType, runtimeMediaType, type, contentProperty);
                    }
                }

            }

            // A null result from a failed type load is stored too, so media naming that type pass
            // the lookup in ProcessMedia but skip the property-value checks.
            if(!_mediaTypes.ContainsKey(mediaType.Name))
            {
                _mediaTypes.Add(mediaType.Name, runtimeMediaType);
            }
            return runtimeMediaType;
        }

        private void ValidateContentProperty(StreamingXmlVisitor.IXmlContent mediaTypeContent, MediaType mediaType, RuntimeMediaType runtimeMediaType, Type runtimeType, ContentProperty contentProperty)
        {
            // Only public instance properties match. A declared property with no match on the CLR
            // type is ignored, with no error and no registration.
            PropertyInfo propertyInfo = runtimeType.GetProperty(contentProperty.Name, BindingFlags.Instance | BindingFlags.Public);
            Type propertyType = propertyInfo == null ? null : propertyInfo.PropertyType;
            MethodInfo methodInfo = propertyInfo == null ? null : propertyInfo.GetSetMethod();

            if(propertyInfo != null)
            {
                // The declared type must be assignable to the CLR property type; for example, a
                // declared String passes for a property of type object.
                if(!propertyType.IsAssignableFrom(contentProperty.Type))
                {
                    HasErrors = true;
                    _messages.AddContentPropertyTypeMismatchError(mediaType, contentProperty, propertyType, mediaTypeContent.LineNumber, mediaTypeContent.LinePosition, HaltOnError);
                }
                else if(methodInfo == null)
                {
                    HasErrors = true;
                    _messages.AddContentPropertyReadOnlyError(mediaType, contentProperty, mediaTypeContent.LineNumber, mediaTypeContent.LinePosition, HaltOnError);
                }
                else
                {
                    // Only properties registered here are later checked by HasProperty and
                    // CanSetProperty.
                    runtimeMediaType.RegisterProperty(propertyInfo);
                }
            }
        }

        public virtual RuntimeMediaType ProcessMedia(StreamingXmlVisitor.IXmlContent mediaContent)
        {
            var mediaTypeName = mediaContent.GetAncestorAttribute(0, "mediaTypeName");
            var media = (Media) mediaContent.Result;
            RuntimeMediaType runtimeMediaType;
            if(!_mediaTypes.TryGetValue(mediaTypeName, out runtimeMediaType))
            {
                HasErrors = true;
                _messages.AddInvalidMediaTypeNameError(media, mediaContent.LineNumber, mediaContent.LinePosition, HaltOnError);
            }
            // A missing extension is allowed; only a supplied one must normalize.
            if(media.FileExtension != null && TryGetValidFileExtension(media.FileExtension) == null)
            {
                HasErrors = true;
                _messages.AddInvalidFileExtensionError(media.FileExtension, mediaContent.LineNumber, mediaContent.LinePosition, HaltOnError);
            }
            // Only blobs stored in the archive are checked against the stream source; other blob
            // actions are not checked here.
            if(media.Blob.Action == MediaBlobAction.FileInArchive && !_streams.CanGetStream(media.Blob.PathOrUri))
            {
                HasErrors = true;
                _messages.AddIncludedContentNotFoundError(media, mediaContent.LineNumber, mediaContent.LinePosition, HaltOnError);
            }

            if(runtimeMediaType != null)
            {
                foreach(PropertyValue propertyValue in media.PropertyValues)
                {
                    // Values for names the type never registered are skipped rather than reported.
                    if(runtimeMediaType.HasProperty(propertyValue.Name) && !runtimeMediaType.CanSetProperty(propertyValue.Name, propertyValue.Value))
                    {
                        HasErrors = true;
                        _messages.AddInvalidPropertyValueError(runtimeMediaType, propertyValue, mediaContent.LineNumber, mediaContent.LinePosition, HaltOnError);
                    }
                }
            }
            return runtimeMediaType;
        }

        /// <summary>
        /// Returns the extension with a leading dot, or null. "jpg" fails the first test because
        /// GetExtension returns an empty string, so it recurses once as ".jpg" and returns that.
        /// "tar.gz" becomes ".tar.gz", whose extension ".gz" differs, and because it already starts
        /// with a dot the result is null. The recursion runs at most once.
        /// </summary>
        protected string TryGetValidFileExtension(string extension)
        {
            string result;

            if(string.Equals(Path.GetExtension(extension), extension, StringComparison.Ordinal))
            {
                result = extension;
            }
            else if(!extension.StartsWith("."))
            {
                result = TryGetValidFileExtension("." + extension);
            }
            else
            {
                result = null;
            }

            return result;
        }
    }
}
