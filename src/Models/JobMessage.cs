/*
 * Plain, settable record of one background-task message that can be copied from any
 * IBackgroundTaskMessage and that turns its stage numbers into a single overall progress fraction.
 */
using System;
using Mediachase.Commerce.BackgroundTasks;

namespace EPiServer.Integration.Models
{
    public class JobMessage : IBackgroundTaskMessage
    {
        #region Properties
        public DateTime TimestampUtc { get; set; }
        public BackgroundTaskMessageType MessageType { get; set; }
        public string Message { get; set; }
        public string StageName { get; set; }  // Name of current (or last) stage
        public int StageIndex { get; set; }
        public int StageCount { get; set; }
        public int StageProgress { get; set; }
        public int StageTotalProgress { get; set; }
        public Exception Exception { get; set; }
        public string ExceptionMessage { get; set; }
        public string ExceptionStackTrace { get; set; }
        #endregion Properties


        #region Construction
        public JobMessage()
        {
        }

        #endregion Construction

        public JobMessage(DateTime timestampUtc, BackgroundTaskMessageType messageType, string message, 
            string stageName, int stageIndex, int stageCount, int stageProgress, int stageTotalProgress,
            Exception exception, string exceptionMessage, string exceptionStackTrace)
        {
            TimestampUtc = timestampUtc;
            MessageType = messageType;
            Message = message;
            StageIndex = stageIndex;
            StageCount = stageCount;
            StageName = stageName;
            StageProgress = stageProgress;
            StageTotalProgress = stageTotalProgress;
            Exception = exception;
            ExceptionMessage = exceptionMessage;
            ExceptionStackTrace = exceptionStackTrace;
        }

        /// <summary>
        /// Copies every field of the source, which must not be null.
        /// </summary>
        public JobMessage(IBackgroundTaskMessage source) : 
            this(source.TimestampUtc, source.MessageType, source.Message, source.StageName, source.StageIndex, source.StageCount, source.StageProgress, source.StageTotalProgress, source.Exception, source.ExceptionMessage, source.ExceptionStackTrace)
        {
        }

        /// <summary>
        /// Returns a fraction from 0 to 1: each stage owns an equal slice and the stage's own
        /// progress fills that slice. For example, StageIndex 1 of StageCount 4 with StageProgress
        /// 30 of 60 gives 0.25 + 0.25 * 0.5 = 0.375.
        /// </summary>
        public double GetOverallProgress()
        {
            double offset;
            double span;
            // Without valid stage numbers the whole range is treated as one stage.
            if (StageIndex < 0 || StageCount <= 0)
            {
                offset = 0.0;
                span = 1.0;
            }
            else
            {
                // An index past the end is held at the last stage: index 5 of 4 stages counts as
                // index 3, giving offset 0.75.
                int effectiveStageIndex = StageIndex < StageCount ? StageIndex : StageCount - 1;
                // we use the static span for all the stages together with the dynamic progress bar for each individual stage.
                offset = (double) effectiveStageIndex/StageCount;
                span = 1.0/StageCount;
            }

            double progress;
            // Unknown progress counts as the start of the stage, and progress beyond the total is
            // capped at a full slice.
            if (StageProgress < 0 || StageTotalProgress <= 0)
            {
                progress = 0.0;
            }
            else
            {
                if (StageProgress >= StageTotalProgress)
                {
                    progress = 1.0;
                }
                else
                {
                    progress = (double) StageProgress/StageTotalProgress;
                }
            }

            // With both parts clamped, the result never exceeds 1.
            return offset + span*progress;
        }
    }
}
