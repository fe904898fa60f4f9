// Stand-in for the recovery engine's client library (AsyncClient): the enumerations of its data
// types, with the members the program names. Where the program uses two names for one thing the
// second is an alias of the first.
using System;

namespace AsyncClient.DataTypes.Enums
{
    /// <summary>Where an object comes from: the opened file (Storage) or a live server.</summary>
    public enum ObjectSourcesTypes
    {
        Storage = 0,
        Source = Storage,
        MAPI = Storage,
        Access = Storage,
        Edb,
        File,
        LogsMergedFile,
        ST_ES,
        ObtMailboxExchange = ST_ES,
        ST_O365,
        ST_SQL,
        OST_SQL = ST_SQL,
        osSource = ST_SQL,
        SqlServer = ST_SQL,
        SqlSearch = ST_SQL
    }

    /// <summary>Icon indexes of list fields with a special meaning (importance picture, file, check box).</summary>
    public enum IconIndexes
    {
        ImpLvlByImag = 20,
        ItemFile = 21,
        ColumnCheck = 22
    }

    /// <summary>Ids the engine gives special nodes.</summary>
    public enum SpecialNode : ulong
    {
        LOST_AND_FOUND = ulong.MaxValue - 1
    }

    /// <summary>Codes of the engine's notifications.</summary>
    public enum NotifyCode
    {
        CantFindLogs,
        Connected,
        ConnectionBreak,
        ConnectionLost,
        ConnectionRestored,
        DataChanged,
        DbObjAddingFinished,
        DeClient,
        DirectAccessFinished,
        DisablePageNavigation,
        EnablePageNavigation,
        EnableSearchControl,
        ErrInitStorage,
        Error,
        ExchangeViewStateChanged,
        FileConverted,
        FileWasChanged,
        FoldersAndItemsParsed,
        Info,
        InjectionCancelled,
        InjectionFinished,
        LogonProgress,
        LogsDoNotMatchDatabase,
        NcSessionIsNotEstablished,
        NoMemory,
        NoPassword,
        NotEnoughMemory,
        Nxdf,
        OpenDs,
        ParseProgress,
        ParseWaiting,
        ParsingCanceled,
        NC_PARSE_CANCELED = ParsingCanceled,
        ParsingFinished,
        ParsingInterrupted,
        Progress,
        ProgressFinal,
        PromptPassword,
        ReOpenDb,
        RecordCorruptedSql,
        RequestTimeout,
        Restart,
        RestartParsing,
        SaveProgress,
        SearchProgress,
        StartRecovery,
        UpdateSearch,
        UpdateSearchEnd,
        WaitingForExchange,
        busy,
        end_action,
        query_canceled,
        queue_busy,
        wait_processing
    }

    /// <summary>Kind of a control of an engine dialog.</summary>
    public enum ControlType
    {
        Static,
        Label,
        Button,
        ListView,
        TableEx
    }

    /// <summary>Command that a dialog button asks the program to run.</summary>
    public enum GuiCommand
    {
        None = 0,
        GuiCommandNone = None,
        Restart,
        StartSession,
        CloseFile,
        ResetProcessing,
        CloseApp,
        ClearCtrl,
        HelpTopic
    }

    /// <summary>Engine icon ids; any other int may be cast to it.</summary>
    public enum IconID
    {
        ITEM_UNKNOWN = 0,
        Computer = 1
    }

    /// <summary>Kinds of a list column, combined as flags in <c>Field.Type</c>.</summary>
    [Flags]
    public enum FieldType
    {
        Text = 1,
        Digit = 2,
        Icon = 4,
        Time = 8,
        Check = 16,
        TextInList = 32
    }

    /// <summary>What a node's counter counts.</summary>
    public enum SubView
    {
        None = 0,
        SubNode,
        Subnodes = SubNode,
        Item,
        PreviewPage,
        ItemsNumberOnly
    }

    /// <summary>How a node's items are listed.</summary>
    public enum ListMode
    {
        ListModeUndefined = 0,
        List,
        /// <summary>
        /// A list that comes in pages. The program names this one mode four ways: it asks pages
        /// for ListModePortion, shows the page bar for lmObId, ends a search tab's page for Search
        /// and marks a search tab's folders massMode.
        /// </summary>
        ListModePortion,
        lmObId = ListModePortion,
        Search = ListModePortion,
        massMode = ListModePortion
    }

    /// <summary>State of an object's data; 0 is normal data.</summary>
    public enum DataState
    {
        DS_DATA = 0,
        Invalid,
        Deleted,
        NoData,
        Update,
        DS_DATA_GONE
    }

    /// <summary>Engine object types, kept in <c>BaseId.Type</c>; items have 0.</summary>
    public enum ObjectType
    {
        Root = 1,
        MailBox,
        Folder,
        Table,
        Search
    }

    /// <summary>Object types of a live SQL server.</summary>
    public enum ObjType
    {
        ot_ServerWithShortcuts,
        ot_DBWithShortcuts,
        ot_TablesWithMaxValues
    }

    /// <summary>Kind of a preview view.</summary>
    public enum ViewMode
    {
        Html,
        HTML = Html,
        Attachments,
        VdOleAttachment = Attachments
    }

    /// <summary>Icon of an attachment.</summary>
    public enum Icon
    {
        File
    }

    /// <summary>Engine type of a node (<c>NodeInfo.Type</c>).</summary>
    public enum ItemType
    {
        Mailbox = 2
    }

    /// <summary>Tree item kinds; a folder item is the root (Id 1) that holds the mailboxes.</summary>
    public enum TreeItemType
    {
        Folder = 1
    }
}
