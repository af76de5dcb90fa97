namespace EPiServer.Integration.Controllers
{
    using EPiServer.Integration.Configuration;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Formatting;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;
    using System.Web.Http;

    using DataAbstraction;

    using EPiServer.Framework.Configuration;
    using EPiServer.Integration.Jobs;
    using EPiServer.Integration.Util;

    using Mediachase.Commerce.Assets.ImportExport;
    using Mediachase.Commerce.BackgroundTasks;
    using Mediachase.Commerce.Catalog.ImportExport;
    using Mediachase.Commerce.Shared;

    /// <summary>
    /// The import export controller.
    /// </summary>
    [RoutePrefix("episerverapi/commerce")]
    [Authorize]
    [RequireHttps]
    public class ImportExportController : ApiController
    {
        /// <summary>
        /// Protected class level field that stores an instance of Task Manager
        /// </summary>
        private readonly IBackgroundTaskManager _taskManager;

        /// <summary>
        /// The _property definition repository.
        /// </summary>
        private readonly IPropertyDefinitionRepository _propertyDefinitionRepository;

        /// <summary>
        /// The _content repository.
        /// </summary>
        private readonly IContentRepository _contentRepository;

        /// <summary>
        /// The _content type repository.
        /// </summary>
        private readonly IContentTypeRepository _contentTypeRepository;

        /// <summary>
        /// The _tab definition repository.
        /// </summary>
        private readonly ITabDefinitionRepository _tabDefinitionRepository;

        /// <summary>
        /// The _site export processor.
        /// </summary>
        private readonly SiteExportProcessor _siteExportProcessor;

        /// <summary>
        /// The Api logger.
        /// </summary>
        private static readonly ApiCallLogger _logger = new ApiCallLogger(typeof(ImportExportController));

        /// <summary>
        /// Initializes a new instance of the <see cref="ImportExportController"/> class.
        /// </summary>
        /// <param name="taskManager">
        /// The task manager.
        /// </param>
        /// <param name="propertyDefinitionRepository">
        /// The property definition repository.
        /// </param>
        /// <param name="contentTypeRepository">
        /// The content type repository.
        /// </param>
        /// <param name="tabDefinitionRepository">
        /// The tab definition repository.
        /// </param>
        /// <param name="contentRepository">
        /// The content repository.
        /// </param>
        public ImportExportController(
            IBackgroundTaskManager taskManager, 
            IPropertyDefinitionRepository propertyDefinitionRepository, 
            IContentTypeRepository contentTypeRepository, 
            ITabDefinitionRepository tabDefinitionRepository,
            IContentRepository contentRepository)
        {
            _logger.Logger.Debug(string.Format("Constructing {0}.", typeof(ImportExportController).AssemblyQualifiedName));

            _taskManager = taskManager;
            _contentRepository = contentRepository;
            _contentTypeRepository = contentTypeRepository;
            _propertyDefinitionRepository = propertyDefinitionRepository;
            _tabDefinitionRepository = tabDefinitionRepository;

            // The processor is built from the injected repositories, not injected itself, so each
            // controller instance gets its own.
            _siteExportProcessor = new SiteExportProcessor(_propertyDefinitionRepository, _contentTypeRepository, _tabDefinitionRepository, _contentRepository);
        }

        /// <summary>
        /// Method provides AJAX post request.
        /// The body of request holds a zip file that contains catalog.xml.
        /// The file will be time consuming to import.
        /// The controller creates and starts import job.
        /// The controller returns task id immediately.
        /// </summary>
        /// <returns>
        /// Returns Task Id <see cref="Task"/>
        /// </returns>
        /// <exception cref="HttpResponseException">Throws HttpResponseException in case of failure
        ///                                         Data object or Existence object is corrupted
        ///                                         Failed to obtain task manager data.
        /// </exception>
        [HttpPost]
        [AcceptVerbs("POST")]
        [Route("import/catalog", Name = "ImportCommerceCatalogFile")]
        public async virtual Task<Guid> PostCatalogImport()
        {
            _logger.LogPost("PostCatalogImport", Request);

            // Non-multipart bodies are rejected with 415 before anything is written to disk,
            // because GetFile reads the body as multipart form data.
            if (!Request.Content.IsMimeMultipartContent())
            {
                throw CreateResponseException(InvalidMediaTypeMessage, HttpStatusCode.UnsupportedMediaType);
            }

            var file = await GetFile();
            // The job gets the path of the saved upload and the name of the XML entry it should
            // find inside the zip.
            var importJob = new ImportJob(Mediachase.Commerce.Core.AppContext.Current.ApplicationId, file.LocalFileName, ImportJob.DefaultXmlFileInZip, true);

            // AddTask returns the task id without waiting for the import. Problems in the file's
            // contents therefore do not show up in this response.
            return _taskManager.AddTask(importJob);
        }

        /// <summary>
        /// Method provides AJAX post request.
        /// The body of request holds a cmsnt file that contains cms.xml.
        /// The file will be time consuming to import.
        /// The controller creates and starts import job.
        /// The controller returns task id immediately.
        /// </summary>
        /// <returns>
        /// Returns Task Id <see cref="Task"/>
        /// </returns>
        /// <exception cref="HttpResponseException">Throws HttpResponseException in case of failure
        ///                                         Data object or Existence object is corrupted
        ///                                         Failed to obtain task manager data.
        /// </exception>
        [HttpPost]
        [AcceptVerbs("POST")]
        [Route("import/cms", Name = "ImportCmsFile")]
        public async virtual Task<Guid> PostCmsImport()
        {
            _logger.LogPost("PostCmsImport", Request);

            if (!Request.Content.IsMimeMultipartContent())
            {
                throw CreateResponseException(InvalidMediaTypeMessage, HttpStatusCode.UnsupportedMediaType);
            }

            var file = await GetFile();
            // The job takes its settings as named string values, and the saved upload path goes
            // under SourceFile.
            var dictionary = new Dictionary<string, string>
            {
                {
                    "SourceFile", file.LocalFileName
                }
            };

            var job = new CmsImportJob(dictionary);
            return _taskManager.AddTask(job);
        }

        /// <summary>
        /// Method provides AJAX post request.
        /// The body of request holds an xml file that contains commerce related asset data.
        /// The file will be time consuming to import.
        /// The controller creates and starts import job.
        /// The controller returns task id immediately.
        /// </summary>
        /// <returns>
        /// Returns Task Id <see cref="Task"/>
        /// </returns>
        /// <exception cref="HttpResponseException">Throws HttpResponseException in case of failure
        ///                                         Data object or Existence object is corrupted
        ///                                         Failed to obtain task manager data.
        /// </exception>
        [HttpPost]
        [AcceptVerbs("POST")]
        [Route("import/links", Name = "ImportCommerceAssetLinkFile")]
        public async virtual Task<Guid> PostCatalogAssetLinks()
        {
            _logger.LogPost("PostCatalogAssetLinks", Request);

            if (!Request.Content.IsMimeMultipartContent())
            {
                throw CreateResponseException(InvalidMediaTypeMessage, HttpStatusCode.UnsupportedMediaType);
            }

            var file = await GetFile();
            // Settings are all strings, so OverwriteDuplicates is given as the text "true".
            var dictionary = new Dictionary<string, string>
            {
                { "SourceXmlFile",                file.LocalFileName },
                { "OverwriteDuplicates",          "true" } 
            };

            var importJob = new AssetImportJob(dictionary);
            return _taskManager.AddTask(importJob);
        }

        /// <summary>
        /// Method provides AJAX post request.
        /// The body of request holds a binary stream.
        /// The file will be time consuming to import.
        /// The controller creates and starts import job.
        /// The controller returns task id immediately.
        /// </summary>
        /// <returns>
        /// Returns Task Id <see cref="Task"/>
        /// </returns>
        /// <exception cref="HttpResponseException">Throws HttpResponseException in case of failure
        ///                                         Data object or Existence object is corrupted
        ///                                         Failed to obtain task manager data.
        /// </exception>
        [HttpPost]
        [AcceptVerbs("POST")]
        [Route("import/assets", Name = "ImportCommerceAssetsFile")]
        public async virtual Task<Guid> PostMediaImport()
        {
            _logger.LogPost("PostMediaImport", Request);

            if (!Request.Content.IsMimeMultipartContent())
            {
                throw CreateResponseException(InvalidMediaTypeMessage, HttpStatusCode.UnsupportedMediaType);
            }

            var file = await GetFile();
            
            // Unlike ImportJob, the entry name inside the archive comes first and the upload path
            // second.
            var importJob = new MediaImportJob(MediaImportJob.DefaultXmlFileInArchive, file.LocalFileName, false);
            return _taskManager.AddTask(importJob);
        }

        /// <summary>
        /// Method provides AJAX get request. 
        /// The body of the response holds a zip file that contains catalog.xml.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <returns>
        /// Returns zipped content of Catalog <see cref="HttpResponseMessage"/>
        /// </returns>
        /// <exception cref="HttpResponseException">
        /// Throws HttpResponseException in case of failure
        /// Data object or Existence object is corrupted
        /// Failed to obtain task manager data.
        /// </exception>
        [HttpGet]
        [AcceptVerbs("GET")]
        [Route("export/catalog/{name}", Name = "GetCatalogExport")]
        public HttpResponseMessage GetCatalogExport(string name)
        {
            _logger.LogGet("GetCatalogExport", Request, name);

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // The timestamp uses the yyyyMMdd-HHmmss format, so it has second resolution. The same
            // value becomes the download file name with ".zip" added.
            var exportName = string.Format("CatalogExport_{0}_{1}", name, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            var tempRoot = System.IO.Path.GetFullPath(System.IO.Path.GetTempPath());
            // The root must end with a separator so the prefix test below matches whole
            // folder names. Without it, a path under "C:\Temp2" would pass a StartsWith test
            // against "C:\Temp".
            if (!tempRoot.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                tempRoot += System.IO.Path.DirectorySeparatorChar;
            }

            var tempPath = System.IO.Path.GetFullPath(tempRoot + exportName);
            // The name comes from the URL and GetFullPath collapses any ".." segments. A name that
            // would resolve outside the temp folder, or to the temp folder itself, fails this
            // check before anything is deleted or created.
            if (!tempPath.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase) || tempPath.Length <= tempRoot.Length)
            {
                throw CreateResponseException("Invalid catalog name", HttpStatusCode.BadRequest);
            }

            // Two exports of the same catalog within the same second share this folder name. A
            // leftover folder is cleared because the whole directory is zipped.
            if (System.IO.Directory.Exists(tempPath))
            {
                System.IO.Directory.Delete(tempPath, true);
            }

            var directoryInfo = System.IO.Directory.CreateDirectory(tempPath);
            // Catalog.xml is written inside the working folder, and Export also gets that folder
            // path as its third argument.
            var sourceFile = directoryInfo.FullName + "\\Catalog.xml";

            try
            {
                using (var fileStream = new System.IO.FileStream(sourceFile, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite))
                {
                    new CatalogImportExport().Export(name, fileStream, directoryInfo.FullName);
                    // The XML file is closed before zipping so its contents are flushed and
                    // ZipHelper can read it.
                    fileStream.Close();
                    // The zip is written next to the working folder, not inside it. That way it is
                    // not zipped into itself, and it outlives the finally block that deletes the
                    // folder.
                    ZipHelper.CreateZip(directoryInfo.FullName, directoryInfo.FullName + ".zip");

                    // This stream is not disposed here. StreamContent takes it over and reads it
                    // when the response body is sent, after this method has returned; closing it
                    // then deletes the zip.
                    var fs = new System.IO.FileStream(directoryInfo.FullName + ".zip", System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 4096, System.IO.FileOptions.DeleteOnClose);

                    response.Content = new StreamContent(fs);
                    response.Content.Headers.ContentType = new MediaTypeHeaderValue(ExportHeaderContentType);
                    response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                        {
                            FileName = exportName + ".zip"
                        };
                }
            }
            catch (Exception)
            {
                throw CreateResponseException(ExportCreationErrorMessage, HttpStatusCode.InternalServerError);
            }
            finally
            {
                // This runs on success and failure alike. Only the working folder is removed; the
                // zip file beside it stays until the response stream is closed.
                if (System.IO.Directory.Exists(directoryInfo.FullName))
                {
                    System.IO.Directory.Delete(directoryInfo.FullName, true);
                }
            }

            return response;
        }

        /// <summary>
        /// Method provides AJAX get request.
        /// The body of the response holds a zip file that contains site.xml.
        /// </summary>
        /// <returns>
        /// Returns zipped content of site <see cref="HttpResponseMessage"/>
        /// </returns>
        /// <exception cref="HttpResponseException">Throws HttpResponseException in case of failure
        ///                                         Data object or Existence object is corrupted
        ///                                         Failed to obtain task manager data.
        /// </exception>
        [HttpGet]
        [AcceptVerbs("GET")]
        [Route("export/site", Name = "GetSiteExport")]
        public HttpResponseMessage GetSiteExport()
        {
            _logger.LogGet("GetSiteExport", Request);

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            try
            {
                // An OR of flag constants is itself a constant, so this value can be const. To add
                // a part to the package, OR in another SiteExport flag here.
                const SiteExport TypesToExport = SiteExport.ExportContentTypes | SiteExport.ExportFrames | SiteExport.ExportTabDefinitions | SiteExport.ExportDynamicPropertyDefinitions
                                                   | SiteExport.ExportCategories | SiteExport.ExportPages | SiteExport.ExportContentTypeDependencies | SiteExport.ExportVisitorGroups
                                                   | SiteExport.ExportPropertySettings;

                // The site name and timestamp only form the download name. The file on disk keeps
                // the name the processor gave it.
                var exportName = string.Format("SiteExport_{0}_{1}", EPiServer.Web.SiteDefinition.Current.Name, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                // A null or empty file name from the processor counts as failure and leads to the
                // error below.
                var exportFilename = _siteExportProcessor.ExportSite(TypesToExport);
                if (!string.IsNullOrEmpty(exportFilename))
                {
                    // The stream is handed to the response unclosed, in the same way as in the
                    // catalog export.
                    var fs = new System.IO.FileStream(exportFilename, System.IO.FileMode.Open);
                    response.Content = new StreamContent(fs);
                    response.Content.Headers.ContentType = new MediaTypeHeaderValue(ExportHeaderContentType);
                    response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                        {
                            FileName = exportName + ".episerverdata"
                        };
                }
                else
                {
                    throw CreateResponseException(ExportCreationErrorMessage, HttpStatusCode.InternalServerError);
                }
            }
            catch (Exception)
            {
                // This also catches the HttpResponseException thrown above; the response carries
                // ExportCreationErrorMessage either way, with status 500.
                throw CreateResponseException(ExportCreationErrorMessage, HttpStatusCode.InternalServerError);
            }

            return response;
        }
        
        /// <summary>
        /// Creates the Response Exception
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="httpStatusCode">The HTTP status code.</param>
        /// <returns>
        /// Returns new <see cref="HttpResponseException"/>
        /// </returns>
        private HttpResponseException CreateResponseException(string message, HttpStatusCode httpStatusCode)
        {
            // CreateErrorResponse is built from the current Request. Because of that, it can only
            // be called while a request is being handled.
            return new HttpResponseException(Request.CreateErrorResponse(httpStatusCode, message));
        }

        #region Help Methods

        /// <summary>
        /// Asynchronously GET multipart content and convert to a file.
        /// </summary>
        /// <returns>
        /// Returns object of - get result from the request <see cref="Task"/>
        /// </returns>
        /// <exception cref="HttpResponseException">
        /// Throws HttpResponseException in case of faliure
        /// If file is not uploaded
        /// </exception>
        private async Task<MultipartFileData> GetFile()
        {
            var exportFilePath = EPiServerFrameworkSection.Instance.AppData.BasePath;
            // The provider writes each uploaded file part to disk under the app data base path.
            // Only the first file is returned to the caller.
            var streamProvider = new MultipartFormDataStreamProvider(exportFilePath);

            try
            {
                await Request.Content.ReadAsMultipartAsync(streamProvider);
                // If the form holds only fields and no file part, FileData is empty and this
                // yields null.
                var fileData = streamProvider.FileData.FirstOrDefault();
                if (fileData != null)
                {
                    return fileData;
                }

                throw CreateResponseException(FileUploadErrorMessage, HttpStatusCode.InternalServerError);
            }
            catch (Exception)
            {
                // This also catches the exception thrown above, so a request with no file part
                // gets FileUploadErrorMessage too.
                throw CreateResponseException(FileUploadErrorMessage, HttpStatusCode.InternalServerError);
            }
        }

        #endregion

        #region Error Messages

        /// <summary>
        /// The task manager failure message.
        /// </summary>
        protected const string TaskManagerFailureMessage = "Failed to obtain task manager data.";

        /// <summary>
        /// The invalid media type message.
        /// </summary>
        protected const string InvalidMediaTypeMessage = "Wrong Media Type";

        /// <summary>
        /// The file upload error message.
        /// </summary>
        protected const string FileUploadErrorMessage = "File is not uploaded";

        /// <summary>
        /// The content type for export header.
        /// </summary>
        protected const string ExportHeaderContentType = "application/octet-stream";

        /// <summary>
        /// The export creation error message.
        /// </summary>
        protected const string ExportCreationErrorMessage = "Export File could not be created";

        #endregion
    }
}
