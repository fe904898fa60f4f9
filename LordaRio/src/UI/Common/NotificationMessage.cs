using System;

namespace LordaRio.UI.Common
{
    /// <summary>
    /// One entry of the notification panel (payload of UGCommand.AddMessage).
    /// </summary>
    public class NotificationMessage
    {
        /// <summary>
        /// Kind of entry; the name is also the entry's style class in the panel.
        /// </summary>
        public enum MessageTypes
        {
            Ordinary,
            Info,
            Information,
            Tip,
            Success,
            Warning,
            Warn,
            Exclamation,
            Error,
            MSG_ERROR,
            UnknownError,
            ShowDebugInfo,
            Progress,
            ClosableText
        }

        /// <summary>
        /// Which entry this is, so a repeat replaces or is merged with it. Search entries use
        /// 10000 + search id, so the named ids stay small.
        /// </summary>
        public enum MessageId
        {
            None,
            CommonMessage,
            CommonWarningMessage,
            CancelingInjection,
            CantFindLogsDirectory,
            CheckingForUpdatesResult,
            ConnectionBreakMessage,
            DetailedErrorsLog,
            MailboxesCountWarning,
            NeedsUpdateFileFormatMessage,
            NetworkProblem,
            ParseCanceled,
            ReOpenFileMessage,
            STR_ES_MSG_RCVD,
            UpdateMessage,
            /// <summary>The running entry of search n is SearchInProgress + n; it is disabled as int.MinValue + n.</summary>
            SearchInProgress = int.MinValue,
            SearchStopped = int.MinValue / 2
        }

        private readonly string _prefix;

        /// <summary>
        /// A common entry.
        /// </summary>
        public NotificationMessage(MessageTypes type, string message, string prefix = "")
            : this(MessageId.CommonMessage, type, message, prefix)
        {
        }

        /// <summary>
        /// An entry with an id; allowDuplicates keeps repeats of the same text, enableRemoving lets the
        /// user close it.
        /// </summary>
        public NotificationMessage(MessageId id, MessageTypes type, string message, string prefix = "",
            bool allowDuplicates = false, bool enableRemoving = false)
        {
            ID = id;
            Type = type;
            Message = message;
            _prefix = prefix ?? "";
            AllowDuplicates = allowDuplicates;
            EnableRemoving = enableRemoving;
        }

        public MessageId ID { get; }
        public MessageTypes Type { get; set; }
        public string Message { get; set; }
        public bool AllowDuplicates { get; }
        public bool EnableRemoving { get; }
        public DateTime AddTime { get; set; }

        /// <summary>
        /// Set for a live-server export error that is counted instead of repeated.
        /// </summary>
        public InjectionError InjectionError { get; set; }

        /// <summary>
        /// The entry's prefix followed by the text.
        /// </summary>
        public string AddPrefix(string text)
        {
            return _prefix + text;
        }
    }

    /// <summary>
    /// An export error reported by a live server, counted per error number.
    /// </summary>
    public class InjectionError
    {
        public InjectionError(int id, string message)
        {
            Id = id;
            Message = message;
            Count = 1;
        }

        public int Id { get; }
        public string Message { get; }
        public int Count { get; set; }

        /// <summary>
        /// Set when the entry of an earlier error with this id is to be updated in place.
        /// </summary>
        public bool Refresh { get; set; }
    }

    /// <summary>
    /// A link clicked in the notification panel.
    /// </summary>
    public class NavigatingEventArgs : EventArgs
    {
        public NavigatingEventArgs(string link)
        {
            Link = link;
        }

        public string Link { get; }
    }

    public delegate void NavigatingEventHandler(object sender, NavigatingEventArgs e);
}
