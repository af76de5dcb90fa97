// Stand-in for the host platform's background task framework: tasks run on worker threads, messages kept in memory.
namespace Mediachase.Commerce.BackgroundTasks
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public enum BackgroundTaskMessageType
    {
        Info,
        Warning,
        Error
    }

    public interface IBackgroundTaskMessage
    {
        DateTime TimestampUtc { get; }
        BackgroundTaskMessageType MessageType { get; }
        string Message { get; }
        string StageName { get; }
        int StageIndex { get; }
        int StageCount { get; }
        int StageProgress { get; }
        int StageTotalProgress { get; }
        Exception Exception { get; }
        string ExceptionMessage { get; }
        string ExceptionStackTrace { get; }
    }

    public interface IBackgroundTask
    {
        Type BackgroundTaskType { get; }
        IDictionary<string, string> TaskArguments { get; }
        bool Execute(Action<IBackgroundTaskMessage> addMessage, CancellationToken cancellationToken);
    }

    public interface IBackgroundTaskManager
    {
        Guid AddTask(IBackgroundTask task);
        IBackgroundTaskMessage GetProgress(Guid taskId);
        IList<IBackgroundTaskMessage> GetMessages(Guid taskId);
    }

    public abstract class TaskMessage : IBackgroundTaskMessage
    {
        protected TaskMessage(BackgroundTaskMessageType type, string message, string stageName, int stageIndex, int stageCount, int stageProgress, int stageTotalProgress, Exception exception)
        {
            TimestampUtc = DateTime.UtcNow;
            MessageType = type;
            Message = message;
            StageName = stageName;
            StageIndex = stageIndex;
            StageCount = stageCount;
            StageProgress = stageProgress;
            StageTotalProgress = stageTotalProgress;
            Exception = exception;
            ExceptionMessage = exception?.Message;
            ExceptionStackTrace = exception?.StackTrace;
        }

        public DateTime TimestampUtc { get; }
        public BackgroundTaskMessageType MessageType { get; }
        public string Message { get; }
        public string StageName { get; }
        public int StageIndex { get; }
        public int StageCount { get; }
        public int StageProgress { get; }
        public int StageTotalProgress { get; }
        public Exception Exception { get; }
        public string ExceptionMessage { get; }
        public string ExceptionStackTrace { get; }
    }

    public class TaskInfoMessage : TaskMessage
    {
        public TaskInfoMessage(string message, string stageName, int stageIndex, int stageCount, int stageProgress, int stageTotalProgress)
            : base(BackgroundTaskMessageType.Info, message, stageName, stageIndex, stageCount, stageProgress, stageTotalProgress, null)
        {
        }
    }

    public class TaskWarningMessage : TaskMessage
    {
        public TaskWarningMessage(string message, string stageName, int stageIndex, int stageCount, int stageProgress, int stageTotalProgress, Exception exception)
            : base(BackgroundTaskMessageType.Warning, message, stageName, stageIndex, stageCount, stageProgress, stageTotalProgress, exception)
        {
        }
    }

    public class TaskErrorMessage : TaskMessage
    {
        public TaskErrorMessage(string message, string stageName, int stageIndex, int stageCount, int stageProgress, int stageTotalProgress, Exception exception)
            : base(BackgroundTaskMessageType.Error, message, stageName, stageIndex, stageCount, stageProgress, stageTotalProgress, exception)
        {
        }
    }

    public class BackgroundTaskManager : IBackgroundTaskManager
    {
        private readonly Dictionary<Guid, List<IBackgroundTaskMessage>> _messages = new Dictionary<Guid, List<IBackgroundTaskMessage>>();

        public Guid AddTask(IBackgroundTask task)
        {
            var id = Guid.NewGuid();
            lock (_messages)
            {
                _messages[id] = new List<IBackgroundTaskMessage>();
            }
            Action<IBackgroundTaskMessage> add = m =>
            {
                lock (_messages)
                {
                    _messages[id].Add(m);
                }
            };
            string name = task.GetType().Name;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    add(task.Execute(add, CancellationToken.None)
                        ? (IBackgroundTaskMessage)new TaskInfoMessage($"Task {name} completed successfully.", "Completed", 0, 0, 0, 0)
                        : new TaskErrorMessage($"Task {name} failed.", "Failed", 0, 0, 0, 0, null));
                }
                catch (Exception ex)
                {
                    add(new TaskErrorMessage($"Task {name} failed: {ex.Message}", "Failed", 0, 0, 0, 0, ex));
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            return id;
        }

        public IBackgroundTaskMessage GetProgress(Guid taskId)
        {
            lock (_messages)
            {
                if (!_messages.TryGetValue(taskId, out var list))
                {
                    return null;
                }
                return list.LastOrDefault() ?? new TaskInfoMessage("Task is queued.", "Queued", 0, 0, 0, 0);
            }
        }

        public IList<IBackgroundTaskMessage> GetMessages(Guid taskId)
        {
            lock (_messages)
            {
                return _messages.TryGetValue(taskId, out var list) ? list.ToList() : null;
            }
        }
    }
}
