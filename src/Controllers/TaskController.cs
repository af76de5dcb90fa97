using EPiServer.Integration.Models;
using Mediachase.Commerce.BackgroundTasks;
using Mediachase.Commerce.Notification;
using EPiServer.Integration.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using EPiServer.Integration.Util;

namespace EPiServer.Integration.Controllers
{
    /// <summary>
    /// Handles operations of tasks
    /// </summary>
    [RequireHttps]
    [RoutePrefix("episerverapi/commerce")]
    [Authorize]
    public class TaskController : ApiController
    {
        /// <summary>
        /// The logger and the construction message below use ImportExportController's type, so
        /// entries from this controller appear under that name.
        /// </summary>
        private static readonly ApiCallLogger _logger = new ApiCallLogger(typeof(ImportExportController));

        private readonly IBackgroundTaskManager _taskManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskController" /> class.
        /// </summary>
        /// <param name="taskManager">The task manager.</param>
        public TaskController(IBackgroundTaskManager taskManager)
        {
            _logger.Logger.Debug(string.Format("Constructing {0}.", typeof(ImportExportController).AssemblyQualifiedName));
            _taskManager = taskManager;
        }

        /// <summary>
        /// Gets the task status by the task guid identifier.
        /// </summary>
        /// <param name="taskId">The task unique identifier.</param>
        /// <returns></returns>
        /// <response code="500">Could not determine task progress</response>
        [Route("task/{taskId:guid}/status", Name = "GetTaskStatusById")]
        [HttpGet]
        [AcceptVerbs("GET")]
        public virtual JobMessage GetTaskStatusById(Guid taskId)
        {
            _logger.LogGet(nameof(GetTaskStatusById), Request, new[] { taskId.ToString() });
            
            // A null progress becomes an unhandled exception, which Web API returns as a 500.
            var response = _taskManager.GetProgress(taskId); // Gets the current progress and state message from the bg task store
            if (response != null)
            {
                var mappedResponse = new JobMessage(response);
                return mappedResponse;
            }
            // This action returns JobMessage directly rather than IHttpActionResult, so failure
            // can only be signalled by throwing.
            throw new Exception(TaskManagerFailureMessage);
        }

        /// <summary>
        /// Gets the task log entries by the task guid identifier.
        /// </summary>
        /// <param name="taskId">The task unique identifier.</param>
        /// <returns></returns>
        /// <response code="500">Could not determine task progress</response>
        /// <response code="200">Returns the list of log entries for the task</response>
        [Route("task/{taskId:guid}/log", Name = "GetTaskLogById")]
        [HttpGet]
        [AcceptVerbs("GET")]
        public virtual List<JobMessage> GetTaskLogById(Guid taskId)
        {
            _logger.LogGet(nameof(GetTaskLogById), Request, new[] { taskId.ToString() });
            
            var response = _taskManager.GetMessages(taskId);
            // Only a failed lookup gives a 500; a task with no messages yet gives an empty list.
            if (response == null) throw new Exception(TaskManagerFailureMessage);

            var mappedResponse = response.Select(tm => new JobMessage(tm)).ToList();
            return mappedResponse;
        }

        protected const string TaskManagerFailureMessage = "Failed to obtain task manager data.";
    }
}
