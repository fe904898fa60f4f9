using System.Collections.Generic;
using AsyncClient.DataTypes.Full;
using LordaRio.UI.Common;

namespace LordaRio.ServiceClasses
{
    /// <summary>
    /// A status message with optional progress figures. A progress value or range of -1 is the
    /// default set when no progress is given.
    /// </summary>
    public class UGStatusInfo
    {
        /// <summary>
        /// message priority
        /// </summary>
        public StatusMessagePriority Priority { get; private set; }

        /// <summary>
        /// progress bar value
        /// </summary>
        public int ProgressValue { get; set; }

        /// <summary>
        /// progress bar range
        /// </summary>
        public int ProgressRange { get; set; }

        /// <summary>
        /// message text
        /// </summary>
        public string Text { get; private set; }

        /// <summary>
        /// set if injecting
        /// </summary>
        public bool Injection { get; private set; }

        /// <summary>
        /// represent workspace sessionId
        /// </summary>
        public int WorkspaceId { get; private set; }

        /// <summary>
        /// Constructor for simple message
        /// </summary>
        /// <param name="priority"></param>
        /// <param name="injection"></param>
        public UGStatusInfo(StatusMessagePriority priority = StatusMessagePriority.MP_NORMAL, int progressValue = -1,
            int progressRange = -1, string text = "", bool injection = false, int workspaceId = 0)
        {
            Priority = priority;
            ProgressValue = progressValue;
            ProgressRange = progressRange;
            Text = text;
            Injection = injection;
            // Zero is the default when no workspace is given.
            WorkspaceId = workspaceId;
        }
    }

    /// <summary>
    /// A status message that also carries a read speed and a report table.
    /// </summary>
    public class UGStatusInfoEx : UGStatusInfo
    {
        public uint ReadSpeed { get; private set; }

        public List<ReportRow> Report { get; private set; }

        /// <summary>
        /// Constructor for complex message
        /// </summary>
        public UGStatusInfoEx(uint readSpeed, List<ReportRow> report,
            StatusMessagePriority priority = StatusMessagePriority.MP_NORMAL, int progressValue = -1,
            int progressRange = -1, string text = "", bool injection = false, int workspaceId = 0)
            : base(priority, progressValue, progressRange, text, injection, workspaceId)
        {
            ReadSpeed = readSpeed;
            // The list is kept as given, not copied, so later changes by the caller show through.
            Report = report;
        }
    }
}
